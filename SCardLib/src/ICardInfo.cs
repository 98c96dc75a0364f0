/*
 * Contract that each API request type fulfils so SCardRequest can build the URL, the body, the
 * verb and the response deserializer.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    public interface ICardInfo
    {
        string getInfo();
        string postInfo();
        string getMethod();
        DataContractJsonSerializer createJsonResponse();
    }
}
