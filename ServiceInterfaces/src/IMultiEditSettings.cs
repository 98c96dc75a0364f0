/*
 * One settings editor page with a name, a user control and a bound XML document, plus set, check
 * and get calls that report failure as false with an error message.
 */
namespace ServiceInterfaces
{
    using System.Xml;

    public interface IMultiEditSettings
    {
        string GetNamePage();
        object UserControlForEdit { get; }
        XmlDocument DocSettings { get; set; }
        bool SetSettings(XmlDocument settings, out string errorMessage);
        bool CheckSettings(out string errorMessage);
        bool GetSettings(XmlDocument settings, out string errorMessage);
    }
}
