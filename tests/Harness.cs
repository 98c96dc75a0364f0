namespace Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using ServiceInterfaces;

    /// <summary>
    /// Loads ProcessingControl by name, as the service and the window do, and collects its texts.
    /// </summary>
    internal class Harness
    {
        public static readonly string BinDir = Path.GetDirectoryName(typeof(CommonFunctions).Assembly.Location);
        public readonly IProcessingControl Control;
        public readonly List<string> Texts = new List<string>();
        public readonly List<DPStateProcessing> Icons = new List<DPStateProcessing>();

        public Harness()
        {
            Control = CommonFunctions.LoadDllProcessingControl(DPConstNames.DP_ProcessingControlDll, DPConstNames.DP_ProcessingControlClass);
            Control.onEventSetText += (id, text, textError, color) => { lock (Texts) Texts.Add(text + textError); };
            Control.onEventSetIcon += (id, text, state) => Icons.Add(state);
        }

        public static XmlDocument Settings(string modulesXml, string settingsRun = "")
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><Settings><SettingsRun>" + settingsRun +
                        "</SettingsRun><Processing><Modules>" + modulesXml + "</Modules></Processing></Settings>");
            return doc;
        }

        public string AllText
        {
            get { lock (Texts) return string.Join("\n", Texts); }
        }
    }
}
