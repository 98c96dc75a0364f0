/*
 * Turns an encrypted ASN.1 private key into a string of re-encrypted key components by working
 * with a remote server over one shared NetTcpClient. Run dispatches an action name and maps any
 * exception to a result code. ParseASN1 connects and performs a handshake through ClientStart, has
 * the server decrypt the input through DecodeData, and checks the decoded structure. It then
 * extracts p, q, dp, dq and qq, optionally re-checks them through ArithmaCall, and has each one
 * re-encrypted through EncodeData. GetKey supplies the key string and updates the IdxLmk field
 * that both server requests embed.
 */
using System;
using System.Linq;
using System.Xml;
using ServiceInterfaces;

namespace XMLActions
{
    public class Actions : IAdditionalActions
    {
        /// <summary>
        /// Returns 0 on success, 1 for "EditSettings" (which does nothing else), and 2 when any
        /// exception occurs; for example, an unknown action throws, so the caller gets 2 and
        /// errMessage holds that exception's text. Only the ASN1 actions set data.
        /// </summary>
        public uint Run(string action, string sdata, XmlNode nodeData, XmlNode nodeSettings, object inputConvert, object fFormat, out object data, out string errMessage)
        {
            data = null;
            errMessage = "";
            uint code = 0;
            try
            {
                switch (action)
                {
                    case "EditSettings": code = 1; break;
                    case "ASN1": ParseASN1(ValidTypes.No, sdata, nodeData, nodeSettings, inputConvert, fFormat, out data); break;
                    case "ASN1PLQ": ParseASN1(ValidTypes.PLQ, sdata, nodeData, nodeSettings, inputConvert, fFormat, out data); break;
                    default: throw new Exception("Действие '" + action + "' не реализовано");
                }
            }
            catch (Exception ex)
            {
                // A code already set before the failure is kept; otherwise the failure is reported
                // as 2.
                if (code == 0)
                {
                    code = 2;
                }

                if (errMessage.Length <= 0)
                {
                    errMessage = ex.Message;
                }
            }

            return code;
        }

        /// <summary>
        /// Shared by every call on this instance; ParseASN1 always disconnects it when it finishes.
        /// </summary>
        NetTcp.NetTcpClient client = new NetTcp.NetTcpClient();
        /// <summary>
        /// Defaults to 1 and is overwritten only when the settings contain IdxLmk, so a value read
        /// on one call persists into later calls that omit it.
        /// </summary>
        int IdxLmk = 1;

        public enum ValidTypes
        {
            No = 1,
            PLQ = 2
        }

