/*
 * Holds one TCP connection and exchanges string requests and replies over it. SetData records the
 * endpoint, Connect opens the socket only when needed and discards the server's first bytes, and
 * SendAndReceive connects first, writes the request and reads back the reply. Subclasses can
 * override the two Prepare methods to change how strings are turned into bytes and how replies are
 * returned.
 */
using System;
using ServiceInterfaces;
using System.Net.Sockets;

namespace NetTcp
{
  public class NetTcpClient
  {
    #region Fields

    private const string TITLE = "5678";
    private TcpClient client = null;
    private NetworkStream stream = null;
    private int port;
    private string server = "";

    #endregion
    #region Methods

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

    public void SetData(string server, int port)
    {
      // Changing either value drops the open connection, so the next Connect uses the new
      // endpoint.
      if (this.server != server || this.port != port)
        Disconnect();

      this.server = server;
      this.port = port;
    }

    public void Connect()
    {
      if (client != null && client.Connected)
        return;

      Disconnect();
      client = new TcpClient();

      client.Connect(server, port);
      stream = client.GetStream();
      byte[] arr_rcv_buff = new byte[256];
      Int32 nrcv_len = 0;
      do
      {
        // Whatever the server sends on connect is read and thrown away; the first Read waits until
        // at least one byte arrives.
        nrcv_len = stream.Read(arr_rcv_buff, 0, arr_rcv_buff.Length);
      }
      while (stream.DataAvailable);      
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

    /// <summary>
    /// Метод клиента, отправляет строку алгоритму на сервере, получает ответ и возвращает его
    /// </summary>
    /// <param name="strdata"></param>
    /// <returns></returns>
    public string SendAndReceive(string strdata)
    {
      Connect();

      string res = "";

      byte[] arr_dataToSend = PrepareSendData(strdata);
      stream.Flush();
      stream.Write(arr_dataToSend, 0, arr_dataToSend.Length);

      int rcv_len = 0;
      byte[] arr_rcv_buff = new byte[256];
      do
      {
        // The reply is read in chunks of up to 256 bytes and ends once no more bytes are waiting.
        rcv_len = stream.Read(arr_rcv_buff, 0, arr_rcv_buff.Length);
        res = res + CommonFunctions.ByteArrayToString(arr_rcv_buff, 0, rcv_len); 
      }
      while (stream.DataAvailable);
      res = PrepareReceiveData(res);

      return res;
    }

    #endregion
  }
}
