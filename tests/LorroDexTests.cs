/*
 * Exercises the LorroDex converter through Harness and ProcessingControl, and also by loading the
 * module directly, against the example 007 rules and external key file. Module builds the module
 * XML from a working directory, Common settings with the out and rules paths plus caller text,
 * extra text after Common, and one processing format whose ExternalFile maps the PaymentSystem and
 * PLSC keys to a rules file. StaticFormat reads both keys once from attributes of the Request
 * root. RecordFormat reads them for each gp:Card record. The last tests call InputConvert, the
 * settings page and DPXmlWriter directly.
 */
namespace Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using LorroDex;
    using ServiceInterfaces;
    using Xunit;

    /// <summary>
    /// Module 007 on the example's rules and external file, loaded by ProcessingControl from
    /// DPService.xml-style settings.
    /// </summary>
    public class LorroDexTests
    {
        public static readonly string Example = Path.GetFullPath(Path.Combine(Harness.BinDir, "..", "..", "example", "007"));

        /// <summary>
        /// Both keys are attributes of the Request element, so they are read once per file.
        /// </summary>
        public const string StaticFormat =
            "<FindData><PaymentSystem Type=\"Attribute\" Name=\"PS\">Request</PaymentSystem><PLSC Type=\"Attribute\" Name=\"PLSC\">Request</PLSC></FindData>";
        /// <summary>
        /// Records are the gp:Card elements, using the prefix declared here. PaymentSystem is read
        /// from gp:Batch, while PLSC, marked Dynamic, is read from each record itself, so the
        /// records of one file can pick different rules.
        /// </summary>
        const string RecordFormat =
            "<Namespaces><Namespace><Uri>http://namespaces.globalplatform.org/systems-messaging/1.0.0</Uri><Prefix>gp</Prefix></Namespace></Namespaces>" +
            "<XPathParent>gp:Card</XPathParent><FindData><PaymentSystem Type=\"Attribute\" Name=\"PS\">gp:Batch</PaymentSystem>" +
            "<PLSC Type=\"Attribute\" Name=\"PLSC\" Dynamic=\"true\">.</PLSC></FindData>";

        /// <summary>
        /// When rules and external are not null, they replace the example's rules folder and
        /// external file. common goes inside Common, and extra goes right after it, before
        /// ProcessingFormats.
        /// </summary>
        public static string Module(string dir, string common, string format, string extra = "", string rules = null, string external = null)
        {
            return "<Module><Title>Запросы</Title><Dll>LorroDex.dll</Dll><Class>LorroDex.CYTAVOConverter</Class><Settings>" +
                   "<WorkingDirectories><Dir><Path>" + Path.Combine(dir, "in") + "</Path></Dir></WorkingDirectories>" +
                   "<Common><PathOut>" + Path.Combine(dir, "out") + "</PathOut><PathSettings>" + (rules ?? Path.Combine(Example, "rules")) +
                   "</PathSettings><InputFileAction>Move</InputFileAction>" + common + "</Common>" + extra +
                   "<ProcessingFormats><Format>" + format + "<ExternalFile><File>" + (external ?? Path.Combine(Example, "external.xml")) +
                   "</File><SettingsPath>PaymentSystem/PLSC/Settings</SettingsPath></ExternalFile></Format></ProcessingFormats></Settings></Module>";
        }



        static void Copy(string name, string dir)
        {
            File.Copy(Path.Combine(Example, "requests", name), Path.Combine(dir, "in", name));
        }

        [Fact]
        public void StaticModeWritesOutputAndPinFilesByTheRulesOfEachFile()
        {
            string dir = Harness.NewFolder();
            Copy("r1.xml", dir);
            Copy("r2.xml", dir);

            // PathOutPin sends the .pin files to their own folder instead of out.
            Harness h = Harness.Run(Module(dir, "<PathOutPin>" + Path.Combine(dir, "pin") + "</PathOutPin>", StaticFormat));

            // r1 and r2 select different rules through their keys, so their output lines differ in
            // delimiter, padding and fields.
            Assert.Equal("4111111111111111;IVANOV IVAN         ;2812;0101105A0841111111111111115F2403281231\n" +
                         "4111111111112222;PETROV PETR         ;2906;0101105A0841111111111122225F2403290630\n", Harness.Read(Path.Combine(dir, "out", "r1.txt")));
            Assert.Equal("4111111111111111;1234\n4111111111112222;5678\n", Harness.Read(Path.Combine(dir, "pin", "r1.pin")));
            Assert.Equal("****3333|SIDOROV SIDOR|013SIDOROV SIDOR\n", Harness.Read(Path.Combine(dir, "out", "r2.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "pin", "r2.pin")), "cl02 has no FieldsPin");
            Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "r1.xml")));
            Assert.Contains("Обработано 2 файлов, из них с ошибками 0", h.AllText);
        }

        [Fact]
        public void RejectedRecordsUnknownKeysAndMissingRulesEndInTheirOwnMessages()
        {
            string dir = Harness.NewFolder();
            // bad.xml has a Card without PAN, and unknown.xml has a key value absent from the
            // external file. other.xml has no Request root, and norules.xml names a PLSC whose
            // rules file is not copied into the private rules folder.
            File.WriteAllText(Path.Combine(dir, "in", "bad.xml"), "<Request PS=\"VISA\" PLSC=\"CL01\"><Card><Name>X</Name></Card></Request>");
            File.WriteAllText(Path.Combine(dir, "in", "unknown.xml"), "<Request PS=\"MIR\" PLSC=\"CL01\"/>");
            File.WriteAllText(Path.Combine(dir, "in", "other.xml"), "<Other/>");
            Directory.CreateDirectory(Path.Combine(dir, "rules"));
            File.Copy(Path.Combine(Example, "rules", "cl01.xml"), Path.Combine(dir, "rules", "cl01.xml"));
            File.WriteAllText(Path.Combine(dir, "in", "norules.xml"), "<Request PS=\"VISA\" PLSC=\"CL02\"/>");

            Harness h = Harness.Run(Module(dir, "", StaticFormat, "", Path.Combine(dir, "rules")));

            Assert.Contains("Поле 'PAN' : Не найден элемент данных для поля 'PAN'", h.AllText);
            Assert.False(File.Exists(Path.Combine(dir, "out", "bad.txt")), "the failed output is removed");
            Assert.True(File.Exists(Path.Combine(dir, "in", "Error", "bad.xml")));
            Assert.Contains("Не найдено значение 'MIR' для ключа 'PaymentSystem'", h.AllText);
            Assert.Contains("Неизвестный формат данных.", h.AllText);
            Assert.Contains("Не найден файл настроек : " + Path.Combine(dir, "rules") + "\\cl02.xml", h.AllText);
            // Every one of the four files counts as an error in the summary line.
            Assert.Contains("Обработано 4 файлов, из них с ошибками 4", h.AllText);
        }

        [Fact]
        public void BeforeOpenRootAndFieldActionsReachTheConfiguredActions()
        {
            string dir = Harness.NewFolder();
            Copy("multi.xml", dir);
            string actions = "<AdditionalActions><Dll>NormeNo.dll</Dll><Class>NormeNo.Actions</Class></AdditionalActions>" +
                             "<Actions><Action Name=\"BEFOREOPENROOT\"/></Actions>";

            Harness.Run(Module(dir, "", StaticFormat, actions));
            // Two lines are expected, one from each of the two roots of multi.xml.
            Assert.Equal("****4444|FIRST ROOT|010FIRST ROOT\n****5555|SECOND ROOT|011SECOND ROOT\n", Harness.Read(Path.Combine(dir, "out", "multi.txt")));

            Directory.CreateDirectory(Path.Combine(dir, "rules"));
            // This private cl02 rules file gives its PAN field an Upper action, which the
            // configured actions class reports as not implemented.
            File.WriteAllText(Path.Combine(dir, "rules", "cl02.xml"), "<Converter><XPathSettings><XPathParent>Card</XPathParent></XPathSettings>" +
                "<Fields><Field Action=\"Upper\"><Name>PAN</Name><XPath>PAN</XPath></Field></Fields></Converter>");
            Copy("r2.xml", dir);
            Harness h = Harness.Run(Module(dir, "", StaticFormat, actions, Path.Combine(dir, "rules")));
            Assert.Contains("Поле 'PAN' : Action 'Upper' : Действие 'Upper' не реализовано", h.AllText);
        }

        [Fact]
        public void ADirectorysSubstituteKeyHoldsForThatDirectoryOnly()
        {
            string dir = Harness.NewFolder();
            string sub = Path.Combine(dir, "sub");
            Directory.CreateDirectory(sub);
            File.Copy(Path.Combine(Example, "requests", "batch.xml"), Path.Combine(sub, "batch.xml"));
            Copy("batch.xml", dir);
            // The sub directory carries its own PLSC CL01 with Replaced TRUE, and the format's
            // PLSC is marked Replaced, so the fixed key should hold only for files in sub. The in
            // folder keeps reading PLSC from its records, which gives CL02.txt. ExitError FALSE
            // keeps the run going past record errors.
            string module = Module(dir, "<ExitError>FALSE</ExitError>", RecordFormat.Replace("Dynamic=\"true\"", "Dynamic=\"true\" Replaced=\"true\""))
                .Replace("<WorkingDirectories>", "<WorkingDirectories><Dir><Path>" + sub + "</Path><PLSC>CL01</PLSC><Replaced>TRUE</Replaced></Dir>");
            // Init and Run are called on the control directly, and their error text is not
            // checked.
            Harness h = new Harness();
            string err;
            h.Control.Init(Harness.Settings(module), out err);
            h.Control.Run(out err);
            Assert.True(File.Exists(Path.Combine(dir, "out", "CL02.txt")), h.AllText);
        }

        [Fact]
        public void PerRecordModeChoosesRulesForEachRecordAndWritesLogsAndResponse()
        {
            string dir = Harness.NewFolder();
            Copy("batch.xml", dir);
            // The module is loaded from its dll and driven through IDataProcessing without
            // ProcessingControl. For that, the Module header and closing tag are stripped and the
            // Settings are wrapped in MetaData by hand.
            IDataProcessing module = CommonFunctions.LoadDllProcessingModule("LorroDex.dll", "LorroDex.CYTAVOConverter");
            XmlDocument settings = new XmlDocument();
            settings.LoadXml("<MetaData>" + Module(dir, "<ProcessingType>Normal</ProcessingType><ExitError>FALSE</ExitError>", RecordFormat)
                .Replace("<Module><Title>Запросы</Title><Dll>LorroDex.dll</Dll><Class>LorroDex.CYTAVOConverter</Class>", "").Replace("</Module>", "") + "</MetaData>");
            string err;
            Assert.Equal(0u, module.Init(settings, out err));
            // Run fills this dictionary, and the test later reads SourceXmlFiles from it.
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            Assert.True(module.Run(parameters, settings, out err) == 0, err);

            // The batch holds three records: one goes to CL01, one goes to CL02 and one fails on
            // Expiry, which gives the log summary of three records with one error.
            Assert.Equal("4111111111113333;KUZNETSOV OLEG      ;2701;0101105A0841111111111133335F2403270131\n", Harness.Read(Path.Combine(dir, "out", "CL01.txt")));
            Assert.Equal("****4444|SMIRNOVA ANNA|013SMIRNOVA ANNA\n", Harness.Read(Path.Combine(dir, "out", "CL02.txt")));
            string log = Harness.Read(Path.Combine(dir, "in", "Detail", "batch.log"));
            Assert.Contains("Поле 'Expiry' : Не найден элемент данных для поля 'Expiry'", log);
            Assert.Contains("===== Обработано 3 записей. Из них с ошибками 1.", log);
            // The error file keeps only the failed record, as the single child of its root.
            XmlDocument error = new XmlDocument();
            error.Load(Path.Combine(dir, "in", "XmlError", "batch.err.xml"));
            Assert.Equal(1, error.DocumentElement.ChildNodes.Count);
            XmlDocument rsp = new XmlDocument();
            // The response lists the two good records, each keyed by the attribute its own rules
            // name, PAN for one and Account for the other.
            rsp.Load(Path.Combine(dir, "out", "batch_RSP.xml"));
            Assert.Equal("<RESPONSE><Record PAN=\"4111111111113333\" Status=\"OK\" /><Record Account=\"4222222222224444\" Status=\"OK\" /></RESPONSE>",
                         rsp.DocumentElement.OuterXml);
            // SourceXmlFiles holds one loaded document per source file, here the batch with its
            // gp:Batch root.
            Dictionary<string, XmlFileData> sources = (Dictionary<string, XmlFileData>)parameters["SourceXmlFiles"];
            Assert.Equal("gp:Batch", Assert.Single(sources.Values).doc.DocumentElement.Name);
        }

        [Fact]
        public void PerRecordModeStopsOnAnErrorWithExitErrorAndTakesAFileWithoutRecords()
        {
            string dir = Harness.NewFolder();
            Copy("batch.xml", dir);
            File.WriteAllText(Path.Combine(dir, "in", "empty.xml"),
                "<gp:Batch xmlns:gp=\"http://namespaces.globalplatform.org/systems-messaging/1.0.0\" PS=\"VISA\"/>");

            // ExitError is left out here, so the record error stops the batch file: its outputs
            // and response are removed and the file moves to Error. empty.xml has no gp:Card
            // records and is still saved.
            Harness h = Harness.Run(Module(dir, "<ProcessingType>Normal</ProcessingType>", RecordFormat));

            Assert.Contains("!!!!!!!!!!! Процесс прерван.", h.AllText);
            Assert.False(File.Exists(Path.Combine(dir, "out", "CL01.txt")), "outputs of a stopped file are removed");
            Assert.False(File.Exists(Path.Combine(dir, "out", "batch_RSP.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "empty.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "in", "Error", "batch.xml")));
        }

        [Fact]
        public void RulesFileServersTemplatesAndFileNames()
        {
            string dir = Harness.NewFolder();
            // The template has one line ending in CRLF and one ending in LF. The assertion message
            // below treats its 5F24 entry as mandatory.
            File.WriteAllText(Path.Combine(dir, "t.tpl"), "{5A;08;'';M}\r\n{5F24;03;'';M}\n");
            // These rules set a tab delimiter, read values from a Value attribute, declare a
            // server HS with an extra PEK002 element, tie the Chip field to the EMV template and
            // build the output name from a fixed prefix and an Id padded to four digits.
            File.WriteAllText(Path.Combine(dir, "rules.xml"),
                "<Converter><FileSettings><Delimiter>\\t</Delimiter></FileSettings><XPathSettings><XPathParent>Card</XPathParent>" +
                "<DataValue><Type>Attribute</Type><Name>Value</Name></DataValue></XPathSettings>" +
                "<Server><Name>HS</Name><Adress>127.0.0.1</Adress><Port>1500</Port><PEK002>0011</PEK002></Server>" +
                "<Templates><EMV>t.tpl</EMV></Templates>" +
                "<FileNameOut><Fields><Field><Name>P</Name><Value>OUT_</Value></Field><Field><Name>Id</Name><XPath>@Id</XPath><OutputFormat Length=\"4\" PadLeft=\"0\"/></Field></Fields></FileNameOut>" +
                "<Fields><Field><Name>Chip</Name><Template>EMV</Template><Field><Name>5A</Name><XPath>PAN</XPath><TLV>5A</TLV></Field></Field>" +
                "<Field><Name>PS</Name><KeyValue>PaymentSystem</KeyValue></Field></Fields></Converter>");
            // InputConvert is built without a running module, and listKV is filled by hand so that
            // the PS field's KeyValue has a value while the settings are parsed.
            InputConvert ic = new InputConvert(new FindFormat(), null);
            ic.FindFormat.listKV["PaymentSystem"] = "VISA";
            ic.ParseSettings("rules.xml", dir + "\\", ic.FindFormat.listKV, true);

            ServerData server = (ServerData)ic.listServers["HS"];
            Assert.Equal(1500, server.port);
            Assert.Equal("0011", server.addData["PEK002"]);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Request Id=\"7\"><Card><PAN Value=\"4111111111111111\"/></Card></Request>");
            // Id 7, padded on the left with zeros to four characters, gives OUT_0007, joined to
            // the given folder.
            Assert.Equal(dir + "\\OUT_0007", ic.GetNameFileOut(dir + "\\", "x.xml", doc, null));

            StringWriter sw = new StringWriter();
            // Parsing the whole document with null writers and formats is expected to throw, and
            // any exception type is accepted.
            Assert.ThrowsAny<System.Exception>(() => ic.ParseXml(doc, new StreamWriter(new MemoryStream()), null, ic.FindFormat, null));
            bool critical;
            string line;
            // The card has a PAN but no 5F24, so the record fails. critical comes back false,
            // which marks the failure as not critical.
            Assert.False(ic.ParseRecord(doc.DocumentElement["Card"], null, null, new StreamWriter(new MemoryStream()), null, null, out critical, out line),
                         "5F24 is mandatory in the template");
            Assert.False(critical);
        }
    
        [Fact]
        public void SettingsPageShowsTheExternalFileAndWritesItBack()
        {
            string dir = Harness.NewFolder();
            string external = Path.Combine(dir, "external.xml");
            // Parameters with elements of their own are not in the grids and stay as they are.
            File.WriteAllText(external, File.ReadAllText(Path.Combine(Example, "external.xml"))
                .Replace("<Settings>cl01.xml</Settings>", "<Settings>cl01.xml</Settings><Nested><A>1</A></Nested>")
                .Replace("<PaymentSystem Value=\"VISA\">", "<PaymentSystem Value=\"VISA\"><Info><B>2</B></Info>"));
            Harness h = new Harness();
            XmlDocument doc = Harness.Settings(Module(dir, "", RecordFormat, "", null, external));
            string err;
            h.Control.Init(doc, out err);

            IMultiEditSettings page = Assert.Single(h.Control.GetEditSettings(out err));
            Assert.True(page.SetSettings(doc, out err), err);
            // The page's control is reached through WinForms: the payment-system tree is found by
            // name, and the grids' private Validating handlers are invoked by reflection, as if
            // the user left each grid.
            System.Windows.Forms.Control control = (System.Windows.Forms.Control)page.UserControlForEdit;
            System.Windows.Forms.TreeView tree = (System.Windows.Forms.TreeView)control.Controls.Find("treeViewPS", true)[0];
            Assert.Equal("VISA", Assert.Single(tree.Nodes.Cast<System.Windows.Forms.TreeNode>()).Text);
            Assert.True(page.CheckSettings(out err), err);
            foreach (string grid in new[] { "dataGridViewPS_Validating", "dataGridViewPLSC_Validating" })
                typeof(UserControlEditSettings).GetMethod(grid, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(control, new object[] { null, new System.ComponentModel.CancelEventArgs() });

            // The external file is deleted first, so the checks below read only what GetSettings
            // writes.
            File.Delete(external);
            Assert.True(page.GetSettings(doc, out err), err);
            XmlDocument saved = new XmlDocument();
            saved.Load(external);
            Assert.Equal("cl02.xml", saved.SelectSingleNode("MetaData/PaymentSystem/PLSC[@Value='CL02']/Settings").InnerText);
            Assert.Equal("1", saved.SelectSingleNode("MetaData/PaymentSystem/PLSC[@Value='CL01']/Nested/A").InnerText);
            Assert.Equal("2", saved.SelectSingleNode("MetaData/PaymentSystem/Info/B").InnerText);

            // A new module, without Settings, opens too.
            XmlDocument bare = Harness.Settings("<Module><Title>Новый</Title><Dll>LorroDex.dll</Dll><Class>LorroDex.CYTAVOConverter</Class></Module>");
            h = new Harness();
            h.Control.Init(bare, out err);
            page = Assert.Single(h.Control.GetEditSettings(out err));
            Assert.True(page.SetSettings(bare, out err), err);
        }

        [Fact]
        public void WrittenDataMovesItsParentFirst()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\"?><R><A/><B/></R>");
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Writing B/@V moves the existing B in front of A. The missing C is then created and
            // appended last, and the XML declaration is kept.
            DPXmlWriter.SetXmlData(doc.DocumentElement, "B/@V", "1", nsmgr);
            Assert.Equal("<R><B V=\"1\" /><A /></R>", doc.DocumentElement.OuterXml);
            DPXmlWriter.SetXmlData(doc.DocumentElement, "C", "2", nsmgr);
            Assert.Equal("<?xml version=\"1.0\"?><R><B V=\"1\" /><A /><C>2</C></R>", doc.OuterXml);
        }
    }
}
