/*
 * Wraps a TcpClient for request-response exchanges. SetData records the host and port, Connect
 * opens the socket on demand and drains whatever the server sends first, and SendAndReceive writes
 * one request and collects the reply as a string. The socket and its stream are shared instance
 * state, and Disconnect closes and clears both together. Subclasses can reshape outgoing and
 * incoming text through the two virtual Prepare hooks.
 */
using System;
using System.Net.Sockets;
using ServiceInterfaces;

namespace NetTcp
{
    public class NetTcpClient
    {
        private const string TITLE = "5678";

        TcpClient client = null;
        NetworkStream stream = null;
        int port = 0;
        string server = "";

        public NetTcpClient()
        {
        }

        public void Disconnect()
        {
            if (stream != null)
            {
                stream.Close();
            }
            stream = null;

            if (client != null)
            {
                client.Close();
            }
            client = null;
        }

        /// <summary>
        /// Changing either the host or the port drops the current connection, so the next Connect
        /// uses the new endpoint; passing the same values keeps an open socket.
        /// </summary>
        public void SetData(string server, int port)
        {
            if (this.server != server || this.port != port)
            {
                Disconnect();
            }
            this.server = server;
            this.port = port;
        }


        /// <summary>
        /// Returns at once while the existing socket reports connected, so each SendAndReceive call
        /// reuses one connection.
        /// </summary>
        public void Connect()
        {
            if (client != null && client.Connected)
            {
                return;
            }

            // A dropped or failed connection is closed first, and a new socket connects.
            Disconnect();
            client = new TcpClient();
            client.Connect(server, port);

            stream = client.GetStream();

            // Discards whatever the server sends right after connecting, reading 256 bytes at a
            // time until nothing more is waiting, so it is not taken as the first reply; Read
            // blocks until data arrives, so Connect waits for the server to speak first.
            Byte[] data = new Byte[256];
            do
            {
                stream.Read(data, 0, data.Length);
            } while (stream.DataAvailable);
            stream.Flush();
        }

        protected virtual byte[] PrepareSendData(string strdata)
        {
            return CommonFunctions.StringToByteArray(strdata);
        }

        protected virtual string PrepareReceiveData(string str)
        {
            return str;
        }

        public string SendAndReceive(string strdata)
        {
            Connect();

            string resp = "";
            Byte[] data = PrepareSendData(strdata);

            stream.Flush();
            stream.Write(data, 0, data.Length);

            // Appends only the cnt bytes each read actually returned and stops once no more data
            // is waiting; the joined string then goes through PrepareReceiveData.
            int cnt = 0;
            data = new Byte[256];
            do
            {
                // Читаем сообщение
                cnt=stream.Read(data, 0, data.Length);

                // Convert byte array to string message. 						
                resp += CommonFunctions.ByteArrayToString(data, 0, cnt);
            } while (stream.DataAvailable);

            resp = PrepareReceiveData(resp);
            return resp;
        }

        /// <summary>
        /// Sends the bytes as given, skipping PrepareSendData; the reply still passes through
        /// PrepareReceiveData.
        /// </summary>
        public string SendAndReceive(Byte[] data)
        {
            Connect();

            string resp = "";

            stream.Flush();
            stream.Write(data, 0, data.Length);

            int cnt = 0;
            data = new Byte[256];
            do
            {
                // Читаем сообщение
                cnt = stream.Read(data, 0, data.Length);

                // Convert byte array to string message. 						
                resp += CommonFunctions.ByteArrayToString(data, 0, cnt);
            } while (stream.DataAvailable);

            resp = PrepareReceiveData(resp);
            return resp;
        }


    }

}
