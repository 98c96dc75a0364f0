/*
 * Wraps a card-service client for citizen records. Callers build it with a dictionary of
 * credentials and a base URL, then call the public methods with a dictionary of person and
 * passport fields, and get results back as dictionaries keyed by CR_Const names. Each public
 * method runs a private worker inside a try; if the failure message reports an expired access
 * token, it forces re-authentication through InitServerInfo(true) and runs the worker once more.
 * Each worker validates its fields with GetDataInput, calls InitServerInfo to create or refresh
 * the shared ServerInfo connection and token, sends one request object through getInfoResponse,
 * and prefixes any error with the passport series and number. SetStatus combines
 * GetCurrentHolderInfo, AddUpdateCurrentHolderInfo and UpdateCurrentCardInfo to move a holder from
 * one status to another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCardLib;

namespace ObleTor
{
    public class CitizenRequest
    {
        #region Private_members

        /// <summary>
        /// Connection state shared by every call: the request client, the credentials object, the
        /// last token response and the moment the token was last obtained. The first three are
        /// reset together when InitServerInfo fails.
        /// </summary>
        private class ServerInfo
        {
            public SCardRequest req;
            public SCardOauthV2 auth;
            public SCardOauthV2Response authresp;
            /// <summary>
            /// Reset when the client is created and after each token request; InitServerInfo
            /// measures token age from it.
            /// </summary>
            public DateTime startAuthDT = DateTime.Now;
        }
        /// <summary>
        /// Stays null until the first InitServerInfo call, so the constructor does no network work.
        /// </summary>
        private ServerInfo serverInfo;

        private String userLogin = "";
        private String userPass = "";
        private String clientId = "";
        private String secretId = "";

        private String baseURL = "";
        /// <summary>
        /// Request timeout passed to SCardRequest.setTimeOut; 0 leaves the client's own default in
        /// place.
        /// </summary>
        private int timeOut = 0;
        /// <summary>
        /// Token age limit in minutes. InitServerInfo re-authenticates once this much time has
        /// passed, even if the server reported a longer lifetime.
        /// </summary>
        private int tokenTimeOut = 45;
        #endregion
        #region Public_members

        /// <summary>
        /// Dictionary keys shared by callers and this class. The first group names inputs for the
        /// constructor and the request methods; the OUTPUT group names keys of the returned
        /// dictionaries and the extra fields used by updates.
        /// </summary>
        public class CR_Const
        {
            public const String BASEURL = "BASEURL";
            public const String PORT = "PORT";
            public const String TIMEOUT = "TIMEOUT";

            public const String LASTNAME = "LASTNAME";
            public const String FIRSTNAME = "FIRSTNAME";
            public const String MIDDLENAME = "MIDDLENAME";
            public const String BIRTHDATE = "BIRTHDATE";
            public const String SEX = "SEX";
            public const String PASSPORTSERIES = "PASSPORTSERIES";
            public const String PASSPORTNUMBER = "PASSPORTNUMBER";
            public const String PASSPORTDATE = "PASSPORTDATE";
            public const String CLIENTID = "CLIENTID";
            public const String SECRETID = "SECRETID";
            public const String USERLOGIN = "USERLOGIN";
            public const String USERPASS = "USERPASS";
            public const String TOKENTIMEOUT = "TOKENTIMEOUT";
            //--OUTPUT
            public const String SNILS = "SNILS";
            public const String OMS = "OMS";
            public const String CLID = "CLID";
            public const String CODEL = "CODEL";
            public const String VALIDPASSPORT = "VALIDPASSPORT";
            public const String ACCOUNTNUMBER = "ACCOUNTNUMBER";
            public const String STATUS = "STATUS";
            public const String BANKBIK = "BANKBIK";
            public const String BANKNAME = "BANKNAME";
            public const String MIFAREUID = "MIFAREUID";
        }

        /// <summary>
        /// Returns null before the first successful InitServerInfo, and again after a failed
        /// InitServerInfo clears the client.
        /// </summary>
        public SCardRequest getScardRequest()
        {
            if (serverInfo != null)
                return serverInfo.req;
            return null;
        }

        public SCardOauthV2Response getSCardOauthV2Response()
        {
            if (serverInfo != null)
                return serverInfo.authresp;
            return null;
        }

        /// <summary>
        /// Reads the five required settings and throws an error naming the first one that is
        /// missing; a non-string value under any of these keys fails at the (String) cast.
        /// </summary>
        public CitizenRequest(Dictionary<String,Object> inputInfo)
        {
            if (inputInfo == null || inputInfo.Count <= 0)
                throw new Exception("Не заданы входные данные");

            userLogin = (String)GetDataInput(CR_Const.USERLOGIN, inputInfo, true);
            userPass = (String)GetDataInput(CR_Const.USERPASS, inputInfo, true);
            clientId = (String)GetDataInput(CR_Const.CLIENTID, inputInfo, true);
            secretId = (String)GetDataInput(CR_Const.SECRETID, inputInfo, true);
            baseURL = (String)GetDataInput(CR_Const.BASEURL, inputInfo, true);
            // The timeouts are optional text. When the text is not a number, int.TryParse writes 0
            // into timeOut, so a bad TIMEOUT behaves like no TIMEOUT.
            string av = (String)GetDataInput(CR_Const.TIMEOUT, inputInfo, false);
            if(av != null)
                int.TryParse(av, out timeOut);
            av = (String)GetDataInput(CR_Const.TOKENTIMEOUT, inputInfo, false);
            if (av != null)
                int.TryParse(av, out tokenTimeOut);
            // The connection is built lazily by InitServerInfo on the first request.
            serverInfo = null;
        }
        /// <summary>
        /// Being private, this keeps outside code from creating an instance without the settings
        /// dictionary.
        /// </summary>
        private CitizenRequest() { }

        /// <summary>
        /// Treats a missing key, a null value, or a string that is empty after trimming as absent.
        /// A required absent value throws an error naming the key; an optional one yields null.
        /// Non-string values such as DateTime or SCARD_STATUS are returned as stored, so the
        /// caller's cast throws if the type differs; for example, a BIRTHDATE stored as text fails
        /// at the (DateTime) cast.
        /// </summary>
        private Object GetDataInput(String name, Dictionary<String, Object> inputInfo, bool req = true)
        {
            if (!inputInfo.ContainsKey(name) || (inputInfo[name] == null) || (inputInfo[name] is String && ((String)inputInfo[name]).Trim().Length <= 0))
            {
                if (req)
                    throw new Exception("Не задан параметр : " + name);
                else
                    return null;
            }
            return inputInfo[name];
        }


        /// <summary>
        /// Builds the shared connection on first use and decides whether a fresh token is needed;
        /// bReload forces one.
        /// </summary>
        public void InitServerInfo(bool bReload = false)
        {
            try
            {
                if (serverInfo == null)
                    serverInfo = new ServerInfo();

                // The client is created once, and checkBaseUrl runs before any token request, so a
                // bad base URL fails here. startAuthDT is set so that the age checks below start
                // from creation.
                if (serverInfo.req == null)
                {
                    serverInfo.req = new SCardRequest(baseURL);
                    if (timeOut != 0)
                        serverInfo.req.setTimeOut(timeOut);
                    serverInfo.req.checkBaseUrl();
                    serverInfo.startAuthDT = DateTime.Now;
                }

                // Re-authenticates when there is no credentials object yet, when tokenTimeOut
                // minutes have passed, when forced, or when the server gave ExpiresIn and fewer
                // than 10 seconds of it remain. Example: with ExpiresIn 3600 and the default 45
                // minutes, the minute check fires at 2700 seconds, well before the ExpiresIn check
                // would fire at 3590 seconds.
                if (serverInfo.auth == null || ((DateTime.Now - serverInfo.startAuthDT).TotalMinutes >= tokenTimeOut || bReload ||
                    (serverInfo.authresp != null && serverInfo.authresp.ExpiresIn > 0 && (DateTime.Now - serverInfo.startAuthDT).TotalSeconds >= (serverInfo.authresp.ExpiresIn - 10))))
                {
                    // The old token response is dropped first, so a failed request below leaves no
                    // stale token. The credentials object is reused across refreshes; only the
                    // response and the timestamp change.
                    serverInfo.authresp = null;
                    if(serverInfo.auth == null)
                        serverInfo.auth = new SCardOauthV2(clientId, secretId, userLogin, userPass);
                    serverInfo.authresp = (SCardOauthV2Response)serverInfo.req.getInfoResponse(serverInfo.auth);
                    serverInfo.startAuthDT = DateTime.Now;
                }

            }
            catch(Exception e)
            {
                // Clears all three so the next call rebuilds the client and signs in from scratch.
                // The new exception carries the original message, so the expired-token text is
                // still visible to isMessAuth.
                serverInfo.req = null;
                serverInfo.auth = null;
                serverInfo.authresp = null;
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Case-insensitive substring search, so it still matches after the workers prefix the
        /// message with their name and the passport numbers.
        /// </summary>
        private bool isMessAuth(String message)
        {
            return message.IndexOf("The access token provided has expired", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Получить информацию о гражданине
        /// </summary>
        public Dictionary<String, Object> GetCitizenInfo(Dictionary<String, Object> inputInfo, bool bFullInfo = true)
        {
            try
            {
                return _getCitizenInfo(inputInfo, bFullInfo);
            }
            catch (Exception e)
            {
                // Only one retry is made: an exception from the second attempt leaves this catch
                // unhandled and reaches the caller. Other failures are rethrown with the same
                // message.
                if (isMessAuth(e.Message))
                {
                    InitServerInfo(true);
                    return _getCitizenInfo(inputInfo, bFullInfo);
                }
                else
                    throw new Exception(e.Message);
            }
        }


        /// <summary>
        /// Looks up SNILS, OMS, CLID, CODEL and VALIDPASSPORT for one person. With bFullInfo, all
        /// five must come back successful or an error lists what was received; without it, missing
        /// values are returned as empty strings.
        /// </summary>
        private Dictionary<String,Object> _getCitizenInfo(Dictionary<String,Object> inputInfo, bool bFullInfo)
        {
            string passportSeries = "", passportNumber = "";
            try
            {
                if (inputInfo == null || inputInfo.Count <= 0)
                    throw new Exception("Не заданы входные данные");
                String lastname = (String)GetDataInput(CR_Const.LASTNAME, inputInfo, true);
                String firstname = (String)GetDataInput(CR_Const.FIRSTNAME, inputInfo, true);
                String middlename = (String)GetDataInput(CR_Const.MIDDLENAME, inputInfo, false);
                // BIRTHDATE and PASSPORTDATE must be DateTime values, not text. MIDDLENAME and SEX
                // may be absent and are then passed on as null.
                DateTime birthdate = (DateTime)GetDataInput(CR_Const.BIRTHDATE, inputInfo, true);
                String sex = (String)GetDataInput(CR_Const.SEX, inputInfo, false);
                passportSeries = (String)GetDataInput(CR_Const.PASSPORTSERIES, inputInfo, true);
                passportNumber = (String)GetDataInput(CR_Const.PASSPORTNUMBER, inputInfo, true);
                DateTime passportDate = (DateTime)GetDataInput(CR_Const.PASSPORTDATE, inputInfo, true);
                String snils = "", oms = "", clid = "", codel = "", validpassport = ""; 
                // Runs after validation, so bad input fails before any network call.
                InitServerInfo();
                SCardCitizenInfo citInfo = new SCardCitizenInfo(lastname, firstname, middlename, birthdate, sex,
                    passportSeries, passportNumber, passportDate);
                SCardCitizenInfoResponse citResult = null;
                try
                {
                    citResult = (SCardCitizenInfoResponse)serverInfo.req.getInfoResponse(citInfo);
                }
                catch (SCardException scex)
                {
                    // Server errors with a parsed body are rethrown with their type and message.
                    // The one exception is partial mode, where a collector_service_error is turned
                    // into a response through createFromErrorResponse so that whatever fields it
                    // carries can still be read. Errors without a body keep their code.
                    if (scex.infoerror != null)
                    {
                        if (bFullInfo)
                            throw new SCardException(scex.infoerror.Error.Type, scex.infoerror.Error.Message);
                        else if (scex.infoerror.Error.Type != "collector_service_error")
                            throw new SCardException(scex.infoerror.Error.Type, scex.infoerror.Error.Message);
                        else
                            citResult = SCardCitizenInfoResponse.createFromErrorResponse(scex.infoerror);
                    }
                    else
                        throw new SCardException(scex.code, scex.Message);
                }

                // A field is taken only when its own status is "success"; any other status, or an
                // absent field, leaves the empty string.
                if (citResult.Snils != null && citResult.Snils.Status == "success")
                    snils = citResult.Snils.Value;
                if (citResult.OmsPolicy != null && citResult.OmsPolicy.Status == "success")
                    oms = citResult.OmsPolicy.Value;
                if (citResult.ClientId != null && citResult.ClientId.Status == "success")
                    clid = citResult.ClientId.Value;
                if (citResult.EnjoyPrivileges != null && citResult.EnjoyPrivileges.Status == "success")
                    codel = citResult.EnjoyPrivileges.Value;
                if (citResult.ValidPassport != null && citResult.ValidPassport.Status == "success")
                    validpassport = citResult.ValidPassport.Value;

                string mess = " SNILS:" + snils + " OMS:" + oms + " CLID:" + clid + " CODEL:" + codel + " VALIDPASSPORT:" + validpassport;
                // Example: if only OMS is missing, full mode throws with "OMS:" followed by
                // nothing in the message, while partial mode returns the dictionary with OMS set
                // to "".
                if (snils.Length <= 0 || oms.Length <= 0 || clid.Length <= 0 || codel.Length <= 0 || validpassport.Length <= 0)
                {
                    if(bFullInfo)
                        throw new Exception("Не получен один из параметров СНИЛС: " + mess);
                }
                // The result always holds all five keys.
                Dictionary<String, Object> ret = new Dictionary<string, object>();
                ret[CR_Const.SNILS] = snils;
                ret[CR_Const.OMS] = oms;
                ret[CR_Const.CLID] = clid;
                ret[CR_Const.CODEL] = codel;
                ret[CR_Const.VALIDPASSPORT] = validpassport;
                return ret;
            }
            catch(Exception ex)
            {
                // passportSeries and passportNumber are declared outside the try. The prefix
                // therefore shows them when the failure comes after they were read, and shows them
                // empty otherwise.
                throw new Exception("_getCitizenInfo : (PS:" + passportSeries + " PN:" + passportNumber + ") " + ex.Message);
            }
        }

        /// <summary>
        /// Установить статус СК
        /// </summary>
        public void SetStatus(Dictionary<String, Object> inputInfo, bool bFullAction = false)
        {

            try
            {
                _setStatus(inputInfo, bFullAction);
            }
            catch (Exception e)
            {
                if (isMessAuth(e.Message))
                {
                    InitServerInfo(true);
                    _setStatus(inputInfo, bFullAction);
                }
                else
                    throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Установить статус СК
        /// </summary>
        private void _setStatus(Dictionary<String, Object> inputInfo, bool bFullAction)
        {
            // Moves the holder from the status the server reports to the requested STATUS,
            // choosing which calls to make from the pair of states.
            string passportSeries = "", passportNumber = "";
            String snils = "";
            Dictionary<String, Object> newInderInfo = null;
            try
            {
                try
                {
                    if (!bFullAction)
                        bFullAction = true;
                    // STATUS must be stored as an SCARD_STATUS value; text fails at the cast.
                    SCARD_STATUS status = (SCARD_STATUS)GetDataInput(CR_Const.STATUS, inputInfo, true);
                    if (status != SCARD_STATUS.IN_PROGRESS && status != SCARD_STATUS.CREATED)
                    {
                        if (!bFullAction)
                            throw new Exception(String.Format("Устанавливаемый статус должен быть \"{0}\" или \"{1}\"",
                                SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.IN_PROGRESS),
                                SCardBaseInfoResponse.GetSCardStatusById(SCARD_STATUS.CREATED)));
                    }

                    passportSeries = (String)GetDataInput(CR_Const.PASSPORTSERIES, inputInfo, true);
                    passportNumber = (String)GetDataInput(CR_Const.PASSPORTNUMBER, inputInfo, true);
                    // NONE stands for no holder status, including a failed lookup.
                    SCARD_STATUS status_current = SCARD_STATUS.NONE;
                    try
                    {
                        // Any failure in the lookup is swallowed, leaving status_current as NONE
                        // and snils empty. The lookup result always contains STATUS, so the SNILS
                        // read decides the outcome: if the holder has no SNILS, that read throws
                        // after status_current is already set, so the known status is kept with an
                        // empty snils.
                        Dictionary<String, Object> currentHolderInfo = GetCurrentHolderInfo(inputInfo);
                        if (GetDataInput(CR_Const.STATUS, currentHolderInfo, false) != null)
                        {
                            status_current = (SCARD_STATUS)GetDataInput(CR_Const.STATUS, currentHolderInfo, true);
                            snils = (String)GetDataInput(CR_Const.SNILS, currentHolderInfo, true);
                        }
                        currentHolderInfo.Clear();
                        currentHolderInfo = null;
                    }
                    catch (Exception)
                    {
                    }

                    // When the requested status equals the current one, nothing is sent.
                    if (status_current == status)
                        return;
                    // Works on a copy so that the STATUS and SNILS written below never change the
                    // caller's dictionary; the finally block clears it.
                    newInderInfo = new Dictionary<string, object>();
                    for (int i = 0; i < inputInfo.Count; i++)
                        newInderInfo[inputInfo.ElementAt(i).Key] = inputInfo.ElementAt(i).Value;
                    // A new holder is first registered as IN_PROGRESS, and for CREATED the card is
                    // then updated, so NONE to CREATED makes two calls. NONE to any other status
                    // falls through to the error at the end, since no rule below starts from NONE.
                    if (status_current == SCARD_STATUS.NONE)
                    {
                        if (status == SCARD_STATUS.IN_PROGRESS || status == SCARD_STATUS.CREATED)
                        {
                            newInderInfo[CR_Const.STATUS] = SCARD_STATUS.IN_PROGRESS;
                            AddUpdateCurrentHolderInfo(newInderInfo);
                            if (status == SCARD_STATUS.CREATED)
                            {
                                newInderInfo[CR_Const.STATUS] = status;
                                UpdateCurrentCardInfo(newInderInfo);
                            }
                            return;
                        }
                    }

                    // Uses the caller's dictionary unchanged, because it already carries CREATED.
                    if (status_current == SCARD_STATUS.IN_PROGRESS && status == SCARD_STATUS.CREATED)
                    {
                        UpdateCurrentCardInfo(inputInfo);
                        return;
                    }

                    // Allowed transitions: IN_PROGRESS to DENIED, DENIED to IN_PROGRESS, CREATED
                    // to DENIED or ISSUED, ACTIVE to BLOCKED, and BLOCKED to UNBLOCKED or
                    // IN_PROGRESS. Every other pair ends in the error below.
                    if (bFullAction)
                    {
                        if (status_current == SCARD_STATUS.IN_PROGRESS && status == SCARD_STATUS.DENIED ||
                            status_current == SCARD_STATUS.DENIED && status == SCARD_STATUS.IN_PROGRESS ||
                            status_current == SCARD_STATUS.CREATED && status == SCARD_STATUS.DENIED ||
                            status_current == SCARD_STATUS.CREATED && status == SCARD_STATUS.ISSUED ||
                            status_current == SCARD_STATUS.ACTIVE && status == SCARD_STATUS.BLOCKED ||
                            status_current == SCARD_STATUS.BLOCKED && status == SCARD_STATUS.UNBLOCKED ||
                            (status_current == SCARD_STATUS.BLOCKED && status == SCARD_STATUS.IN_PROGRESS))
                        {
                            // A return to IN_PROGRESS from BLOCKED or DENIED re-registers the
                            // holder through AddUpdateCurrentHolderInfo when the server knows a
                            // SNILS, filling it in if the caller gave none. Without a SNILS, it
                            // falls back to a card update.
                            if ((status_current == SCARD_STATUS.BLOCKED && status == SCARD_STATUS.IN_PROGRESS) ||
                                (status_current == SCARD_STATUS.DENIED && status == SCARD_STATUS.IN_PROGRESS))
                            {
                                if (snils.Length > 0)
                                {
                                    if (GetDataInput(CR_Const.SNILS, newInderInfo, false) == null)
                                        newInderInfo[CR_Const.SNILS] = snils;
                                    AddUpdateCurrentHolderInfo(newInderInfo);
                                    return;
                                }
                            }
                            UpdateCurrentCardInfo(inputInfo);
                            return;
                        }
                    }

                    // The status names in the message come from GetSCardStatusById.
                    throw new Exception(String.Format("Нельзя обновить статус с \"{0}\" на \"{1}\"", SCardBaseInfoResponse.GetSCardStatusById(status_current), SCardBaseInfoResponse.GetSCardStatusById(status)));
                }
                catch (Exception ex)
                {
                    throw new Exception("_setStatus : (PS:" + passportSeries + " PN:" + passportNumber + ") " + ex.Message);
                }
            }
            finally
            {
                if (newInderInfo != null)
                {
                    newInderInfo.Clear();
                    newInderInfo = null;
                }
            }
        }

        public Dictionary<String,Object> GetCurrentHolderInfo(Dictionary<String,Object> inputInfo)
        {
            try
            {
                return _getCurrentHolderInfo(inputInfo);
            }
            catch(Exception e)
            {
                // Makes the same single retry on an expired token as GetCitizenInfo.
                if (isMessAuth(e.Message))
                {
                    InitServerInfo(true);
                    return _getCurrentHolderInfo(inputInfo);
                }
                else
                    throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns SNILS, ACCOUNTNUMBER, STATUS, BANKBIK and BANKNAME from the holder lookup.
        /// Absent string fields become "" and an absent status becomes NONE, so all five keys are
        /// always present and STATUS is an SCARD_STATUS, not text.
        /// </summary>
        private Dictionary<String, Object> _getCurrentHolderInfo(Dictionary<String, Object> inputInfo)
        {
            string passportSeries = "", passportNumber = "";
            try
            {
                if (inputInfo == null || inputInfo.Count <= 0)
                    throw new Exception("Не заданы входные данные");
                String lastname = (String)GetDataInput(CR_Const.LASTNAME, inputInfo, true);
                String firstname = (String)GetDataInput(CR_Const.FIRSTNAME, inputInfo, true);
                String middlename = (String)GetDataInput(CR_Const.MIDDLENAME, inputInfo, false);
                DateTime birthdate = (DateTime)GetDataInput(CR_Const.BIRTHDATE, inputInfo, true);
                String sex = (String)GetDataInput(CR_Const.SEX, inputInfo, false);
                passportSeries = (String)GetDataInput(CR_Const.PASSPORTSERIES, inputInfo, true);
                passportNumber = (String)GetDataInput(CR_Const.PASSPORTNUMBER, inputInfo, true);
                DateTime passportDate = (DateTime)GetDataInput(CR_Const.PASSPORTDATE, inputInfo, true);
                String snils = "", account_number = "", bik = "", bank_name = "";
                SCARD_STATUS status = SCARD_STATUS.NONE;
                InitServerInfo();
                SCardHoldersInfo citInfo = new SCardHoldersInfo(lastname, firstname, middlename, birthdate, sex, passportSeries, passportNumber, passportDate);
                SCardHoldersInfoResponse citResult = (SCardHoldersInfoResponse)serverInfo.req.getInfoResponse(citInfo);

                if (citResult.Snils != null)
                    snils = citResult.Snils;
                if (citResult.AccountNumber != null)
                    account_number = citResult.AccountNumber;
                // GetSCardStatusByString maps the server's status text to the enum.
                if (citResult.Status != null)
                    status = SCardBaseInfoResponse.GetSCardStatusByString(citResult.Status);
                if (citResult.BankBik != null)
                    bik = citResult.BankBik;
                if (citResult.BankName != null)
                    bank_name = citResult.BankName;

                Dictionary<String, Object> ret = new Dictionary<string, object>();
                ret[CR_Const.SNILS] = snils;
                ret[CR_Const.ACCOUNTNUMBER] = account_number;
                ret[CR_Const.STATUS] = status;
                ret[CR_Const.BANKBIK] = bik;
                ret[CR_Const.BANKNAME] = bank_name;

                return ret;
            }
            catch (Exception ex)
            {
                throw new Exception("_getCurrentHolderInfo : (PS:" + passportSeries + " PN:" + passportNumber + ") " + ex.Message);
            }
        }


        public void UpdateCurrentCardInfo(Dictionary<String, Object> inputInfo)
        {
            try
            {
                _updateCurrentCardInfo(inputInfo);
            }
            catch (Exception e)
            {
                if (isMessAuth(e.Message))
                {
                    InitServerInfo(true);
                    _updateCurrentCardInfo(inputInfo);
                }
                else
                    throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Sends the person's identity, STATUS, and the optional SNILS, ACCOUNTNUMBER and MIFAREUID
        /// as a card update. The response is not read, so success only means that getInfoResponse
        /// did not throw.
        /// </summary>
        private void _updateCurrentCardInfo(Dictionary<String, Object> inputInfo)
        {
            string passportSeries = "", passportNumber = "";
            try
            {
                if (inputInfo == null || inputInfo.Count <= 0)
                    throw new Exception("Не заданы входные данные");
                String lastname = (String)GetDataInput(CR_Const.LASTNAME, inputInfo, true);
                String firstname = (String)GetDataInput(CR_Const.FIRSTNAME, inputInfo, true);
                String middlename = (String)GetDataInput(CR_Const.MIDDLENAME, inputInfo, false);
                DateTime birthdate = (DateTime)GetDataInput(CR_Const.BIRTHDATE, inputInfo, true);
                String sex = (String)GetDataInput(CR_Const.SEX, inputInfo, false);
                passportSeries = (String)GetDataInput(CR_Const.PASSPORTSERIES, inputInfo, true);
                passportNumber = (String)GetDataInput(CR_Const.PASSPORTNUMBER, inputInfo, true);
                DateTime passportDate = (DateTime)GetDataInput(CR_Const.PASSPORTDATE, inputInfo, true);
                String snils = (String)GetDataInput(CR_Const.SNILS, inputInfo, false);
                String account_number = (String)GetDataInput(CR_Const.ACCOUNTNUMBER, inputInfo, false);
                // STATUS is required here and must be an SCARD_STATUS, which is why _setStatus
                // writes enum values into its copy.
                SCARD_STATUS status = (SCARD_STATUS)GetDataInput(CR_Const.STATUS, inputInfo, true);
                String mifare_uid = (String)GetDataInput(CR_Const.MIFAREUID, inputInfo, false);  
                InitServerInfo();
                SCardUpdateCardInfo citInfo = new SCardUpdateCardInfo(lastname, firstname, middlename, birthdate, sex, passportSeries, passportNumber, passportDate, snils, account_number, status, mifare_uid);
                serverInfo.req.getInfoResponse(citInfo);
            }
            catch (Exception ex)
            {
                throw new Exception("_updateCurrentCardInfo : (PS:" + passportSeries + " PN:" + passportNumber + ") " + ex.Message);
            }
        }


        public void AddUpdateCurrentHolderInfo(Dictionary<String, Object> inputInfo)
        {
            try
            {
                _addUpdateCurrentHolderInfo(inputInfo);
            }
            catch (Exception e)
            {
                if (isMessAuth(e.Message))
                {
                    InitServerInfo(true);
                    _addUpdateCurrentHolderInfo(inputInfo);
                }
                else
                    throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Takes the same inputs as _updateCurrentCardInfo but sends them as an add-or-update of
        /// the holder record through SCardAddUpdateHoldersInfo. Again, only an exception reports
        /// failure.
        /// </summary>
        private void _addUpdateCurrentHolderInfo(Dictionary<String, Object> inputInfo)
        {
            string passportSeries = "", passportNumber = "";
            try
            {
                if (inputInfo == null || inputInfo.Count <= 0)
                    throw new Exception("Не заданы входные данные");
                String lastname = (String)GetDataInput(CR_Const.LASTNAME, inputInfo, true);
                String firstname = (String)GetDataInput(CR_Const.FIRSTNAME, inputInfo, true);
                String middlename = (String)GetDataInput(CR_Const.MIDDLENAME, inputInfo, false);
                DateTime birthdate = (DateTime)GetDataInput(CR_Const.BIRTHDATE, inputInfo, true);
                String sex = (String)GetDataInput(CR_Const.SEX, inputInfo, false);
                passportSeries = (String)GetDataInput(CR_Const.PASSPORTSERIES, inputInfo, true);
                passportNumber = (String)GetDataInput(CR_Const.PASSPORTNUMBER, inputInfo, true);
                DateTime passportDate = (DateTime)GetDataInput(CR_Const.PASSPORTDATE, inputInfo, true);
                String snils = (String)GetDataInput(CR_Const.SNILS, inputInfo, false);
                String account_number = (String)GetDataInput(CR_Const.ACCOUNTNUMBER, inputInfo, false);
                SCARD_STATUS status = (SCARD_STATUS)GetDataInput(CR_Const.STATUS, inputInfo, true);
                String mifare_uid = (String)GetDataInput(CR_Const.MIFAREUID, inputInfo, false);
                InitServerInfo();
                SCardAddUpdateHoldersInfo citInfo = new SCardAddUpdateHoldersInfo(lastname, firstname, middlename, birthdate, sex, 
                    passportSeries, passportNumber, passportDate, snils, account_number, status, mifare_uid);
                serverInfo.req.getInfoResponse(citInfo);
            }
            catch (Exception ex)
            {
                throw new Exception("_addUpdateCurrentHolderInfo : (PS:" + passportSeries + " PN:" + passportNumber + ") " + ex.Message);
            }
        }

        #endregion
    }
}
