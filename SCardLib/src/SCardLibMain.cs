/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
using System.Runtime.Serialization.Json;

namespace SCardLib
{
    public class SCardLibMain
    {
        public SCardLibMain()
        {
        }
    }
}
