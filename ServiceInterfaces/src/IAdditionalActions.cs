/*
 * Runs a named action on text and XML input, returning data and error text.
 */
namespace ServiceInterfaces
{
    using System.Xml;

    public interface IAdditionalActions
    {
        uint Run(string action, string sdata, XmlNode nodeData, XmlNode nodeSettings, object inputConvert, object fFormat, out object data, out string errMessage);
    }
}
