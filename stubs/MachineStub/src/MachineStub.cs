// Stand-in for the laser card-personalisation machine that 015 LighterDll drives: the command
// port 25000 (XML <Command/> requests, one reply each, greeting READY) and the FTP port 21 that
// takes Param.xml, job files and templates, on the address given (127.0.0.1 in the example). PRINT
// copies the uploaded job folder jobs/<P1> into printed/NNN_<P1> as the printed card; STATUS
// answers busy for two polls after a PRINT, then ready; CHIP, PROCESS, EJECT, ABORT and DISPLAY are
// logged; REPORT gives the number of printed cards. Its files live in the folder given.
//   MachineStub.exe ADDRESS FOLDER
namespace MachineStub
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Emulates the machine on two TCP listeners that share one root folder: a command port that
    /// gathers &lt;Command Type P1 P2/&gt; elements from a UTF-8 stream and answers each with the
    /// same element plus Return and Error attributes, and a minimal FTP server that stores uploads
    /// in that folder. Paths from both sides resolve case-insensitively against existing entries,
    /// so a job uploaded under Jobs/X is found by PRINT X. PRINT copies the job folder's files to
    /// printed/NNN_P1, counts the card and sets a busy counter that the next two STATUS calls
    /// drain. Each connection runs on its own background thread, and every entry goes to Journal
    /// and the console.
    /// </summary>
    public class Machine
    {
        private readonly IPAddress address;
        private readonly string root;
        private readonly TcpListener command;
        private readonly TcpListener ftp;
        private int busy = 0;
        private int printed = 0;
        public readonly StringBuilder Journal = new StringBuilder();

        public Machine(IPAddress address, string root, int commandPort = 25000, int ftpPort = 21)
        {
            this.address = address;
            this.root = root;
            Directory.CreateDirectory(root);
            command = new TcpListener(address, commandPort);
            ftp = new TcpListener(address, ftpPort);
        }

        public void Start()
        {
            command.Start();
            ftp.Start();
            Listen(command, ServeCommands);
            Listen(ftp, ServeFtp);
        }

        public void Stop()
        {
            command.Stop();
            ftp.Stop();
        }

        private void Log(string text)
        {
            lock (Journal)
                Journal.AppendLine(text);
            Console.WriteLine(text);
        }

        private static void Listen(TcpListener listener, Action<TcpClient> serve)
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Thread s = new Thread(() => { try { serve(client); } catch (IOException) { } catch (SocketException) { } finally { client.Close(); } });
                        s.IsBackground = true;
                        s.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            });
            t.IsBackground = true;
            t.Start();
        }

        // A path under the root, matched without regard to case ("Jobs" and "jobs" are one folder).
        private string Local(string path)
        {
            string current = root;
            foreach (string part in path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string found = Directory.Exists(current)
                    ? Directory.GetFileSystemEntries(current).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase))
                    : null;
                current = found ?? Path.Combine(current, part);
            }
            return current;
        }

        #region command port
        private void ServeCommands(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            Write(stream, "READY\r\n");
            byte[] buffer = new byte[8192];
            char[] chars = new char[buffer.Length];
            Decoder utf8 = Encoding.UTF8.GetDecoder();
            string pending = "";
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending += new string(chars, 0, utf8.GetChars(buffer, 0, count, chars, 0));
                Match m;
                while ((m = Regex.Match(pending, "<Command Type=\"([^\"]*)\" P1=\"([^\"]*)\" P2=\"([^\"]*)\"[^>]*/>")).Success)
                {
                    pending = pending.Substring(m.Index + m.Length);
                    string type = m.Groups[1].Value, p1 = Unescape(m.Groups[2].Value), p2 = Unescape(m.Groups[3].Value);
                    string ret = "", error = "";
                    Execute(type.ToUpper(), p1, p2, ref ret, ref error);
                    Log(type + " P1=" + p1 + " P2=" + p2 + " -> " + (error.Length > 0 ? "Error=" + error : ret));
                    Write(stream, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Command Type=\"" + type + "\" P1=\"" + Escape(p1) + "\" P2=\"" +
                                  Escape(p2) + "\" Return=\"" + Escape(ret) + "\" Error=\"" + Escape(error) + "\" />\n\n");
                }
            }
        }

        private void Execute(string type, string p1, string p2, ref string ret, ref string error)
        {
            switch (type)
            {
                case "STATUS":
                    ret = busy > 0 ? "busy" : "ready";
                    if (busy > 0) busy--;
                    break;
                case "CONFIGURE":
                    if (!File.Exists(Local("Jobs/Param.xml")))
                        error = "Param.xml not loaded";
                    break;
                case "PRINT":
                    string job = Local("jobs/" + p1);
                    if (p1.Length == 0 || !File.Exists(Path.Combine(job, "job.xml")))
                    {
                        error = "Job '" + p1 + "' not found";
                        break;
                    }
                    int number = Interlocked.Increment(ref printed);
                    string card = Path.Combine(root, "printed", number.ToString("000") + "_" + p1);
                    Directory.CreateDirectory(card);
                    foreach (string f in Directory.GetFiles(job))
                        File.Copy(f, Path.Combine(card, Path.GetFileName(f)), true);
                    busy = 2;
                    ret = "printed";
                    break;
                case "REPORT":
                    ret = printed.ToString();
                    break;
                case "CHIP":
                case "PROCESS":
                case "EJECT":
                case "ABORT":
                case "DISPLAY":
                    break;
                default:
                    error = "Unknown command " + type;
                    break;
            }
        }

        private static string Escape(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        private static string Unescape(string s)
        {
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }
        #endregion

        #region FTP port
        private void ServeFtp(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            Write(stream, "220 Machine FTP ready\r\n");
            string cwd = "/";
            TcpListener passive = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                string verb = (space < 0 ? line : line.Substring(0, space)).ToUpper();
                string arg = space < 0 ? "" : line.Substring(space + 1);
                string path = arg.StartsWith("/") ? arg : cwd.TrimEnd('/') + "/" + arg;
                switch (verb)
                {
                    case "USER": Write(stream, "331 Password required\r\n"); break;
                    // Any user and password are accepted, and commands work without logging in,
                    // unlike an FTP server that checks credentials.
                    case "PASS": Write(stream, "230 Logged in\r\n"); break;
                    case "SYST": Write(stream, "215 UNIX Type: L8\r\n"); break;
                    case "OPTS": Write(stream, "200 OK\r\n"); break;
                    // TYPE is acknowledged but ignored: STOR and RETR copy the bytes unchanged,
                    // unlike an FTP server in ASCII type, which converts line endings.
                    case "TYPE": Write(stream, "200 Type set\r\n"); break;
                    case "PWD": Write(stream, "257 \"" + cwd + "\"\r\n"); break;
                    case "CWD":
                        if (Directory.Exists(Local(path))) { cwd = path; Write(stream, "250 OK\r\n"); }
                        else Write(stream, "550 No such directory\r\n");
                        break;
                    case "MKD":
                        if (Directory.Exists(Local(path))) Write(stream, "550 Exists\r\n");
                        else { Directory.CreateDirectory(Local(path)); Log("MKD " + path); Write(stream, "257 Created\r\n"); }
                        break;
                    case "SIZE":
                        if (File.Exists(Local(path))) Write(stream, "213 " + new FileInfo(Local(path)).Length + "\r\n");
                        else Write(stream, "550 No such file\r\n");
                        break;
                    case "PASV":
                        passive = new TcpListener(address, 0);
                        passive.Start();
                        int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                        Write(stream, "227 Entering Passive Mode (" + address.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 255) + ")\r\n");
                        break;
                    case "EPSV":
                        passive = new TcpListener(address, 0);
                        passive.Start();
                        Write(stream, "229 Entering Extended Passive Mode (|||" + ((IPEndPoint)passive.LocalEndpoint).Port + "|)\r\n");
                        break;
                    case "STOR":
                    case "RETR":
                        // Only passive mode is served: there is no PORT or EPRT, so a client using
                        // active mode gets 425 here instead of a data connection.
                        if (passive == null) { Write(stream, "425 Use PASV first\r\n"); break; }
                        string file = Local(path);
                        if (verb == "RETR" && !File.Exists(file)) { Write(stream, "550 No such file\r\n"); passive.Stop(); passive = null; break; }
                        Write(stream, "150 Opening data connection\r\n");
                        using (TcpClient data = passive.AcceptTcpClient())
                        using (NetworkStream ds = data.GetStream())
                        {
                            if (verb == "STOR")
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(file));
                                using (FileStream fs = File.Create(file)) ds.CopyTo(fs);
                            }
                            else
                                using (FileStream fs = File.OpenRead(file)) fs.CopyTo(ds);
                        }
                        passive.Stop();
                        passive = null;
                        Log(verb + " " + path);
                        Write(stream, "226 Transfer complete\r\n");
                        break;
                    case "QUIT": Write(stream, "221 Bye\r\n"); return;
                    // LIST, NLST, DELE, RNFR and any other verb not handled above get 502 here,
                    // where a full FTP server would carry them out.
                    default: Write(stream, "502 Not implemented\r\n"); break;
                }
            }
        }
        #endregion

        private static void Write(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: MachineStub.exe ADDRESS FOLDER");
                return 1;
            }
            Machine machine = new Machine(IPAddress.Parse(args[0]), Path.GetFullPath(args[1]));
            machine.Start();
            Console.WriteLine("Machine stand-in on " + args[0] + ":25000 and :21, folder " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
