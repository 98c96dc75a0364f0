// Stand-in for the card registry (the SCard HTTP/JSON service that 017 SCardLib calls: OAuth
// token, citizen info, card holders, cards) and for the Mifare map service (the XML get_bitmaps
// request), on one loopback HTTP prefix. The registry answers from its data file (the client it
// accepts and the citizens it knows) and keeps the card holders and their statuses it is sent;
// tokens expire after the file's TokenLifetime seconds. The Mifare map is computed from the
// request (territory and end date) and answered with code 0 on any other path.
//   CardRegistryStub.exe http://127.0.0.1:18080/ [citizens.xml]
namespace CardRegistryStub
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Web;
    using System.Xml;

    public class CardRegistry
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly XmlDocument data = new XmlDocument();
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        /// <summary>Card holders by passport series and number: their fields as sent.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> Holders = new Dictionary<string, Dictionary<string, string>>();
        public readonly List<string> Journal = new List<string>();
        public int TokenLifetime;
        /// <summary>How many requests came with an expired token.</summary>
        public int ExpiredCount;

        public CardRegistry(string prefix, string dataFile)
        {
            listener.Prefixes.Add(prefix);
            data.Load(dataFile);
            TokenLifetime = int.Parse(data.DocumentElement.GetAttribute("TokenLifetime"));
        }

        public void Start()
        {
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Serve(context); }
                    catch (Exception ex) { Reply(context, 500, "{\"error\":\"server_error\",\"error_description\":\"" + ex.Message.Replace("\"", "'") + "\"}"); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>Ends the lifetime of every token given so far.</summary>
        public void ExpireTokens()
        {
            lock (tokens)
                foreach (string token in new List<string>(tokens.Keys))
                    tokens[token] = DateTime.Now.AddSeconds(-1);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private static void Reply(HttpListenerContext context, int status, string body, string type = "application/json")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Error(string error, string description)
        {
            return "{\"error\":\"" + error + "\",\"error_description\":\"" + description + "\"}";
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.GetEncoding(1251)).ReadToEnd();
            NameValueCollection form = request.HttpMethod == "GET" ? HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8) : HttpUtility.ParseQueryString(body, Encoding.UTF8);
            lock (Journal)
                Journal.Add(request.HttpMethod + " " + path + (form["status"] != null ? " status=" + form["status"] : ""));

            if (path == "/")
            {
                Reply(context, 200, "{}");
                return;
            }
            if (path == "/oauth/v2/token")
            {
                XmlElement client = (XmlElement)data.SelectSingleNode("Registry/Client");
                if (form["client_id"] != client.GetAttribute("Id") || form["client_secret"] != client.GetAttribute("Secret"))
                    Reply(context, 400, Error("invalid_client", "The client credentials are invalid"));
                else if (form["username"] != client.GetAttribute("Login") || form["password"] != client.GetAttribute("Password"))
                    Reply(context, 400, Error("invalid_grant", "Invalid username and password combination"));
                else
                {
                    string token = Guid.NewGuid().ToString("N");
                    lock (tokens)
                        tokens[token] = DateTime.Now.AddSeconds(TokenLifetime);
                    Reply(context, 200, "{\"access_token\":\"" + token + "\",\"expires_in\":" + TokenLifetime + ",\"token_type\":\"bearer\",\"refresh_token\":\"" + Guid.NewGuid().ToString("N") + "\"}");
                }
                return;
            }
            if (path.StartsWith("/api/"))
            {
                DateTime expires;
                bool known;
                lock (tokens)
                    known = form["access_token"] != null && tokens.TryGetValue(form["access_token"], out expires) && expires > DateTime.Now;
                if (!known)
                {
                    if (form["access_token"] != null && tokens.ContainsKey(form["access_token"]))
                        Interlocked.Increment(ref ExpiredCount);
                    Reply(context, 401, Error("invalid_grant", form["access_token"] != null && tokens.ContainsKey(form["access_token"])
                        ? "The access token provided has expired." : "The access token provided is invalid."));
                    return;
                }
                Api(context, request.HttpMethod, path, form);
                return;
            }
            MifareMap(context, body);
        }

        private XmlElement Citizen(NameValueCollection form)
        {
            return data.SelectNodes("Registry/Citizen").Cast<XmlElement>().FirstOrDefault(c =>
                string.Equals(c.GetAttribute("LastName"), form["lastname"], StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.GetAttribute("FirstName"), form["firstname"], StringComparison.OrdinalIgnoreCase) &&
                (form["birthdate"] == null || c.GetAttribute("BirthDate") == form["birthdate"]));
        }

        private static string Field(string value)
        {
            return "{\"status\":\"success\",\"value\":\"" + value + "\",\"time\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"code\":\"\"}";
        }

        private void Api(HttpListenerContext context, string method, string path, NameValueCollection form)
        {
            string key = form["passport_series"] + " " + form["passport_number"];
            if (method == "GET" && path == "/api/v1/get_citizen_info.json")
            {
                XmlElement c = Citizen(form);
                if (c == null)
                {
                    Reply(context, 404, "{\"error\":{\"type\":\"collector_service_error\",\"message\":\"Citizen not found\",\"details\":[]}}");
                    return;
                }
                bool passport = c.GetAttribute("PassportSeries") == form["passport_series"] && c.GetAttribute("PassportNumber") == form["passport_number"];
                Reply(context, 200, "{\"snils\":" + Field(c.GetAttribute("Snils")) + ",\"valid_passport\":" + Field(passport ? "1" : "0") +
                                    ",\"oms_policy\":" + Field(c.GetAttribute("Oms")) + ",\"client_id\":" + Field(c.GetAttribute("ClientId")) +
                                    ",\"enjoy_privileges\":" + Field(c.GetAttribute("Privileges")) + "}");
                return;
            }
            if (path == "/api/v1/card-holders.json" || path == "/api/v1/cards.json")
            {
                Dictionary<string, string> holder;
                lock (Holders)
                    Holders.TryGetValue(key, out holder);
                if (method == "GET")
                {
                    if (holder == null)
                        Reply(context, 404, Error("not_found", "holder not found"));
                    else
                        Reply(context, 200, "{\"snils\":\"" + Get(holder, "snils") + "\",\"account_number\":\"" + Get(holder, "account_number") +
                                            "\",\"status\":\"" + Get(holder, "status") + "\",\"bank_bik\":\"044525000\",\"bank_name\":\"Bank\"}");
                    return;
                }
                if (path == "/api/v1/cards.json" && holder == null)
                {
                    Reply(context, 404, Error("not_found", "holder not found"));
                    return;
                }
                lock (Holders)
                {
                    if (holder == null)
                        Holders[key] = holder = new Dictionary<string, string>();
                    foreach (string name in form.AllKeys)
                        if (name != "access_token")
                            holder[name] = form[name];
                }
                Reply(context, path == "/api/v1/cards.json" ? 200 : 201, "{}");
                return;
            }
            Reply(context, 404, Error("not_found", "No route " + method + " " + path));
        }

        private static string Get(Dictionary<string, string> holder, string name)
        {
            string value;
            return holder.TryGetValue(name, out value) ? value : "";
        }

        // get_bitmaps: two blocks computed from the territory and the end date of the request.
        private void MifareMap(HttpListenerContext context, string body)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(body);
            string type = request.SelectSingleNode("message/head/message_type").InnerText;
            if (type != "get_bitmaps")
            {
                Reply(context, 200, "<message><head><code>1</code><comment>unknown message_type</comment></head></message>", "text/xml");
                return;
            }
            string territory = request.SelectSingleNode("message/body/territory").InnerText;
            string end = request.SelectSingleNode("message/body/end_date").InnerText.Replace("-", "");
            string map = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(territory + end))).Replace("-", "");
            string blocks = "<block s=\"5\" b=\"2\" data=\"" + (territory.PadLeft(8, '0') + end + "0000000000000000").Substring(0, 32) + "\"/>" +
                            "<block s=\"14\" b=\"0\" data=\"" + map.Substring(0, 32) + "\"/>";
            Reply(context, 200, "<message><head><code>0</code></head><body><blocks>" + blocks + "</blocks></body></message>", "text/xml");
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CardRegistryStub.exe http://127.0.0.1:PORT/ [citizens.xml]");
                return 1;
            }
            string file = args.Length > 1 ? args[1] : Path.Combine(Path.GetDirectoryName(typeof(CardRegistry).Assembly.Location), "citizens.xml");
            CardRegistry registry = new CardRegistry(args[0], file);
            registry.Start();
            Console.WriteLine("Card registry stand-in on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
