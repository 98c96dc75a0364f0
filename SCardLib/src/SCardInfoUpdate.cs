/*
 * A request object that changes one card's status with PUT. getInfo puts the id into the endpoint
 * path, postInfo sends only the status text, and the reply is read as SCardBaseInfoResponse.
 */
using System;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    [Obsolete("use class SCardUpadateCardInfo")]
    public class SCardInfoUpdate : ICardInfo
    {
        private String id;
        private SCARD_STATUS status;
        private static String methodApi = "/api/v1/cards/{0}.json";


        public SCardInfoUpdate(String id, SCARD_STATUS status)
        {
            this.id = id;
            this.status = status;
        }

        /// <summary>
        /// The id replaces {0}, so an id of 42 gives /api/v1/cards/42.json.
        /// </summary>
        public String getInfo()
        {
            return String.Format(methodApi, id);
        }

        public String postInfo()
        {
            return String.Format("status={0}", SCardBaseInfoResponse.GetSCardStatusById(status));
        }

        public String getMethod()
        {
            return "PUT";
        }

        public DataContractJsonSerializer createJsonResponse()
        {
            return new DataContractJsonSerializer(typeof(SCardBaseInfoResponse));
        }
    }
}
