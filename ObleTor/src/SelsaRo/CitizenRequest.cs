/*
 * Looks up a citizen's SNILS, OMS policy, client id and privilege code from a remote service
 * through SCardLib, given name, birth date, sex and passport data in a string-keyed dictionary.
 * The constructor reads the credentials and base URL from one dictionary. GetCitizenInfo checks
 * the per-call fields, lazily builds the shared ServerInfo holding the request object and OAuth
 * state, and then calls GetRespData. When GetRespData returns null to signal an authentication
 * failure, the token is requested again and the lookup retried once. A second null becomes an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using SCardLib;

namespace SelsaRo
{
    public class CitizenRequest
    {
        private ServerInfo serverInfo;
        private string userLogin = "";
        private string userPass = "";
        private string clientId = "";
        private string secretId = "";
        private string baseURL = "";

        /// <summary>
        /// Keys the constructor and GetCitizenInfo read from their input dictionaries, plus the
        /// four keys of the dictionary GetCitizenInfo returns.
        /// </summary>
        public class CR_Const
        {
            public const string BASEURL = "BASEURL";
            public const string PORT = "PORT";
            public const string TIMEOUT = "TIMEOUT";

            public const string LASTNAME = "LASTNAME";
            public const string FIRSTNAME = "FIRSTNAME";
            public const string MIDDLENAME = "MIDDLENAME";
            public const string BIRTHDATE = "BIRTHDATE";
            public const string SEX = "SEX";
            public const string PASSPORTSERIES = "PASSPORTSERIES";
            public const string PASSPORTNUMBER = "PASSPORTNUMBER";
            public const string PASSPORTDATE = "PASSPORTDATE";
            public const string CLIENTID = "CLIENTID";
            public const string SECRETID = "SECRETID";
            public const string USERLOGIN = "USERLOGIN";
            public const string USERPASS = "USERPASS";
            public const string SNILS = "SNILS";
            public const string OMS = "OMS";
            public const string CLID = "CLID";
            public const string CODEL = "CODEL";

        }

        /// <summary>
        /// Kept per instance across calls: req and auth are created once, while authresp is
        /// replaced whenever the token is fetched again.
        /// </summary>
        private class ServerInfo
        {
            public SCardRequest req;
            public SCardOauthV2 auth;
            public SCardOauthV2Response authresp;
        }

        /// <summary>
        /// Throws unless all five keys are present and non-null, and unless each string value has
        /// non-whitespace content.
        /// </summary>
        public CitizenRequest(Dictionary<String, object> inputInfo)
        {
            if (inputInfo == null || inputInfo.Count <= 0)
            {
                throw new Exception("Не заданы входные данные");
            }
            userLogin = (string)GetDataInput(CR_Const.USERLOGIN, inputInfo);
            userPass = (string)GetDataInput(CR_Const.USERPASS, inputInfo);
            clientId = (string)GetDataInput(CR_Const.CLIENTID, inputInfo);
            secretId = (string)GetDataInput(CR_Const.SECRETID, inputInfo);
            baseURL = (string)GetDataInput(CR_Const.BASEURL, inputInfo);
            // Left null so the first GetCitizenInfo call creates the connection and fetches the
            // token.
            serverInfo = null;
        }
        private CitizenRequest()
        {
        }

        /// <summary>
        /// Returns the stored value or throws with the key name; a string of only spaces, such as "
        /// ", counts as missing, while a non-string value only has to be non-null.
        /// </summary>
        private static Object GetDataInput(string name, Dictionary<string, Object> inputInfo)
        {
            if (!inputInfo.ContainsKey(name) || inputInfo[name] == null
                || (inputInfo[name] is string && ((string)inputInfo[name]).Trim().Length <= 0))
            {
                throw new Exception("Не задан параметр : " + name);
            }
            return inputInfo[name];
        }

        public Dictionary<String, object> GetCitizenInfo(Dictionary<string, Object> inputInfo)
        {
            Dictionary<string, Object> getInfo = null;
            string ps = "";
            string pn = "";
            try
            {
                if (inputInfo == null || inputInfo.Count <= 0)
                {
                    throw new Exception("Не заданы входные данные");
                }

                // These calls only check that each field is present; GetRespData later casts
                // BIRTHDATE and PASSPORTDATE to DateTime and the other fields to string.
                GetDataInput(CR_Const.LASTNAME, inputInfo);
                GetDataInput(CR_Const.FIRSTNAME, inputInfo);
                GetDataInput(CR_Const.MIDDLENAME, inputInfo);
                GetDataInput(CR_Const.BIRTHDATE, inputInfo);
                GetDataInput(CR_Const.SEX, inputInfo);
                ps = (string)GetDataInput(CR_Const.PASSPORTSERIES, inputInfo);
                pn = (string)GetDataInput(CR_Const.PASSPORTNUMBER, inputInfo);
                GetDataInput(CR_Const.PASSPORTDATE, inputInfo);

                // Setup is lazy: checkBaseUrl runs only when req is created, and the first token
                // is fetched only when auth is created, so later calls reuse both.
                if (serverInfo == null)
                {
                    serverInfo = new ServerInfo();
                }

                if (serverInfo.req == null)
                {
                    serverInfo.req = new SCardRequest(baseURL);
                    serverInfo.req.checkBaseUrl();
                }
                if (serverInfo.auth == null)
                {
                    serverInfo.auth = new SCardOauthV2(clientId, secretId, userLogin, userPass);
                    serverInfo.authresp = (SCardOauthV2Response)serverInfo.req.getInfoResponse(serverInfo.auth);
                }

                getInfo = GetRespData(inputInfo);

                // Null means GetRespData saw an authentication error; the token is fetched again
                // with the same credentials and the lookup is retried exactly once.
                if (getInfo == null)
                {
                    serverInfo.authresp = (SCardOauthV2Response)serverInfo.req.getInfoResponse(serverInfo.auth);
                    getInfo = GetRespData(inputInfo);

                    if (getInfo == null)
                    {
                        throw new Exception("Not authentication");
                    }
                }
            }
            catch (Exception x)
            {
                // Every failure, including a validation failure, is rethrown as a plain Exception
                // carrying only the inner message, prefixed with the passport series and number;
                // these are empty if the failure happened before they were read.
                throw new Exception("GetCitizenInfo : (PS:" + ps + " PN:" + pn + ") " + x.Message);
            }
            return getInfo;
        }

        /// <summary>
        /// Sends the citizen data and returns the four fields. Returns null when the service error
        /// mentions authentication, and throws when a field is missing or does not start with a
        /// digit.
        /// </summary>
        private Dictionary<string, Object> GetRespData(Dictionary<string, Object> inputInfo)
        {
            Dictionary<string, Object> getInfo = new Dictionary<string, Object>();
            string snils = "";
            string oms = "";
            string cl_id = "";
            string codel = "";

            SCardCitizenInfo ci = new SCardCitizenInfo((string)inputInfo[CR_Const.LASTNAME],
                               (string)inputInfo[CR_Const.FIRSTNAME],
                               (string)inputInfo[CR_Const.MIDDLENAME],
                               (DateTime)inputInfo[CR_Const.BIRTHDATE],
                               (string)inputInfo[CR_Const.SEX],
                               (string)inputInfo[CR_Const.PASSPORTSERIES],
                               (string)inputInfo[CR_Const.PASSPORTNUMBER],
                               (DateTime)inputInfo[CR_Const.PASSPORTDATE]);

            SCardCitizenInfoResponse ciresp = null;

            try
            {
                ciresp = (SCardCitizenInfoResponse)serverInfo.req.getInfoResponse(ci);
                // A field is taken only when its own status is "success"; any other field stays an
                // empty string.
                if (ciresp.Snils != null && ciresp.Snils.Status == "success")
                    snils = ciresp.Snils.Value;
                if (ciresp.OmsPolicy != null && ciresp.OmsPolicy.Status == "success")
                    oms = ciresp.OmsPolicy.Value;
                if (ciresp.ClientId != null && ciresp.ClientId.Status == "success")
                    cl_id = ciresp.ClientId.Value;
                if (ciresp.EnjoyPrivileges != null && ciresp.EnjoyPrivileges.Status == "success")
                    codel = ciresp.EnjoyPrivileges.Value;
            }
            catch (SCardException x)
            {
                // A case-insensitive match on "authentication" is the signal GetCitizenInfo uses
                // to refresh the token.
                if (x.Message != null && x.Message.ToLower().IndexOf("authentication") >= 0)
                    return null;
                // An error response may still carry data; it is used only if SNILS succeeded, and
                // otherwise the service's error type and message are rethrown.
                if (x.infoerror != null)
                {
                    ciresp = SCardCitizenInfoResponse.createFromErrorResponse(x.infoerror);
                    if (ciresp.Snils == null || ciresp.Snils.Status != "success")
                        throw new SCardException(x.infoerror.Error.Type, x.infoerror.Error.Message);
                    snils = ciresp.Snils.Value;
                    if (ciresp.OmsPolicy != null && ciresp.OmsPolicy.Status == "success")
                        oms = ciresp.OmsPolicy.Value;
                    if (ciresp.ClientId != null && ciresp.ClientId.Status == "success")
                        cl_id = ciresp.ClientId.Value;
                    if (ciresp.EnjoyPrivileges != null && ciresp.EnjoyPrivileges.Status == "success")
                        codel = ciresp.EnjoyPrivileges.Value;
                }
                else
                {
                    throw new SCardException(x.code, x.Message);
                }
            }
            string resp = " SNILS:" + snils + " OMS:" + oms + " CLID:" + cl_id + " CODEL:" + codel;

            // All four values must be non-empty and start with a digit, so a valid SNILS with an
            // empty OMS still throws; the message includes all four values from resp.
            if (snils.Length <= 0 || !Char.IsDigit(snils[0])
               || oms.Length <= 0 || !Char.IsDigit(oms[0])
               || cl_id.Length <= 0 || !Char.IsDigit(cl_id[0])
               || codel.Length <= 0 || !Char.IsDigit(codel[0]))
            {
                throw new Exception("Не получен СНИЛС : " + resp);
            }
            // The result keys reuse CR_Const names, so callers read them back with CR_Const.SNILS
            // and the other three keys.
            getInfo[CR_Const.SNILS] = snils;
            getInfo[CR_Const.OMS] = oms;
            getInfo[CR_Const.CLID] = cl_id;
            getInfo[CR_Const.CODEL] = codel;

            return getInfo;
        }
    }
}
