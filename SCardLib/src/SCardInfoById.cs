using System;
using System.Runtime.Serialization.Json;

namespace SCardLib {
    /// <summary>
    /// класс для работы  с методом api/v1/cards/{id};
    /// </summary>
    [Obsolete("use class SCardHoldersInfo")]
    public class SCardInfoById : ICardInfo
    {

        static String methodApi = "/api/v1/cards/{0}.json";

        /// <summary>
        /// id карточки (штрихкод на карточке)
        /// если карточка подключается 1-ый раз на идентификатор ставить 0.
        /// </summary>
        private String id;

        /// <param name="id">id карточки (штрихкод на карточке)</param>
        public SCardInfoById(String id)
        {
            this.id = id;
        }
    

        public String getInfo(){

            // The id goes into the path as is, so "123" gives "/api/v1/cards/123.json".
            String getPath = String.Format(methodApi, id);

            return getPath;
        }


        public String postInfo() {

            // A GET request carries no body, so the post data is empty.
            return "";
        }

        public String getMethod() {

            return "GET";
        }


        public DataContractJsonSerializer createJsonResponse() {

            // The JSON reply is read as SCardInfoResponse.
            return new DataContractJsonSerializer(typeof(SCardInfoResponse));
        }


    }
}
