/*
 * Defines the TypeCDPData enumeration with four named members, None being the first and default
 * value.
 */
using SelsaRo;
using ObleTor;
using System.Net.Security;
using SCardLib;

using Microsoft.Win32;

using System.Net.NetworkInformation;
using System.Xml.Serialization;

namespace ObleTor
{
    public enum TypeCDPData
    {
        None,
        Emb,
        Pin,
        Proc
    }
}
