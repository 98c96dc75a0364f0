using System;
using System.Collections.Generic;
using NetTcp;
using ServiceInterfaces;

namespace DPHsmService
{
    /// <summary>
    /// Client of the HSM "HS" in the VH.* command set of 006 and 020: VH.CONN, VH.GPBL (a random
    /// PIN block under the key), VH.CRPA (a given PIN's block under the key) and VH.PPCN (print
    /// the PIN mailer). addData holds PAN, PINLEN or PIN, PEK002 (the key under the LMK) and IDXLMK.
    /// </summary>
    public class HSService : IHSMInterface
    {
        private NetTcpClient client = null;
        private ServerData server = null;

        public void Init(ServerData sd)
        {
            server = sd;
        }

        public void Connect(ServerData sd)
        {
            Init(sd);
            client = new NetTcpClient();
            try
            {
                client.SetData(sd.ip, sd.port);
                client.Connect();
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка соединения с сервером : " + ex.Message);
            }
            string rsp = client.SendAndReceive("VH.CONN00F4IVK.............00000000FFFFFFFF").ToUpper();
            if (!rsp.StartsWith("VH.ACK"))
                throw new Exception("Ошибка соединения с сервером : " + rsp);
        }

        private string Send(string command, string request)
        {
            if (client == null)
                throw new Exception("Нет соединения с сервером");
            string rsp = client.SendAndReceive(command + request).ToUpper();
            if (!rsp.StartsWith(command))
                throw new Exception("Ошибка HSM : " + rsp);
            return rsp.Substring(command.Length).Replace("#", "");
        }

        private static string Header(Dictionary<string, string> addData)
        {
            return HSMFunctions.GetIdxLMK(addData).ToString("X2") + "23" + HSMFunctions.GetPek2(addData);
        }

        // Prints the PIN mailer of the PIN block and gives the block back.
        private string Print(Dictionary<string, string> addData, string pinBlock)
        {
            string pan = HSMFunctions.GetPan(addData);
            string account = pan.Substring(pan.Length - 13, 12).PadRight(16, 'F');
            Send("VH.PPCN", Header(addData) + "0003" + pinBlock + account + "#SP32#PIN#<0D0A>");
            return pinBlock;
        }

        /// <summary>Сгенерировать и напечатать PIN-конверт.</summary>
        public string GenerateRandomPIN(Dictionary<string, string> addData)
        {
            string block = Send("VH.GPBL", Header(addData) + HSMFunctions.GetPinLength(addData).ToString("X4") +
                                           HSMFunctions.GetPan(addData).PadRight(32, 'F')).Substring(0, 16);
            return Print(addData, block);
        }

        /// <summary>Напечатать PIN-конверт заданного PIN.</summary>
        public string GenerateExistingPIN(Dictionary<string, string> addData)
        {
            string clear = HSMFunctions.xorPIN(HSMFunctions.GetPin(addData), HSMFunctions.GetPan(addData));
            string block = Send("VH.CRPA", Header(addData) + "0008" + clear.PadRight(32, '0')).Substring(0, 16);
            return Print(addData, block);
        }

        public void Disconnect()
        {
            if (client != null)
                client.Disconnect();
            client = null;
        }
    }
}
