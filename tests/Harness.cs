namespace Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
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

        /// <summary>Writes DPService.xml beside DPService.exe and DPServiceForm.exe, as the programs read it.</summary>
        public static void WriteServiceSettings(string modulesXml, string settingsRun)
        {
            Settings(modulesXml, settingsRun).Save(Path.Combine(BinDir, "DPService.xml"));
        }

        /// <summary>A fresh folder with in/ and out/ for one test.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dptest", Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            return dir;
        }

        public static void WriteCp1251(string file, string text)
        {
            File.WriteAllText(file, text, Encoding.GetEncoding(1251));
        }

        /// <summary>Polls until the condition holds or the time runs out.</summary>
        public static bool WaitFor(System.Func<bool> condition, int milliseconds = 15000)
        {
            for (int waited = 0; waited < milliseconds; waited += 100)
            {
                if (condition()) return true;
                System.Threading.Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Init and Run of ProcessingControl on one module; both must succeed.</summary>
        public static Harness Run(string moduleXml)
        {
            Harness h = new Harness();
            string err;
            Xunit.Assert.True(h.Control.Init(Settings(moduleXml), out err) == 0, err);
            Xunit.Assert.Equal(0u, h.Control.Run(out err));
            return h;
        }

        /// <summary>A cp1251 output file with its line ends as "\n".</summary>
        public static string Read(string file)
        {
            return File.ReadAllText(file, Encoding.GetEncoding(1251)).Replace("\r\n", "\n");
        }

        public string AllText
        {
            get { lock (Texts) return string.Join("\n", Texts); }
        }
    }
}
