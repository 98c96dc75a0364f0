/*
 * Card lifecycle states; NONE, which is zero and the enum's default, makes SCardUpdateCardInfo
 * leave the status field out.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace SCardLib
{
    public enum SCARD_STATUS : int
    {
        NONE = 0,
        IN_PROGRESS = 1,
        CREATED = 2,
        ISSUED = 3,
        ACTIVE = 4,
        BLOCKED = 5,
        UNBLOCKED = 6,
        DENIED = 7,
        PUSTO = 8
    }
}
