/*
 * Maps the JSON replies of a card REST service onto DataContract classes, and builds the relative
 * request paths with query strings for that service. Each request class reports its path, an empty
 * POST body, the GET verb and a serializer for the reply type it expects. ComfortRide is set up
 * once from a dictionary of string settings. For each call it wraps named values in an XML message
 * with a fixed head, POSTs it as Windows-1251 text, checks the head code of the reply and returns
 * one element of the reply body as XML. SCardException carries a numeric code, a textual error or
 * a whole error reply to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    /// <summary>
    /// Fields shared by every JSON reply here; the three reply classes below inherit them, so the
    /// error object, code and message can be read from any of them after deserialization.
    /// </summary>
    [DataContract]
    public class SCardBaseInfoResponse
    {
        [DataMember(Name = "error")]
        public SCardErrorBaseResponse Error
        {
            get;
            set;
        }

        [DataMember(Name = "code")]
        public int Code
        {
            get;
            set;
        }

        [DataMember(Name = "message")]
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// Maps a status to the lowercase word the service uses, so BLOCKED gives "blocked"; NONE
        /// or any unlisted value falls to the default branch and gives an empty string.
        /// </summary>
        public static string GetSCardStatusById(SCARD_STATUS status)
        {
            switch (status)
            {
                case SCARD_STATUS.IN_PROGRESS:
                    return "in_progress";
                case SCARD_STATUS.CREATED:
                    return "created";
                case SCARD_STATUS.ISSUED:
                    return "issued";
                case SCARD_STATUS.ACTIVE:
                    return "active";
                case SCARD_STATUS.BLOCKED:
                    return "blocked";
                case SCARD_STATUS.UNBLOCKED:
                    return "unblocked";
                case SCARD_STATUS.DENIED:
                    return "denied";
                default: return "";
            }
        }

        /// <summary>
        /// Reverse of GetSCardStatusById: compares the input with each word from that method in
        /// turn, ignoring case under the current culture, so "Active" yields ACTIVE and anything
        /// unmatched yields NONE. A null input throws on the first Equals call. A new enum member
        /// must be added to both methods to round-trip.
        /// </summary>
        public static SCARD_STATUS GetSCardStatusByString(string status)
        {
            if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.IN_PROGRESS), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.IN_PROGRESS;
            else if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.CREATED), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.CREATED;
            else if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.ISSUED), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.ISSUED;
            else if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.ACTIVE), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.ACTIVE;
            else if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.BLOCKED), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.BLOCKED;
            else if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.UNBLOCKED), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.UNBLOCKED;
            else if (status.Equals(SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.DENIED), StringComparison.CurrentCultureIgnoreCase))
                return SCARD_STATUS.DENIED;
            else return SCARD_STATUS.NONE;
        }

    }
    /// <summary>
    /// Reply to an OAuth 2 token request; each property is filled from the snake_case JSON name in
    /// its DataMember attribute, such as access_token.
    /// </summary>
    [DataContract]
    public class SCardOauthV2Response : SCardBaseInfoResponse
    {
        [DataMember(Name = "access_token")]
        public string AccessToken
        {
            get;
            set;
        }

        [DataMember(Name = "expires_in")]
        public int ExpiresIn
        {
            get;
            set;
        }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken
        {
            get;
            set;
        }

        [DataMember(Name = "token_type")]
        public string TokenType
        {
            get;
            set;
        }
    }
    /// <summary>
    /// One card record. Status stays a raw string, which GetSCardStatusByString can turn into
    /// SCARD_STATUS, and both dates stay unparsed text.
    /// </summary>
    [DataContract]
    public class SCardInfoResponse : SCardBaseInfoResponse
    {
        [DataMember(Name = "id")]
        public string Id
        {
            get;
            set;
        }
        [DataMember(Name = "snils")]
        public string Snils
        {
            get;
            set;
        }
        [DataMember(Name = "pan_code")]
        public string PanCode
        {
            get;
            set;
        }

        [DataMember(Name = "status")]
        public string Status
        {
            get;
            set;
        }

        [DataMember(Name = "bik")]
        public string Bik
        {
            get;
            set;
        }

        [DataMember(Name = "mobile_number")]
        public string MobileNumber
        {
            get;
            set;
        }

        [DataMember(Name = "created_date")]
        public string CreatedDate
        {
            get;
            set;
        }

        [DataMember(Name = "updated_date")]
        public string UpdatedDate
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Request for card records filtered by SNILS; its serializer expects a JSON array of
    /// SCardInfoResponse, not a single object.
    /// </summary>
    [Obsolete("use class SCardHoldersInfo")]
    public class SCardInfoBySnils : ICardInfo
    {
        static string methodApi = "/api/v1/cards.json";

        string snils;
        public SCardInfoBySnils(string snils)
        {
            this.snils = snils;
        }

        /// <summary>
        /// The value is inserted as given, so "123" gives "/api/v1/cards.json?filter[snils]=123".
        /// </summary>
        public string getInfo()
        {
            return string.Format("{0}?filter[snils]={1}", methodApi, snils);
        }

        public string postInfo()
        {
            return "";
        }

        public string getMethod()
        {
            return "GET";
        }

        public System.Runtime.Serialization.Json.DataContractJsonSerializer createJsonResponse()
        {
            return new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SCardInfoResponse[]));
        }

    }

    /// <summary>
    /// Client for an XML-over-HTTP service. The constructor fixes the URL, the timeout and the head
    /// values, and each public call builds a message with CreateRequestBody, sends it with
    /// RunRequest and checks the reply with ParseResponseError, in that order.
    /// </summary>
    public class ComfortRide
	{
		/// <summary>
		/// Keys looked up in the dictionaries passed to the constructor and to GetMifareMap; the
		/// first five are settings, while ENDDATE and TERRITORY are request values.
		/// </summary>
		public const string SERVERURL = "SERVERURL";
		public const string TIMEOUT = "TIMEOUT";
        public const string BANKID = "BANKID";
        public const string APIVERSION = "APIVERSION";
        public const string TERMINAL = "TERMINAL";
        public const string ENDDATE = "ENDDATE";
        public const string TERRITORY = "TERRITORY";

        private string serverURL = "";
		/// <summary>
		/// In seconds; stays 30 when TIMEOUT is absent or is not an integer.
		/// </summary>
		private int timeOut = 30;
        /// <summary>
        /// bank_id and terminal stay 0 and api_version stays 1 unless the matching key is given;
        /// all three go into every message head.
        /// </summary>
        private int bank_id;
        private int api_version = 1;
        private int terminal;

        /// <summary>
        /// Treats a missing key, a null value and a string of only whitespace alike. With req true
        /// it throws an exception naming the key, otherwise it returns null. Values come back as
        /// object, so the caller's cast decides the expected type.
        /// </summary>
        object GetDataInput(string name, Dictionary<string, object> inputInfo, bool req = true)
		{
			if (!inputInfo.ContainsKey(name) || inputInfo[name] == null || ((inputInfo[name] is string) && ((string)inputInfo[name]).Trim().Length <= 0))
			{
				if (req)
					throw new Exception("Не задан параметр: " + name);
				else return null;
			}
			return inputInfo[name];
        }

		/// <summary>
		/// Posts the body to serverURL and returns the reply text decoded as Windows-1251. Any
		/// failure is rethrown as a plain Exception carrying only the message, prefixed with the
		/// WebException status name when the network layer failed. The finally block aborts the
		/// request whether or not it succeeded.
		/// </summary>
		private string RunRequest(byte[] body)
		{
			HttpWebRequest req = null;
			try
			{
				req = (HttpWebRequest)WebRequest.Create(serverURL);
				req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:43.0) Gecko/20100101 Firefox/43.0";
				// The timeout is in milliseconds, so the default of 30 becomes 30000.
				req.Timeout = timeOut * 1000;
				req.Method = "POST";
				req.ContentType = "text/xml";
				req.ProtocolVersion = HttpVersion.Version11;
				if (serverURL.StartsWith("https://"))
				{
					// This sets a process-wide property of ServicePointManager, so it applies to
					// later HTTPS connections in the whole process, not only to this request.
					System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				}
				// With a null body the POST is sent with zero length and no request stream is
				// opened.
				req.ContentLength = 0;
				if (body != null)
				{
					req.ContentLength = body.Length;
					using (Stream reqStream = req.GetRequestStream())
					{
						reqStream.Write(body, 0, body.Length);
						reqStream.Flush();
						reqStream.Close();
					}
				}
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding(1251));
                    string remoteClientResult = sr.ReadToEnd();
                    sr.Close();
                    resp.Close();
                    return remoteClientResult;
                }
			}
			catch (WebException we)
			{
				throw new Exception(we.Status.ToString() + " " + we.Message);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
            finally
            {
                if(req!=null)
                    req.Abort();
                req = null;
            }
        }

        /// <summary>
        /// Builds the whole message. The head holds bank_id, api_version, the given message type,
        /// the local client time with its UTC offset, and terminal. The body holds one element per
        /// dictionary entry, named by the key with the text of the value's ToString, so territory
        /// "5" becomes "&lt;territory&gt;5&lt;/territory&gt;". A null value throws. The bytes use
        /// code page 1251 to match the declared XML encoding.
        /// </summary>
        private byte[] CreateRequestBody(string messageType, Dictionary<string, object> bodyAttribute)
        {
            //Формирование тела запроса
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"windows-1251\"?>\r\n");
            sb.Append("<message>\r\n<head>\r\n");
            sb.AppendFormat("<bank_id>{0}</bank_id>\r\n", bank_id);
            sb.AppendFormat("<api_version>{0}</api_version>\r\n", api_version);
            sb.AppendFormat("<message_type>{0}</message_type>\r\n", messageType);
            sb.AppendFormat("<client_time>{0:yyyy-MM-dd HH:mm:ss K}</client_time>\r\n", DateTime.Now);
            sb.AppendFormat("<terminal>{0}</terminal>\r\n", terminal);
            sb.Append("</head>\r\n<body>\r\n");
            
            //Формирование блока body
            for(int i=0; i<bodyAttribute.Count; i++)
                sb.AppendFormat("<{0}>{1}</{0}>\r\n", bodyAttribute.ElementAt(i).Key, bodyAttribute.ElementAt(i).Value.ToString());            

            sb.Append("</body>\r\n</message>");
            string d=sb.ToString();

            Console.WriteLine(d);
            
            byte[] respByte = Encoding.GetEncoding(1251).GetBytes(sb.ToString());

            sb.Clear();
            sb = null;

            return respByte;
        }

        /// <summary>
        /// Validates a reply and extracts its result. An empty string, a missing code or a code
        /// other than "0" throws; the last case includes the code and the head comment, or dashes
        /// if there is no comment. On success it returns the OuterXml of the selected node, so the
        /// text includes the enclosing element.
        /// </summary>
        private string ParseResponseError(string respXML, string resultTag)
        {
            if (respXML.Length < 1)
                throw new Exception("Не найден ответ сервера");
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external resources referenced by the reply are not fetched while
            // loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(respXML);
            XmlNode xmlNode = xmlDoc.SelectSingleNode("message/head/code");
            if (xmlNode == null || xmlNode.InnerText.Length<1)
                throw new Exception("Не найден код ответа сервера");
            else if (xmlNode.InnerText != "0")
            {
                string rescode = xmlNode.InnerText;
                xmlNode = xmlDoc.SelectSingleNode("message/head/comment");
                string comm = (xmlNode == null) ? "-------" : xmlNode.InnerText;
                throw new Exception("Ошибка выполнения " + rescode + ": " + comm);
            }
            // A resultTag of "blocks" selects "message/body/blocks", and only the first match is
            // used; an empty resultTag returns the whole body element.
            xmlNode = xmlDoc.SelectSingleNode("message/body" + ((resultTag.Length<1)?"":("/" + resultTag)));
            if (xmlNode == null)
                throw new Exception("Не найден результат выполнения");
            return xmlNode.OuterXml;
        }
        

        public ComfortRide(Dictionary<string, object> inputInfo)
        {
            string val;
            if (inputInfo== null || inputInfo.Count <= 0)
                throw new Exception("Не заданы входные данные");

            serverURL = (string)GetDataInput(SERVERURL, inputInfo);
            if (!(serverURL.StartsWith("http://") || serverURL.StartsWith("https://")))
				throw new Exception("Протокол в SERVERURL должен быть http или https");

			val = (string)GetDataInput(TIMEOUT, inputInfo, false);
            int t;
            if (val != null && int.TryParse(val, out t))
                timeOut = t;

            val = (string)GetDataInput(BANKID, inputInfo, false);
            if (val != null && !int.TryParse(val, out bank_id))
                throw new Exception("Значение BANKID должно быть целым числом");

            val = (string)GetDataInput(APIVERSION, inputInfo, false);
            if (val != null && !int.TryParse(val, out api_version))
                throw new Exception("Значение APIVERSION должно быть целым числом");

            val = (string)GetDataInput(TERMINAL, inputInfo, false);
            if (val != null && !int.TryParse(val, out terminal))
                throw new Exception("Значение TERMINAL должно быть целым числом");
        }

        /// <summary>
        /// Sends a get_bitmaps message with end_date as yyyy-MM-dd and territory, and returns the
        /// XML of the blocks element in the reply. ENDDATE must hold a boxed DateTime and TERRITORY
        /// a boxed int, because unboxing casts need the exact type. Every error, including a
        /// missing key, is rethrown with the "GetMifareMap: " prefix.
        /// </summary>
        public string GetMifareMap(Dictionary<string, object> reqInfo)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            byte[] respBody = null;
            try
            {
                DateTime end_date = (DateTime)GetDataInput(ENDDATE, reqInfo, true);
                int territory = (int)GetDataInput(TERRITORY, reqInfo, true);
                body["end_date"] = end_date.ToString("yyyy-MM-dd");
                body["territory"] = territory.ToString();
                //Создание тела запроса
                respBody = CreateRequestBody("get_bitmaps", body);
                //Выполнение запроса
                string responseXML = RunRequest(respBody);
                //Разбор результата вызова метода
                return ParseResponseError(responseXML, "blocks");
            }
            catch (Exception ex)
            {
                throw new Exception("GetMifareMap: " + ex.Message);
            }
            finally
            {
                body.Clear();
                body = null;
                respBody = null;
            }
        }
    }

    /// <summary>
    /// Card holder record read by SCardHoldersInfo; the serializer there expects a single object,
    /// not an array.
    /// </summary>
    [DataContract]
    public class SCardHoldersInfoResponse: SCardBaseInfoResponse
    {
        [DataMember(Name = "snils")]
        public string Snils
        {
            get;
            set;
        }

        [DataMember(Name = "account_number")]
        public string AccountNumber
        {
            get;
            set;
        }

        [DataMember(Name = "status")]
        public string Status
        {
            get;
            set;
        }

        [DataMember(Name = "bank_bik")]
        public string BankBik
        {
            get;
            set;
        }

        [DataMember(Name = "bank_name")]
        public string BankName
        {
            get;
            set;
        }

    }

    /// <summary>
    /// Exception carrying a service error in one of several forms; code stays -1 and error stays
    /// empty unless a constructor sets them.
    /// </summary>
    public class SCardException : Exception
    {
        public SCardBaseInfoResponse infoerror;
        public int code = -1;
        public string error = "";
        public SCardException(string message) : base(message)
        {
        }
        /// <summary>
        /// The numeric code is also copied as text, so 404 gives the error "404".
        /// </summary>
        public SCardException(int code, string message) : base(message)
        {
			this.code = code;
			this.error = code.ToString();
        }
        public SCardException(string error, string message) : base(message)
        {
            this.error = error;
        }
        /// <summary>
        /// Takes the message and the error type from the nested Error object, so a reply whose
        /// Error is null makes this constructor throw.
        /// </summary>
        public SCardException(SCardBaseInfoResponse error) : base(error.Error.Message)
        {
            this.infoerror = error;
            this.error = error.Error.Type;
        }

    }

    public class SCardBaseInfo
    {
        /// <summary>
        /// Adds name=value, skips null values entirely and puts "&amp;" only between pairs. On an
        /// empty builder, "sex" and "M" give "sex=M", and a second pair gives "sex=M&amp;x=1". The
        /// value is appended as given, so callers escape it first.
        /// </summary>
        public void Append(StringBuilder b, string name, string value)
        {
            if (value != null)
            {
                if (b.Length > 0)
                    b.Append("&");
                b.Append(name + "=" + value);
            }
        }

        /// <summary>
        /// Always appends, writing the date as yyyy-MM-dd.
        /// </summary>
        public void Append(StringBuilder b, string name, DateTime value)
        {
            if (b.Length > 0)
                b.Append("&");
            b.Append(name + "=" + value.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Percent-encodes every character except ASCII letters and digits, byte by byte in UTF-8.
        /// A space becomes "%20", and a Cyrillic letter, which is two UTF-8 bytes, becomes two
        /// escapes.
        /// </summary>
        public string EncodeURL(string data)
        {
            StringBuilder sb = new StringBuilder(data.Length);
            foreach (char c in data)
            {
                if (('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z') || ('0' <= c && c <= '9'))
                    sb.Append(c);
                else
                {
                    foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
                    {
                        sb.Append('%');
                        // PadLeft keeps two digits for bytes below 16, so 10 gives "A", padded to
                        // "0A".
                        sb.Append(DecimalToHexadecimal(b).PadLeft(2, '0'));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds uppercase hex by repeated division. For 47, the remainder 15 becomes 15+55, the
        /// char 'F'; then 47/16 = 2 gives '2'; the result is "2F". Zero or negative input returns
        /// "0".
        /// </summary>
        string DecimalToHexadecimal(int dec)
        {
            if (dec < 1) return "0";

            int remainder = dec;
            string hex = string.Empty;
            while (dec > 0)
            {
                remainder = dec % 16;
                if (remainder < 10)
                    hex = hex.Insert(0, Convert.ToChar(remainder + 48).ToString());
                else
                    hex = hex.Insert(0, Convert.ToChar(remainder + 55).ToString());
                dec = dec / 16;
            }
            return hex;
        }
    }

    /// <summary>
    /// Card holder lookup by name, birth date, sex and passport data, sent as a GET query to
    /// card-holders.json.
    /// </summary>
    public class SCardHoldersInfo : SCardBaseInfo, ICardInfo
    {
        static string methodApi = "/api/v1/card-holders.json";

        public SCardHoldersInfo() { }

        public SCardHoldersInfo(string lastName, string firstName, string middleName, DateTime birthDate, string sex,
            string passportSeries, string passportNumber, DateTime passportDate)
        {
            this.lastName = lastName;
            this.firstName = firstName;
            this.middleName = middleName;
            this.birthDate = birthDate;
            this.sex = sex;
            this.passportSeries = passportSeries;
            this.passportNumber = passportNumber;
            this.passportDate = passportDate;
        }

        public string firstName;
        public string lastName;
        public string middleName;
        /// <summary>
        /// default(DateTime) has year 1, which getInfo treats as unset.
        /// </summary>
        public DateTime birthDate;
        public string sex;
        public string passportSeries;
        public string passportNumber;
        public DateTime passportDate;

        /// <summary>
        /// Escapes lastname, firstname, the passport series and the passport number with
        /// Uri.EscapeDataString, which throws on null, so those four must be set. middlename is
        /// added only when not null, and each date only when its year is above 1. sex goes in
        /// unescaped and is skipped when null.
        /// </summary>
        public string getInfo()
        {
            StringBuilder getString = new StringBuilder();
            Append(getString, "lastname", Uri.EscapeDataString(lastName));
            Append(getString, "firstname", Uri.EscapeDataString(firstName));
            if (middleName != null)
                Append(getString, "middlename", Uri.EscapeDataString(middleName));
            if (birthDate.Year > 1)
                Append(getString, "birthdate", birthDate);
            Append(getString, "sex", sex);
            Append(getString, "passport_series", Uri.EscapeDataString(passportSeries));
            Append(getString, "passport_number", Uri.EscapeDataString(passportNumber));
            if (passportDate.Year > 1)
                Append(getString, "passport_date", passportDate);
            return methodApi + "?" + getString.ToString();
        }

        public string postInfo()
        {
            return "";
        }

        public string getMethod()
        {
            return "GET";
        }

        public System.Runtime.Serialization.Json.DataContractJsonSerializer createJsonResponse()
        {
            return new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SCardHoldersInfoResponse));
        }

    }
}
