/*
 * Sends the API requests described by ICardInfo objects to one base URL over HttpWebRequest, and
 * turns the JSON replies into SCardBaseInfoResponse objects or SCardException throws. The token
 * reply of an SCardOauthV2 request is kept in the instance. Its access token is then added to
 * every later GET query and every non-empty form body, so the token request must go through
 * getInfoResponse first. An optional StringBuilder collects a trace of requests and responses with
 * secrets masked. Every call sets the process-wide certificate callback and TLS 1.2 on
 * ServicePointManager.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace SCardLib
{
    public class SCardRequest
    {
        /// <summary>
        /// Joined to each ICardInfo path by plain concatenation, with no separator added.
        /// </summary>
        private string baseURL;
        /// <summary>
        /// Seconds; getUserAgen multiplies this by 1000 for HttpWebRequest.Timeout, so the default
        /// 30 gives 30000 ms.
        /// </summary>
        private int timeOut = 30;

        /// <summary>
        /// Last token reply received with HTTP 200. It is null until then, which keeps access_token
        /// off every request.
        /// </summary>
        private SCardOauthV2Response oauthV2;

        /// <summary>
        /// Optional trace sink; null turns all tracing off.
        /// </summary>
        private StringBuilder outTrace;
        public void setOutTrace(StringBuilder sb)
        {
            this.outTrace = sb;
        }
        public StringBuilder getOutTrace()
        {
            return outTrace;
        }

        public SCardRequest(string baseURL)
        {
            this.baseURL = baseURL;
        }
        public void setTimeOut(int sec)
        {
            this.timeOut = sec;
        }
        /// <summary>
        /// Never returns false. Any failure of the plain GET to the base URL, including an error
        /// status that GetResponse throws on, surfaces as an SCardException carrying only the
        /// message.
        /// </summary>
        public bool checkBaseUrl()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(this.baseURL);
                this.getUserAgen(req);
                ServicePointManager.ServerCertificateValidationCallback = delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    return errors == SslPolicyErrors.None;
                };
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                resp.Close();

                return true;
            }
            catch (WebException exc)
            {
                throw new SCardException(exc.Message);
            }
            catch (System.Exception e)
            {
                throw new SCardException(e.Message);
            }


        }
        /// <summary>
        /// Single-object path: returns the deserialized reply, or a bare response holding only the
        /// HTTP status when the body is empty.
        /// </summary>
        public SCardBaseInfoResponse getInfoResponse(ICardInfo info)
        {
            SCardBaseInfoResponse[] responses = null;
            return getInfo(info, false, out responses);
        }
        /// <summary>
        /// Array path: the info's serializer must yield an SCardBaseInfoResponse array, and this
        /// path never stores a token.
        /// </summary>
        public SCardBaseInfoResponse[] getInfoResponses(ICardInfo info)
        {
            SCardBaseInfoResponse[] responses = null;
            getInfo(info, true, out responses);
            return responses;
        }

        /// <summary>
        /// Besides the user agent this also applies the timeout; both checkBaseUrl and getInfo call
        /// it before sending.
        /// </summary>
        private void getUserAgen(HttpWebRequest req)
        {   
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:43.0) Gecko/20100101 Firefox/43.0";
            req.Timeout = this.timeOut * 1000;
        }

        /// <summary>
        /// Replaces the values of token, secret and password parameters in form or query text with
        /// ***, then does the same for access_token and refresh_token JSON members. Example:
        /// client_id=a&amp;password=p1 becomes client_id=a&amp;password=***, and "access_token" :
        /// "abc" becomes "access_token":"***".
        /// </summary>
        private static string maskSecrets(string text)
        {
            if (text == null)
            {
                return text;
            }
            text = Regex.Replace(text, "(access_token|refresh_token|client_secret|password)=[^&\\s]*", "$1=***");
            return Regex.Replace(text, "\"(access_token|refresh_token)\"\\s*:\\s*\"[^\"]*\"", "\"$1\":\"***\"");
        }

        /// <summary>
        /// more selects the array path, which fills outInfo and returns null; the single path
        /// returns the response and leaves outInfo null.
        /// </summary>
        private SCardBaseInfoResponse getInfo(ICardInfo info, bool more, out SCardBaseInfoResponse[] outInfo)
        {
            string s = info.getInfo();

            // Only GET carries the token in the URL, and the separator depends on whether the path
            // already has a query. Example: /api/v1/get_citizen_info.json?lastname=X gets
            // &access_token=T, while a bare path gets ?access_token=T. GET requests are traced
            // only in this branch.
            if (info.getMethod() == "GET" && oauthV2 != null)
            {
                if (oauthV2.AccessToken != null)
                {
                    if (s.IndexOf("?") >= 0)
                    {
                        s += "&";
                    }
                    else
                    {
                        s += "?";
                    }
                    s += "access_token=" + oauthV2.AccessToken;

                    if (this.outTrace != null)
                    {
                        this.outTrace.AppendLine("Request " + info.getMethod() + ":");
                        this.outTrace.AppendLine(baseURL + maskSecrets(Uri.UnescapeDataString(s)));
                    }
                }
            }
                // Declared before the try so the finally can abort it; because creation sits
                // outside the try, a bad URL escapes without being wrapped in SCardException.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(this.baseURL + s);


            try
            {

                outInfo = null;
                this.getUserAgen(req);

                req.Method = info.getMethod();

                // These ServicePointManager settings are static and affect every request in the
                // process, not just this one.
                ServicePointManager.ServerCertificateValidationCallback = delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    return errors == SslPolicyErrors.None;
                };
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string sPost = info.postInfo();
                // A body is written only when postInfo is non-empty, so GET types, whose postInfo
                // is empty, send none.
                if (sPost.Length > 0)
                {
                    req.ContentType = "application/x-www-form-urlencoded";

                    req.Accept = "*/*";

                    req.Headers.Add("Accept-Language", "ru-RU,ru;q=0.8,en-US;q=0.5,en;q=0.3");

                    req.ProtocolVersion = HttpVersion.Version11;

                    if (oauthV2 != null && oauthV2.AccessToken != null)
                    {
                        // The token request itself is recognized by its type name and gets no
                        // access_token; every other body request has it appended.
                        if (!info.GetType().FullName.Equals(typeof(SCardOauthV2).FullName))
                        {
                            if (sPost.Length > 0)
                            {
                                sPost += "&";
                            }
                            sPost += "access_token=" + oauthV2.AccessToken;
                        }
                    }
                    if (this.outTrace != null)
                    {
                        this.outTrace.AppendLine("Request " + info.getMethod() + ":");
                        this.outTrace.AppendLine(baseURL);
                        this.outTrace.AppendLine(maskSecrets(Uri.UnescapeDataString(sPost)));
                    }

                    // The body is encoded in code page 1251, and ContentLength is the resulting
                    // byte count.
                    byte[] postBytes = Encoding.GetEncoding(1251).GetBytes(sPost);
                    req.ContentLength = postBytes.Length;
                    using (Stream requestStream = req.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Flush();
                        requestStream.Close();
                    }
                }
                if (this.outTrace != null)
                {
                    this.outTrace.AppendLine("");
                    this.outTrace.AppendLine("Response:");
                }
                using (HttpWebResponse httpResp = ((HttpWebResponse)req.GetResponse()))
                {
                    StreamReader streamReader = new StreamReader(httpResp.GetResponseStream());
                    string responseString = streamReader.ReadToEnd();
                    int statusCode = (int)httpResp.StatusCode;
                    string statusDesc = httpResp.StatusDescription;
                    streamReader.Close();
                    httpResp.Close();

                    if (this.outTrace != null)
                    {

                        this.outTrace.AppendLine(statusCode + ": " + statusDesc);
                        this.outTrace.AppendLine(maskSecrets(Regex.Unescape(responseString)));
                    }

                    DataContractJsonSerializer outerJson = info.createJsonResponse();
                    if (!more)
                    {

                        if (responseString.Length < 1)
                        {
                            SCardBaseInfoResponse response = new SCardBaseInfoResponse();
                                response.Code = statusCode;
                                response.Message = statusDesc;
                            return response;
                        }
                        // Code and Message come from the HTTP status line and overwrite whatever
                        // the body set.
                        SCardBaseInfoResponse resp = (SCardBaseInfoResponse)outerJson.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(responseString)));
                            resp.Code = statusCode;
                            resp.Message = statusDesc;
                        // Only a 200 reply that deserialized as SCardOauthV2Response replaces the
                        // stored token.
                        if(statusCode == 200
                                && resp.GetType().FullName.Equals(typeof(SCardOauthV2Response).FullName)
                                ){
                            this.oauthV2 = (SCardOauthV2Response)resp;
                        }
                        return resp;
                    }
                    else
                    {
                        if (responseString.Length < 1)
                        {
                            outInfo = new SCardBaseInfoResponse[1];
                            outInfo[0] = new SCardBaseInfoResponse();
                            outInfo[0].Code = statusCode;
                            outInfo[0].Message = statusDesc;
                            return null;
                        }

                        SCardBaseInfoResponse[] result = (SCardBaseInfoResponse[])outerJson.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(responseString)));

                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i].Code = statusCode;
                            result[i].Message = statusDesc;
                        }
                        outInfo = result;

                        return null;
                    }

                }
            }
            catch (WebException exc)
            {
                // HTTP error statuses arrive here from GetResponse. The body is read in code page
                // 1251 and tried first as an SCardErrorResponse, then as the info's own response
                // type.
                string resp = "";
                string msg = "";
                if (exc.Response != null)
                {
                    WebResponse webResp = exc.Response;
                    if (exc.Message != null && exc.Message.Length > 0)
                    {
                        msg = exc.Message;
                    }
                    StreamReader streamReader = new StreamReader(webResp.GetResponseStream(), Encoding.GetEncoding(1251));
                    resp = streamReader.ReadToEnd();   
                    if (this.outTrace != null)
                    {
                        this.outTrace.AppendLine(exc.Status + "");
                        this.outTrace.AppendLine(Regex.Unescape(resp));
                    }
                }
                else
                {
                    if (this.outTrace != null)
                    {
                        this.outTrace.AppendLine(exc.Status + "");
                        this.outTrace.AppendLine(exc.Message);
                    }
                    // With no response at all, such as a timeout or connection failure, the
                    // WebExceptionStatus value becomes the exception code.
                    throw new SCardException((int)exc.Status, exc.Message);
                }

                if (resp.Length < 1)
                {
                    if (this.outTrace != null)
                    {
                        this.outTrace.AppendLine(exc.Status + "");
                        this.outTrace.AppendLine("content length=0");
                    }
                    if (msg.Length > 0)
                    {
                        throw new SCardException((int)exc.Status, exc.Message);
                    }
                    // For an empty error body, the exception message is used if there is one;
                    // otherwise the code is -1.
                    throw new SCardException(-1, "response unknow error");
                }
                try
                {
                    SCardErrorResponse error;
                    DataContractJsonSerializer errorJson = new DataContractJsonSerializer(typeof(SCardErrorResponse));
                    error = (SCardErrorResponse)errorJson.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(resp)));
                    // Only a reply with both Error and ErrorDescription counts as this error
                    // shape. A parse failure falls through to the next attempt, while the
                    // SCardException is rethrown unchanged.
                    if (error.Error != null && error.ErrorDescription != null)
                    {
                        throw new SCardException(error.Error, error.ErrorDescription);
                    }
                }
                catch (SCardException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
                DataContractJsonSerializer json = info.createJsonResponse();
                SCardBaseInfoResponse responseResult = (SCardBaseInfoResponse)json.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(resp)));
                // A positive Code read from the body is thrown as code plus message; otherwise the
                // whole deserialized response travels inside the exception.
                if (responseResult.Code > 0)
                {
                    throw new SCardException(responseResult.Code, responseResult.Message);
                }
                throw new SCardException(responseResult);

            }
            catch (System.Exception exc)
            {
                // Exceptions thrown from the WebException handler above are not caught here,
                // because catch clauses of one try do not cover each other. Only failures inside
                // the try body, such as deserialization errors, are reduced to their message.
                throw new SCardException(exc.Message);                
            }
 finally
			{
				// Runs after every outcome, including a successful return, and releases the
				// request.
				req.Abort();
			}
        

        }
    }
}
