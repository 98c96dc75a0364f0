using System.Collections.Generic;

namespace ServiceInterfaces
{
    /// <summary>
    /// Данные для передачи в поток
    /// Нужно передать только данные с сервера
    /// </summary>
    public class ServerData
    {
        public ServerData()
        {
        }

        public string name = "";
        public string ip = "";        
        public int port;
        /// <summary>
        /// Typed as object, so the consumer must cast it to the concrete server type.
        /// </summary>
        public object server;
        // Дополнительные данные для сервера. Будем передавать ключ-значение в виде конкатенированных пар
        public Dictionary<string, string> addData = new Dictionary<string, string>();


    }
}
