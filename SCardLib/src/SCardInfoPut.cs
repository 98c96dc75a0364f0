/*
 * A request object that creates a card record through the ICardInfo members. getInfo gives the
 * fixed endpoint path, getMethod gives POST, postInfo builds a form-encoded body from the
 * constructor values, and createJsonResponse supplies a serializer that reads the reply as
 * SCardBaseInfoResponse.
 */
using System;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    [Obsolete("use class SCardAddUpdateHoldersInfo")]
    public class SCardInfoPut : ICardInfo
    {
        private String id;
        private String snils;
        private String pan_code;
        private SCARD_STATUS status;
        private String bik;
        private DateTime created_date;
        private static String methodApi = "/api/v1/cards.json";

        public SCardInfoPut(String id, String snils, String pan_code, SCARD_STATUS status, String bik, DateTime created_date)
        {
            this.id = id;
            this.snils = snils;
            this.pan_code = pan_code;
            this.status = status;
            this.bik = bik;
            this.created_date = created_date;
        }

        public string getInfo()
        {
            return methodApi;
        }

        /// <summary>
        /// The status is sent as the text from GetSCardStatusById, and created_date is formatted as
        /// yyyy-MM-dd with no time part.
        /// </summary>
        public string postInfo()
        {
            return String.Format("id={0}&snils={1}&pan_code={2}&status={3}&bik={4}&created_date={5}",
                id,
                snils,
                pan_code,
                SCardBaseInfoResponse.GetSCardStatusById(status),
                bik,
                created_date.ToString("yyyy-MM-dd"));
        }

        public string getMethod()
        {
            return "POST";
        }

        public DataContractJsonSerializer createJsonResponse()
        {
            return new DataContractJsonSerializer(typeof(SCardBaseInfoResponse));
        }
    }
}
