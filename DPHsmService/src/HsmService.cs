using System;
using NetTcp;
using ServiceInterfaces;

namespace DPHsmService
{
    /// <summary>
    /// Client of the HSM "THALES" (ServerData ip and port) in its Thales-style command set: NC
    /// (diagnostics), JA (a random PIN under the LMK), BA (a given PIN under the LMK) and JG (a PIN
    /// from under the LMK to an ISO format 2 block under a PIN encryption key).
    /// </summary>
    public class HsmService
    {
        private NetTcpClient client = null;

        public void Connect(ServerData sd)
        {
            client = new NetTcpClient();
            client.SetData(sd.ip, sd.port);
            try
            {
                client.Connect();
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка соединения с HSM : " + ex.Message);
            }
        }

        private string Send(string request, string response)
        {
            if (client == null)
                throw new Exception("Нет соединения с HSM");
            string rsp = client.SendAndReceive(request).ToUpper();
            if (!rsp.StartsWith(response + "00"))
                throw new Exception("Ошибка HSM : " + (rsp.Length > 4 ? rsp.Substring(0, 4) : rsp));
            return rsp.Substring(4);
        }

        /// <summary>Проверка HSM.</summary>
        public void Test()
        {
            Send("NC", "ND");
        }

        /// <summary>A random 4-digit PIN for the 12-digit account, under the LMK.</summary>
        public string GenerateRandomPIN(string pan12)
        {
            return Send("JA" + pan12 + "04", "JB");
        }

        /// <summary>
        /// The given PIN (a clear ISO format 2 block) as an ISO format 2 block under pek002: first
        /// under the LMK (BA), then to under the key (JG). ai is the key's scheme prefix, if any.
        /// </summary>
        public string GenerateExistingPIN(string pan12, string ai, string pek002, string pinBlock)
        {
            string lmkPin = Send("BA" + pinBlock + pan12, "BB");
            return Send("JG" + ai + pek002 + "34" + pan12 + lmkPin, "JH");
        }

        public void Disconnect()
        {
            if (client != null)
                client.Disconnect();
            client = null;
        }
    }
}