        /// <summary>
        /// Produces a string, returned through odata, of five tagged, re-encrypted components, or
        /// throws; tValid PLQ adds the arithmetic cross-check. Inputs are checked before any
        /// network work: nodeData must exist, inputConvert must be a LorroDex.InputConvert with at
        /// least one server, and a key must be resolvable.
        /// </summary>
        private void ParseASN1(ValidTypes tValid, string sdata, XmlNode nodeData, XmlNode nodeSettings, object inputConvert, object fFormat, out object odata)
        {
            odata = null;
            Byte[] data = null;
            if (nodeData == null)
            {
                throw new Exception("Нет данных конвертации");
            }

            if (inputConvert == null || (!(inputConvert is LorroDex.InputConvert)))
            {
                throw new Exception("Не задан объект конвертации");
            }

            LorroDex.InputConvert ic = (LorroDex.InputConvert)inputConvert;

            if (ic.listServers.Count <= 0)
            {
                throw new Exception("Не задан сервер");
            }

            string kek = GetKey(ic, nodeSettings);

            string oid = "";
            string sc = "";

            string PAN = "";

            try
            {
                XmlNode n = nodeData.SelectSingleNode("../../CommonData");
                if (n != null && n.Attributes["PAN"] != null)
                {
                    PAN = n.Attributes["PAN"].Value.Trim();
                    // Masks the PAN for log lines, keeping the first six and last four characters;
                    // for example, "1234567890123456" becomes "1234 56** **** 3456". Values of six
                    // characters or fewer are used unmasked.
                    if (PAN.Length > 6)
                    {
                        PAN = PAN.Substring(0, 4) + " " + PAN.Substring(4,2) + "** **** " + PAN.Substring(PAN.Length - 4);
                    }
                }
                // Only the first configured server is used.
                ServerData server = (ServerData)ic.listServers.GetByIndex(0);
                ClientStart(server.ip, server.port);

                data = DecodeData(sdata, kek);

                ASN1Parser.ASN1Node node = ASN1Parser.ASN1Node.DecodeASN1Data(data);

                // The outer structure must have exactly three children: child 1 holds the object
                // identifier, and child 2 is an octet string that wraps a sequence of key
                // integers.
                if (node.ChildNodes.Count != 3)
                {
                    throw new Exception("Неверный формат объекта 'PrivateKey'");
                }
                if (node.ChildNodes[1].ChildNodes.Count < 1)
                {
                    throw new Exception("Не найден 'ObjectIdentifier' объекта 'PrivateKey'");
                }
                ASN1Parser.ASN1Node np = node.ChildNodes[1].ChildNodes[0];
                oid = np.DecodeData(true);

                if (oid != "1.2.840.113549.1.1.1")
                {
                    throw new Exception("Неверный 'ObjectIdentifier' объекта 'PrivateKey'");
                }

                node = node.ChildNodes[2];
                if (node.Tag != ASN1Parser.ASN1Node.S_OCTET_STRING)
                {
                    throw new Exception("Неверный тип в объекте 'PrivateKey'");
                }
                node = node.ChildNodes[0];
                if (node.Tag != ASN1Parser.ASN1Node.S_SEQUENCE)
                {
                    throw new Exception("Неверный тип в объекте 'PrivateKey'");
                }

                string p = "";
                string q = "";
                string pubex = "";
                string dp = "";
                string dq = "";
                string qq = "";

                string sp = "";
                string sq = "";
                string sqq = "";

                // Each child's bytes become a hex string. A leading 00 byte on a multi-byte
                // INTEGER is dropped, so { 0x00, 0xC3 } gives "C3". A child with no bytes aborts
                // the parse.
                for (int i = 0; i < node.ChildNodes.Count; i++)
                {
                    np = node.ChildNodes[i];
                    data = np.Data;
                    if (data.Length <= 0)
                    {
                        throw new Exception("Длина данных в объекте 'PrivateKey' равно 0");
                    }
                    oid = CommonFunctions.ByteArrayToHexString(data);
                    if (np.Tag == ASN1Parser.ASN1Node.S_INTEGER && data.Length > 1 && oid.StartsWith("00"))
                    {
                        oid = oid.Substring(2);
                    }
                    // Positions are fixed: index 2 is pubex, and indexes 4 to 8 are p, q, dp, dq
                    // and qq; indexes 0, 1 and 3 are not kept.
                    if (i == 2)
                    {
                        pubex = oid;
                    }

                    if (i > 3)
                    {
                        switch (i)
                        {
                            case 4: p = oid; break;
                            case 5: q = oid; break;
                            case 6: dp = oid; break;
                            case 7: dq = oid; break;
                            case 8: qq = oid; break;
                        }
                    }
                }
                // A qq shorter than p is left-padded with zeros to p's length, with a warning
                // logged; for example, 254 hex characters against 256 gain "00".
                if (qq.Length < p.Length)
                {
                    qq = qq.PadLeft(p.Length, '0');
                    ServiceInterfaces.Log.WriteLog("(Warning) Дополнение 5-й компоненты до длины P. PAN = '" + ((PAN.Length > 0) ? PAN : "не найден") + "'");
                }
                else
                {
                    ServiceInterfaces.Log.WriteLog("Проверка длины - OK");
                }

                if (tValid == ValidTypes.PLQ)
                {
                    try
                    {
                        // Lengths are in hex characters, so p and q must each be a multiple of
                        // four bytes and equal in length before ArithmaCall runs.
                        if (p.Length % 8 != 0)
                        {
                            throw new Exception("Длина P не кратна 8 (" + p.Length + ")");
                        }
                        if (q.Length % 8 != 0)
                        {
                            throw new Exception("Длина Q не кратна 8 (" + q.Length + ")");
                        }

                        if (p.Length != q.Length)
                        {
                            throw new Exception("Длина P(" + p.Length + ") не равна длине Q(" + q.Length + ")");
                        }

                        ArithmaCall.ACall.AC_Calc5(p, q, pubex, out sp, out sq, out sqq);
                        if (sp.Length <= 0 || sq.Length <= 0 || sqq.Length <= 0)
                        {
                            throw new Exception("Нулевая длина dp.");
                        }

                        // Pads the computed qInv to whole bytes and to the key's qq, which may
                        // already have been padded to p's length above.
                        if (sqq.Length % 2 != 0)
                        {
                            sqq = "0" + sqq;
                        }
                        sqq = sqq.PadLeft(qq.Length, '0');

                        // The server-decoded dp, dq and qq must equal the computed values,
                        // ignoring the case of the hex digits.
                        if (!(
                               (
                               dp.Equals(sp, StringComparison.InvariantCultureIgnoreCase)
                               && dq.Equals(sq, StringComparison.InvariantCultureIgnoreCase)
                               && qq.Equals(sqq, StringComparison.InvariantCultureIgnoreCase)
                               )))
                        {
                            throw new Exception("Неверное значение.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs only lengths and pubex, never the component values, then rethrows
                        // with the original message prefixed.
                        ServiceInterfaces.Log.WriteLog("-----------------------");
                        ServiceInterfaces.Log.WriteLog("p length = " + p.Length);
                        ServiceInterfaces.Log.WriteLog("q length = " + q.Length);
                        ServiceInterfaces.Log.WriteLog("pubex = " + pubex);

                        ServiceInterfaces.Log.WriteLog("dp length = " + dp.Length);
                        ServiceInterfaces.Log.WriteLog("dq length = " + dq.Length);
                        ServiceInterfaces.Log.WriteLog("qq length = " + qq.Length);

                        ServiceInterfaces.Log.WriteLog("sdp length = " + sp.Length);
                        ServiceInterfaces.Log.WriteLog("sdq length = " + sq.Length);
                        ServiceInterfaces.Log.WriteLog("sqq length = " + sqq.Length);

                        ServiceInterfaces.Log.WriteLog("=======================");
                        throw new Exception("Ошибка проверки PrivateKey : " + ex.Message);
                    }
                }

                // Each component is re-encrypted and appended as a tag, a length in bytes (half
                // the hex length) and the value, in the order p, q, dp, dq, qq under tags AA02,
                // AA01, AA05, AA04, AA03.
                oid = EncodeData(p, kek);
                sc += "AA02" + CommonFunctions.ConvertLengthToTlvFormat(oid.Length / 2) + oid;

                oid = EncodeData(q, kek);
                sc += "AA01" + CommonFunctions.ConvertLengthToTlvFormat(oid.Length / 2) + oid;

                oid = EncodeData(dp, kek);
                sc += "AA05" + CommonFunctions.ConvertLengthToTlvFormat(oid.Length / 2) + oid;

                oid = EncodeData(dq, kek);
                sc += "AA04" + CommonFunctions.ConvertLengthToTlvFormat(oid.Length / 2) + oid;

                oid = EncodeData(qq, kek);
                sc += "AA03" + CommonFunctions.ConvertLengthToTlvFormat(oid.Length / 2) + oid;
                odata = sc;
            }
            finally
            {
                // Runs on success and on every failure, so each parse opens its own connection
                // through ClientStart.
                client.Disconnect();
            }
        }


        /// <summary>
        /// Key is required and is resolved through ic.GetExternalData, and a failure there is
        /// rethrown with its message. IdxLmk is optional and parsed as a decimal integer; any parse
        /// failure throws.
        /// </summary>
        private string GetKey(LorroDex.InputConvert ic, XmlNode nf)
        {
            string key = "";
            XmlNode n = nf.SelectSingleNode("Key");
            if (n == null || n.InnerText.Trim().Length <= 0)
            {
                throw new Exception("Не найден элемент данных 'Key'");
            }
            try
            {
                key = ic.GetExternalData(n, null);
            }
            catch (Exception ex)
            {
                throw new Exception("Не найден элемент данных : " + ex.Message);
            }

            n = nf.SelectSingleNode("IdxLmk");
            if (n != null && n.InnerText.Trim().Length > 0)
            {
                try
                {
                    IdxLmk = int.Parse(n.InnerText.Trim());
                }
                catch
                {
                    throw new Exception("Неверно задан IdxLmk");
                }
            }

            return key;
        }

        /// <summary>
        /// Splits the hex input into at most three blocks of 32 hex characters (16 bytes). Each
        /// block is right-padded with '0' to 32 and prefixed by its real byte count as four hex
        /// digits. Anything left after three blocks becomes one unpadded segment with its own
        /// count. For example, 100 characters give three "0010" blocks plus "0002" and the last 4
        /// characters; 40 characters give "0010" with 32 characters, then "0004" with 8 characters
        /// padded to 32.
        /// </summary>
        private string EncodeData(string sdata, string kek)
        {
            string sMsg = "";
            int IdxLmk = this.IdxLmk;
            string resp = "";
            sMsg = "";
            string data=sdata;
            string str="";
            int size = 0;
            for (int i = 0; i < 3 && data.Length>0; i++)
            {
                if (data.Length >= 32)
                {
                    str = data.Substring(0, 32);
                }
                else
                {
                    str = data;
                }
                size = str.Length;
                str = str.PadRight(32, '0');
                data = data.Substring(size);

                size /= 2;
                sMsg = size.ToString("X4") + str;
                resp += sMsg;
            }
            if (data.Length > 0)
            {
                size = data.Length/2;
                sMsg = size.ToString("X4") + data;
                resp += sMsg;
            }


            // IdxLmk is written as two hex digits, so 1 gives "01" and 10 gives "0A".
            sMsg = "VH.CRPA"
                    + IdxLmk.ToString("X2")
                    + "23"
                    + kek
                    + resp;

            // The reply is upper-cased and must echo the command prefix. The seven characters of
            // that prefix are cut off and every '#' is removed from what remains.
            resp = client.SendAndReceive(sMsg).ToUpper();
            if (!resp.StartsWith("VH.CRPA"))
            {
                throw new Exception("Ошибка перешифровки : " + resp);
            }
            sMsg = resp.Substring(7);
            sMsg = sMsg.Replace("#", "");
            return sMsg;
        }

        /// <summary>
        /// Uses the same request and reply framing as EncodeData, but sends sdata as one unsplit
        /// block after a fixed filler and turns the returned hex into bytes.
        /// </summary>
        private byte[] DecodeData(string sdata, string kek)
        {
            string sMsg = sdata;
            byte[] data = null;
            int IdxLmk = this.IdxLmk;
            string resp = "";

            sMsg = "VH.DCRP"
                    + IdxLmk.ToString("X2")
                    + "23"
                    + kek
                    + "0003000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000"
                    + sdata;
            resp = client.SendAndReceive(sMsg).ToUpper();
            if (!resp.StartsWith("VH.DCRP"))
            {
                throw new Exception("Ошибка перешифровки : " + resp);
            }
            sMsg = resp.Substring(7);
            sMsg = sMsg.Replace("#", "");
            data = ServiceInterfaces.CommonFunctions.HexStringToByteArray(sMsg);
            return data;
        }

        /// <summary>
        /// Connection errors are rethrown with the server error prefix. A connected server must
        /// then answer the fixed greeting with a reply that starts with "VH.ACK", or ParseASN1
        /// stops before sending any key data.
        /// </summary>
        private void ClientStart(string ip, int port)
        {

            try
            {
                client.SetData(ip, port);
                client.Connect();
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка соединения с сервером : " + ex.Message);
            }

            try
            {
                string sMsg = "";
                string resp = "";
                sMsg = "VH.CONN00F4IVK.............00000000FFFFFFFF";
                resp = client.SendAndReceive(sMsg).ToUpper();
                if (!resp.StartsWith("VH.ACK"))
                {
                    throw new Exception("Ошибка соединения с сервером : " + resp);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
