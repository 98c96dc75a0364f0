/*
 * Describes the password-grant token request: a POST to the token path whose form body carries the
 * client and user credentials, with the reply read as SCardOauthV2Response. After a 200,
 * SCardRequest stores that reply and attaches its access token to later requests, but never to
 * this one.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    public class SCardOauthV2 : ICardInfo
    {
        private static string methodApi = "/oauth/v2/token";
        private string clientId;
        private string clientSecret;
        private string userName;
        private string password;

        public SCardOauthV2(string clientId, string clientSecret, string userName, string password)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.userName = userName;
            this.password = password;
        }

        public string getInfo()
        {
            return methodApi;
        }
        /// <summary>
        /// All four values are escaped, so none may be null; grant_type is fixed to password.
        /// </summary>
        public string postInfo()
        {
            return string.Format("client_id={0}&client_secret={1}&username={2}&password={3}&grant_type=password",
                                        Uri.EscapeDataString(this.clientId),
                                        Uri.EscapeDataString(this.clientSecret),
                                        Uri.EscapeDataString(this.userName),
                                        Uri.EscapeDataString(this.password));
        }
        public string getMethod()
        {
            return "POST";
        }

        public DataContractJsonSerializer createJsonResponse()
        {
            return new DataContractJsonSerializer(typeof(SCardOauthV2Response));
        }
    }
}
