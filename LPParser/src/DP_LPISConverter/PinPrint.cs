/*
 * Checks the application with AID A000000432900001 for PIN data in DGIs 8001, 8002 and 8005, each
 * paired with a parameter DGI 9001, 9002 or 9005, and creates any PIN that is missing.
 * CheckExistsPIN is the entry point. It resolves the transport key for DGI 8001 and that key's
 * recrypt key from listKeys, then connects to the server only when IsSvr is set and a PIN DGI is
 * absent. It then calls SetPIN once per pair. SetPIN reads through GetDGIData and writes through
 * AddDGI, both acting on the LpisParser objects in the list given to the constructor. TestPrint
 * and xorPIN build separate requests and blocks from a PIN and numUEC.
 */
using System;
using System.Collections.Generic;
using LPParser;
using ServiceInterfaces;
using LPISConverter;
using NetTcp;

namespace DP_LPISConverter
{
    public class PinPrint
    {
        NetTcpClient client = null;
        /// <summary>
        /// Key descriptions looked up by key name, and again by the keyrecrypt name of the key
        /// found.
        /// </summary>
        Dictionary<string, LPISConverter.KeyDescr> listKeys;

        List<LpisParser> listApp = new List<LpisParser>();
        /// <summary>
        /// Digit string that PINs are derived from. Its trailing pinLen characters give a local
        /// PIN, and its 12 characters before the last one feed TestPrint and xorPIN, so it needs at
        /// least 13 characters there.
        /// </summary>
        string numUEC = "";
        /// <summary>
        /// Selects where a missing PIN comes from: the server through client when true, or the end
        /// of numUEC when false.
        /// </summary>
        bool IsSvr;
        public PinPrint(NetTcpClient client, List<LpisParser> listApp, Dictionary<string, LPISConverter.KeyDescr> listKeys, string numUEC, bool IsSvr)
        {
            this.client = client;
            this.listApp = listApp;
            this.listKeys = listKeys;
            this.numUEC = numUEC;
            this.IsSvr = IsSvr;
        }

        /// <summary>
        /// Returns the PIN DGIs that the server generated in this call. If that list is not empty,
        /// 8003 and 8004 are appended to it. An empty list means every PIN already existed or was
        /// derived locally. A missing parser, key or recrypt key throws before any connection is
        /// made.
        /// </summary>
        public List<ushort> CheckExistsPIN()
        {
            string aid = "";
            LpisParser parPin = null;
            foreach (LpisParser item in listApp)
            {
                if (item.AidStr == "A000000432900001")
                {
                    parPin = item;
                    break;
                }
            }
            if (parPin == null)
            {
                throw new Exception("Не найден парсер для AID='A000000432900001'");
            }

            TransKey tk = null;
            // TkList[0] is read even when a key for 8001 exists, so the parser must carry at least
            // one transport key.
            TransKey tk1 = parPin.TkData.TkList[0];
            tk = parPin.TkData.GetKeyByDgi(0x8001);
            if (tk == null)
            {
                aid = tk1.KeyName;
                // Replaces the character fifth from the end with '5', e.g. "TK_A1234" becomes
                // "TK_" + "5" + "1234" = "TK_51234". The new key covers DGIs 8001 to 8005 and is
                // added to the parser's key list, so a later call finds it through GetKeyByDgi.
                aid = aid.Substring(0, aid.Length - 5) + "5" + aid.Substring(aid.Length - 4);
                tk = new TransKey();
                tk.KeyName = aid;
                tk.DgiList = new ushort[5];
                tk.DgiList[0] = 0x8001;
                tk.DgiList[1] = 0x8002;
                tk.DgiList[2] = 0x8003;
                tk.DgiList[3] = 0x8004;
                tk.DgiList[4] = 0x8005;
                parPin.TkData.TkList.Add(tk);
            }
            if (!listKeys.ContainsKey(tk.KeyName))
            {
                throw new Exception("Не найден ключ '" + tk.KeyName + "'");
            }
            KeyDescr kd = listKeys[tk.KeyName];
            if (kd.keyrecrypt.Length <= 0)
            {
                throw new Exception("Не задан ключ перешифровки для ключа '" + tk.KeyName + "'");
            }
            if (!listKeys.ContainsKey(kd.keyrecrypt))
            {
                throw new Exception("Не найден ключ перешифровки для ключа '" + tk.KeyName + "'");
            }
            // kdp supplies idxlmk and lmk to the server requests made in SetPIN.
            KeyDescr kdp = listKeys[kd.keyrecrypt];

            int num = 0;
            int count = 0;
            int all = 0;
            string dgi8001 = "";
            string dgi8002 = "";
            string dgi8005 = "";

            // num stays 0, so only the first entry of each DGI is examined. all counts how many of
            // the three PIN DGIs are already non-empty.
            dgi8001 = GetDGIData("A000000432900001", 0x8001, ref num, ref count);
            if (dgi8001.Length > 0)
            {
                all++;
            }
            dgi8002 = GetDGIData("A000000432900001", 0x8002, ref num, ref count);
            if (dgi8002.Length > 0)
            {
                all++;
            }
            dgi8005 = GetDGIData("A000000432900001", 0x8005, ref num, ref count);
            if (dgi8005.Length > 0)
            {
                all++;
            }
            List<ushort> listRet = new List<ushort>();
            try
            {
                // If all three PINs are present, no server work is needed and the connection step
                // is skipped.
                if (IsSvr && all != 3)
                {
                    try
                    {
                        client.Connect();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Ошибка соединения с сервером : " + ex.Message);
                    }
                    try
                    {
                        string com = "", ret = "";

                        com = @"VH.CONN00F4IVK.............00000000FFFFFFFF";
                        ret = client.SendAndReceive(com).ToUpper();
                        if (!ret.StartsWith(@"VH.ACK"))
                        {
                            throw new Exception("Ошибка соединения с сервером : " + ret);
                        }
                    }
                    catch (Exception ex1)
                    {
                        throw ex1;
                    }
                }
                // Default PIN lengths are 4, 6 and 8 digits. SetPIN uses them only when the
                // matching parameter DGI is missing or shorter than three bytes.
                if (!SetPIN(0x9001, 0x8001, 4, kdp))
                {
                    listRet.Add(0x8001);
                }
                if (!SetPIN(0x9002, 0x8002, 6, kdp))
                {
                    listRet.Add(0x8002);
                }
                if (!SetPIN(0x9005, 0x8005, 8, kdp))
                {
                    listRet.Add(0x8005);
                }
            }
            finally
            {
                // Runs whether SetPIN succeeds or throws, so the client is released before an
                // exception leaves this method.
                client.Disconnect();
            }
            if (listRet.Count > 0)
            {
                listRet.Add(0x8003);
                listRet.Add(0x8004);
            }
            return listRet;
        }

