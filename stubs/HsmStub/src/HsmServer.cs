// Stand-in for the hardware security module (HSM) that the converters reach over TCP through
// NetTcp.NetTcpClient. It listens on 127.0.0.1 only, greets each connection (the client waits for
// the server to speak first) and answers one reply per request, in the Thales-style command set
// that 013 and DPHsmService send: NC (diagnostics: the LMK check value), JA (a random PIN under
// the LMK), BA (a clear PIN to under the LMK), A0 (generate a key), A8 (export a key under a ZMK), A6 (import a key from under
// a ZMK), JE (PIN block from under a ZPK to under the LMK), JG (PIN from under the LMK to an ISO
// format 2 block under a ZPK) and YU (data from under one key to under another); and the VH.*
// commands of 006 and 020: VH.CONN, VH.DCRP (decrypt data under a key), VH.CRPA (encrypt blocks
// under a key), VH.GPBL (generate a PIN as an ISO format 2 block under a key) and VH.PPCN (print a
// PIN mailer: written to the console). It does the work with 3DES and its own local master key
// (LMK); every key it hands out or takes is under that LMK.
namespace HsmStub
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    public class HsmServer
    {
        /// <summary>The stand-in's own local master key (double-length 3DES).</summary>
        public static readonly byte[] Lmk = Hex("0123456789ABCDEFFEDCBA9876543210");

        private readonly TcpListener listener;
        private Thread thread;

        public HsmServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Thread t = new Thread(() => Serve(client));
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte[] greeting = Encoding.ASCII.GetBytes("HSM READY");
                stream.Write(greeting, 0, greeting.Length);
                byte[] buffer = new byte[8192];
                int count;
                try
                {
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        string request = Encoding.ASCII.GetString(buffer, 0, count);
                        string reply = Process(request);
                        Console.WriteLine("<- " + request + "\n-> " + reply);
                        byte[] data = Encoding.ASCII.GetBytes(reply);
                        stream.Write(data, 0, data.Length);
                    }
                }
                catch (System.IO.IOException)
                {
                }
            }
        }

        /// <summary>One reply: the command's response code, then "00" and the data, or an error code.</summary>
        public static string Process(string request)
        {
            if (request.StartsWith("VH."))
                return ProcessVh(request);
            string code = request.Length >= 2 ? request.Substring(0, 2) : request;
            string rsp = code.Length == 2 ? code.Substring(0, 1) + (char)(code[1] + 1) : "ZZ";
            try
            {
                switch (code)
                {
                    case "A0": return rsp + "00" + "U" + Encrypt(Lmk, NewKey());
                    case "A8": return rsp + "00" + ExportKey(request);
                    case "A6": return rsp + "00" + ImportKey(request);
                    case "JE": return rsp + "00" + PinToLmk(request);
                    case "JG": return rsp + "00" + PinFromLmk(request);
                    case "YU": return rsp + "00" + TranslateData(request);
                    case "NC": return rsp + "00" + Encrypt(Lmk, new byte[8]).Substring(0, 16);
                    case "JA": return rsp + "00" + RandomPin(request);
                    case "BA": return rsp + "00" + ClearPinToLmk(request);
                    default: return rsp + "68";
                }
            }
            catch (Exception)
            {
                return rsp + "15";
            }
        }

        /// <summary>
        /// VH.xxxx idx(2) "23" key ...: the reply starts with the command, or is VH.ERR and a code.
        /// </summary>
        private static string ProcessVh(string request)
        {
            string command = request.Length >= 7 ? request.Substring(0, 7) : request;
            try
            {
                switch (command)
                {
                    case "VH.CONN":
                        return "VH.ACK";
                    case "VH.DCRP":
                        {
                            // key, then "0003" and 108 zeros, then the data
                            int marker = request.IndexOf("0003" + new string('0', 108), 11);
                            byte[] key = KeyUnderLmk(request.Substring(11, marker - 11));
                            return command + ToHex(Decrypt(key, Hex(request.Substring(marker + 112))));
                        }
                    case "VH.CRPA":
                        {
                            // double-length key, then blocks LLLL + data (the first three padded to 32 hex)
                            byte[] key = KeyUnderLmk(request.Substring(11, 32));
                            string data = "";
                            int pos = 43;
                            for (int i = 0; pos < request.Length; i++)
                            {
                                int length = Convert.ToInt32(request.Substring(pos, 4), 16) * 2;
                                data += request.Substring(pos + 4, length);
                                pos += 4 + (i < 3 ? 32 : length);
                            }
                            if (data.Length % 16 != 0)
                                data = data.PadRight(data.Length + 16 - data.Length % 16, '0');
                            return command + Encrypt(key, Hex(data));
                        }
                    case "VH.GPBL":
                        {
                            // key, PIN length(4), card number padded with F to 32
                            byte[] key = KeyUnderLmk(request.Substring(11, request.Length - 47));
                            int length = Convert.ToInt32(request.Substring(request.Length - 36, 4), 16);
                            return command + Encrypt(key, Hex(("2" + length.ToString("X") + RandomDigits(length)).PadRight(16, 'F')));
                        }
                    case "VH.PPCN":
                        {
                            // key, "0003", PIN block under the key(16), card number(16), mailer template
                            int marker = request.IndexOf("0003", 11);
                            byte[] key = KeyUnderLmk(request.Substring(11, marker - 11));
                            // the block is ISO format 2, or format 0 with the card number
                            string block = ToHex(Decrypt(key, Hex(request.Substring(marker + 4, 16))));
                            string account = request.Substring(marker + 20, 16).TrimEnd('F');
                            string pin = block[0] == '0' ? PinFromIso0(block, account) : block.Substring(2, Convert.ToInt32(block.Substring(1, 1), 16));
                            Console.WriteLine("PIN mailer " + account + ": " +
                                              request.Substring(marker + 36).Replace("#PIN#", pin));
                            return command + "00";
                        }
                    default:
                        return "VH.ERR68";
                }
            }
            catch (Exception)
            {
                return "VH.ERR15";
            }
        }

        // A8 type(3) ZMK key[U]: the key from under the LMK to under the ZMK.
        private static string ExportKey(string request)
        {
            int pos = 5;
            byte[] zmk = Key(request, ref pos);
            string key = request.Substring(pos);
            bool scheme = key.StartsWith("U");
            byte[] clear = Decrypt(Lmk, Hex(key.Trim('U')));
            return (scheme ? "U" : "") + Encrypt(zmk, clear);
        }

        // A6 type(3) ZMK key[U]: the key from under the ZMK to under the LMK.
        private static string ImportKey(string request)
        {
            int pos = 5;
            byte[] zmk = Key(request, ref pos);
            string key = request.Substring(pos);
            bool scheme = key.StartsWith("U") || key.EndsWith("U");
            byte[] clear = Decrypt(zmk, Hex(key.Trim('U')));
            return (scheme ? "U" : "") + Encrypt(Lmk, clear);
        }

        // JE ZPK pinblock(16) format(2) account(12): the PIN, as an ISO format 0 block under the LMK.
        private static string PinToLmk(string request)
        {
            string account = request.Substring(request.Length - 12);
            string format = request.Substring(request.Length - 14, 2);
            string block = request.Substring(request.Length - 30, 16);
            byte[] zpk = KeyUnderLmk(request.Substring(2, request.Length - 32));
            if (format != "01")
                throw new Exception("format");
            string pin = PinFromIso0(ToHex(Decrypt(zpk, Hex(block))), account);
            return Encrypt(Lmk, Hex(Iso0(pin, account)));
        }

        // JG ZPK format(2) account(12) pin(16 under the LMK): an ISO format 2 block under the ZPK.
        private static string PinFromLmk(string request)
        {
            string lmkPin = request.Substring(request.Length - 16);
            string account = request.Substring(request.Length - 28, 12);
            string format = request.Substring(request.Length - 30, 2);
            byte[] zpk = KeyUnderLmk(request.Substring(2, request.Length - 32));
            if (format != "34")
                throw new Exception("format");
            string pin = PinFromIso0(ToHex(Decrypt(Lmk, Hex(lmkPin))), account);
            string block = ("2" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            return Encrypt(zpk, Hex(block));
        }

        // JA account(12) length(2): a random PIN, as an ISO format 0 block under the LMK.
        private static string RandomPin(string request)
        {
            string account = request.Substring(2, 12);
            int length = int.Parse(request.Substring(14, 2));
            if (length < 4 || length > 12)
                throw new Exception("length");
            return Encrypt(Lmk, Hex(Iso0(RandomDigits(length), account)));
        }

        // BA block(16: "2", length, PIN, F padding) account(12): the PIN under the LMK.
        private static string ClearPinToLmk(string request)
        {
            string block = request.Substring(2, 16);
            string account = request.Substring(18, 12);
            int length = Convert.ToInt32(block.Substring(1, 1), 16);
            string pin = block.Substring(2, length);
            if (block[0] != '2' || pin.Trim("0123456789".ToCharArray()).Length > 0)
                throw new Exception("PIN");
            return Encrypt(Lmk, Hex(Iso0(pin, account)));
        }

        // YU flags(5) key1 "002" key2 length(3) data: the data from under key1 to under key2.
        private static string TranslateData(string request)
        {
            int pos = 7;
            byte[] k1 = Key(request, ref pos);
            pos += 3;
            byte[] k2 = Key(request, ref pos);
            int length = int.Parse(request.Substring(pos, 3));
            string data = request.Substring(pos + 3, length);
            return Encrypt(k2, Decrypt(k1, Hex(data)));
        }

        // A key under the LMK at pos: "U" and 32 hex digits, or 32 hex digits.
        private static byte[] Key(string request, ref int pos)
        {
            int length = request[pos] == 'U' ? 33 : 32;
            byte[] key = KeyUnderLmk(request.Substring(pos, length));
            pos += length;
            return key;
        }

        private static byte[] KeyUnderLmk(string key)
        {
            return Decrypt(Lmk, Hex(key.TrimStart('U')));
        }

        public static string Iso0(string pin, string account)
        {
            string block = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            return Xor(block, "0000" + account);
        }

        private static string PinFromIso0(string block, string account)
        {
            string clear = Xor(block, "0000" + account);
            int length = Convert.ToInt32(clear.Substring(1, 1), 16);
            if (clear[0] != '0' || length < 4 || length > 12)
                throw new Exception("PIN block");
            return clear.Substring(2, length);
        }

        private static string Xor(string a, string b)
        {
            byte[] x = Hex(a), y = Hex(b);
            for (int i = 0; i < x.Length; i++)
                x[i] ^= y[i];
            return ToHex(x);
        }

        private static string RandomDigits(int length)
        {
            byte[] random = NewKey();
            string digits = "";
            for (int i = 0; i < length; i++)
                digits += (random[i] % 10).ToString();
            return digits;
        }

        private static byte[] NewKey()
        {
            byte[] key = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        public static string Encrypt(byte[] key, byte[] data)
        {
            using (ICryptoTransform t = Cipher(key).CreateEncryptor())
                return ToHex(t.TransformFinalBlock(data, 0, data.Length));
        }

        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            using (ICryptoTransform t = Cipher(key).CreateDecryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }

        private static SymmetricAlgorithm Cipher(byte[] key)
        {
            SymmetricAlgorithm alg = key.Length == 8 ? (SymmetricAlgorithm)new DESCryptoServiceProvider() : new TripleDESCryptoServiceProvider();
            alg.Mode = CipherMode.ECB;
            alg.Padding = PaddingMode.None;
            alg.Key = key;
            return alg;
        }

        public static byte[] Hex(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        public static string ToHex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }
    }
}
