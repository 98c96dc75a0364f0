/*
 * Module contract where Init takes an XML settings document and Run takes named parameters; both
 * return a uint code and error text.
 */
namespace ServiceInterfaces
{
    using System.Collections.Generic;
    using System.Xml;

    public interface IAXProcessing
    {
        event EventSetText onEventSetText;

        uint Init(XmlDocument docSettings, out string errMessage);
        uint Run(Dictionary<string, object> listParameters, out string errMessage);
        void Close();
    }
}