        /// <summary>
        /// Finds the first parser with this AID that holds the DGI and returns its entry at index
        /// num as a hex string. count is set to the number of entries. It returns an empty string
        /// when no parser matches, and throws when num is outside 0..count-1.
        /// </summary>
        private string GetDGIData(string aid, ushort dgi, ref int num, ref int count)
        {
            List<byte[]> listData = null;
            string dgiStr = "";
            foreach (LpisParser item1 in listApp)
            {
                if (item1.AidStr == aid && item1.DgiData.ContainsKey(dgi))
                {
                    listData = item1.DgiData[dgi];
                    count = listData.Count;
                    if (num < 0 || num >= count)
                        throw new Exception(@"Неверный индекс для DGI " + dgi.ToString("X4"));
                    dgiStr = CommonFunctions.ByteArrayToHexString(listData[num]);
                    break;
                }
            }
            return dgiStr;
        }
        /// <summary>
        /// Same search as GetDGIData, but returns the whole entry list, or null when no parser with
        /// this AID has the DGI.
        /// </summary>
        private List<byte[]> GetDGIList(string aid, ushort dgi)
        {
            List<byte[]> listData = null;
            foreach (LpisParser item1 in listApp)
            {
                if (item1.AidStr == aid && item1.DgiData.ContainsKey(dgi))
                {
                    listData = item1.DgiData[dgi];
                    break;
                }
            }
            return listData;
        }
        /// <summary>
        /// Replaces the DGI in the first parser with this AID with a one-element list holding data,
        /// so any earlier entries are dropped. If no parser matches, nothing is stored.
        /// </summary>
        private void AddDGI(string aid, ushort dgi, byte[] data)
        {
            List<byte[]> listData = new List<byte[]>();
            foreach (LpisParser item1 in listApp)
            {
                if (item1.AidStr == aid)
                {
                    listData.Add(data);
                    item1.DgiData[dgi] = listData;
                    break;
                }
            }
        }
        private void TTT()
        {
        }
        /// <summary>
        /// Makes sure the PIN DGI dgiPin exists, using dgiParam for the PIN length. Returns false
        /// only when the server generated the PIN. Returns true when the PIN was already there or
        /// was built locally.
        /// </summary>
        private bool SetPIN(ushort dgiParam, ushort dgiPin, int mLen, KeyDescr kdp)
        {
            bool bSetPIN = false;

            string dgi0131 = "";
            string dgi9001 = "";
            int num = 0;
            int count = 0;
            int pinLen = mLen;


            bSetPIN = true;
            bool bCreateDGI = false;
            dgi0131 = GetDGIData("A000000432900001", dgiParam, ref num, ref count);
            // A parameter value shorter than three bytes is replaced. For mLen 6 the new value is
            // "0303" + "06" = "030306", and it is marked for creation.
            if (dgi0131.Length < 6)
            {
                dgi0131 = "0303" + pinLen.ToString("X2");
                bCreateDGI = true;
            }
            else
            {
                try
                {
                    // The third byte gives the PIN length, e.g. "030308" gives 8. If it cannot be
                    // parsed, the default mLen stays.
                    pinLen = int.Parse(dgi0131.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                }
            }
            dgi9001 = GetDGIData("A000000432900001", dgiPin, ref num, ref count);
            // The parameter DGI is created only on this branch, so an existing PIN with a short
            // parameter leaves the stored parameter as it was.
            if (dgi9001.Length <= 0)
            {
                if (!IsSvr)
                {
                    // Builds a local block from the last pinLen digits, e.g. pinLen 4 with numUEC
                    // ending "1234" gives "2" + "4" + "1234" padded with 'F' to
                    // "241234FFFFFFFFFF".
                    dgi9001 = numUEC.Substring(numUEC.Length - pinLen);
                    dgi9001 = "2" + pinLen.ToString("X") + dgi9001;
                    dgi9001 = dgi9001.PadRight(16, 'F');
                }
                else
                {
                    string com = "", ret = "";
                    // idxlmk is written as two hex digits, pinLen as four, and numUEC is padded
                    // with 'F' to 32 characters.
                    com = "VH.GPBL" + kdp.idxlmk.ToString("X2") + "23" + kdp.lmk + pinLen.ToString("X4") + numUEC.PadRight(32, 'F');

                    ret = client.SendAndReceive(com).ToUpper();
                    if (!ret.StartsWith(@"VH.GPBL"))
                    {
                        throw new Exception("Ошибка генерации ПИН : " + ret);
                    }
                    // The 16 characters after the 7-character reply prefix are stored as the PIN
                    // DGI.
                    dgi9001 = ret.Substring(7, 16);
                    bSetPIN = false;
                }
                if (bCreateDGI)
                {
                    AddDGI("A000000432900001", dgiParam, CommonFunctions.HexStringToByteArray(dgi0131));
                }
                AddDGI("A000000432900001", dgiPin, CommonFunctions.HexStringToByteArray(dgi9001));
            }
            return bSetPIN;

        }
        private void GeneratePin()
        {
        }
        /// <summary>
        /// The account part is the 12 characters of numUEC that end one before its last character,
        /// padded with 'F' to 16. The reply must echo the VH.PPCN prefix, or an exception carries
        /// the reply text.
        /// </summary>
        private void TestPrint(string pin, KeyDescr kdp)
        {
            string com = "";
            string recv = "";
            string encNumUEC = numUEC.Substring(numUEC.Length - 13, 12);
            encNumUEC = encNumUEC.PadRight(16, 'F');

            com = "VH.PPCN" + kdp.idxlmk.ToString("X2") + "23" + kdp.lmk + "0003" + pin + encNumUEC;
            com += "00019600..800.......................";
            com += "0010<0D><0D0A><0D0A><0D0A><0D0A><0D00031A>";
            com += "<0D0A><0D0A><0D0A><0D0A><0D0A>";                                 //не изменяется
            com += "#SP32#PIN#<0D0A><0D0A><0D0A><0D0A><0D0A>";                       //не изменяется
            com += "#SP075";                                                         //не изменяется
            com += "223990000000010<0C>";

            recv = client.SendAndReceive(com).ToUpper();
            if (!recv.StartsWith(@"VH.PPCN"))
            {
                throw new Exception("Ошибка печати ПИН : " + recv);
            }

        }
        /// <summary>
        /// Expects pin as 16 hex characters (8 bytes). Its first hex digit is replaced with '0',
        /// and the block is XORed byte by byte with the 12 account characters left-padded with '0'
        /// to 16. Example: pin "241234FFFFFFFFFF" is first turned into "041234FFFFFFFFFF".
        /// </summary>
        public byte[] xorPIN(string pin)
        {
            string strPin = "0" + pin.Substring(1);
            string encNumUEC = numUEC.Substring(numUEC.Length - 13, 12);
            encNumUEC = encNumUEC.PadLeft(16, '0');

            byte[] pinByte = CommonFunctions.HexStringToByteArray(strPin);
            byte[] uecByte = CommonFunctions.HexStringToByteArray(encNumUEC);
            for (int i = 0; i < 8; i++)
            {
                pinByte[i] = (byte)(pinByte[i] ^ uecByte[i]);
            }
            return pinByte;

        }
    }
}
