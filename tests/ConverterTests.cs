/*
 * Runs modules 009 and 013 through ProcessingControl on the example's rule sets, templates and
 * requests, then checks their output files, moved inputs and reported texts. Each test copies
 * example files into a folder from Harness.NewFolder. It rewrites settings text with string
 * Replace so paths and ports point at that folder, runs Init and Run, and asserts on the files and
 * Harness.AllText. The HSM tests create an HsmServer with 0, write its Port into the rules and
 * stop it in finally. They recompute expected values with HsmServer.Decrypt under HsmServer.Lmk,
 * so they can read the output without the server.
 */
namespace Tests
{
    using System.IO;
    using System.Text;
    using System.Xml;
    using HsmStub;
    using ServiceInterfaces;
    using Xunit;

    /// <summary>Modules 009 and 013 on the example's rules, and 013 with the HSM stand-in.</summary>
    public class ConverterTests
    {
        /// <summary>
        /// Goes two levels up from the test binaries' folder to reach "example". GetFullPath
        /// resolves the ".." parts, so the paths written into settings and the Replace targets
        /// built from this value are absolute.
        /// </summary>
        static readonly string Example = Path.GetFullPath(Path.Combine(Harness.BinDir, "..", "..", "example"));


        // An example rule set of 013 with its folders in dir.
        static void RuleSet(string dir, string name, string pathIn, int port = 0)
        {
            // File.WriteAllText below does not create folders, so dir/ini must exist first.
            Directory.CreateDirectory(Path.Combine(dir, "ini"));
            // Each Replace matches only an exact literal in the example file, and a literal that
            // is not found leaves the example's relative path or port in place. pathIn picks which
            // relative input folder is swapped, for example "in-hsm" for pins.xml. With the
            // default port the rule set gets "<Port>0</Port>".
            string text = File.ReadAllText(Path.Combine(Example, "013", "ini", name))
                .Replace("<PathIn>..\\" + pathIn + "</PathIn>", "<PathIn>" + Path.Combine(dir, "in") + "</PathIn>")
                .Replace("<PathOut>..\\out</PathOut>", "<PathOut>" + Path.Combine(dir, "out") + "</PathOut>")
                .Replace("<Port>15000</Port>", "<Port>" + port + "</Port>");
            File.WriteAllText(Path.Combine(dir, "ini", name), text);
        }


        /// <summary>
        /// PathIni points at dir/ini, the folder where RuleSet writes the rule files that module
        /// 013 reads.
        /// </summary>
        static string Module013(string dir)
        {
            return "<Module><Title>XML в текст</Title><Dll>DPXmlConverter.dll</Dll><Class>DPXmlConverter.XmlConverter</Class>" +
                   "<Settings><PathIni>" + Path.Combine(dir, "ini") + "</PathIni></Settings></Module>";
        }

        /// <summary>
        /// One cards.xml rule set over batch1.xml: expects two fixed-width lines, the input moved
        /// to Save, and a count of 2 in the texts.
        /// </summary>
        [Fact]
        public void XmlConverterWritesTheLinesOfEachRuleSet()
        {
            string dir = Harness.NewFolder();
            RuleSet(dir, "cards.xml", "in");
            File.Copy(Path.Combine(Example, "013", "requests", "batch1.xml"), Path.Combine(dir, "in", "batch1.xml"));

            Harness h = Harness.Run(Module013(dir));

            // Harness.Read decodes cp1251 and turns CRLF into LF, so the expected text uses "\n"
            // only.
            Assert.Equal("4111111111111111;IVANOV      ;5F2403271231;0202020201;03IVA\n" +
                         "5500000000000004;PETROV      ;5F2403280131;0202020101;03PET\n", Harness.Read(Path.Combine(dir, "out", "cards_0007.txt")));
            // A processed input file is moved into a Save subfolder of its input folder.
            Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "batch1.xml")));
            Assert.Contains("Добавлено 2 записей.", h.AllText);
        }

        [Fact]
        public void XmlConverterTranslatesPinsAndDataThroughTheHsm()
        {
            HsmServer hsm = new HsmServer(0);
            hsm.Start();
            // try/finally stops the server even when an assertion throws.
            try
            {
                string dir = Harness.NewFolder();
                RuleSet(dir, "pins.xml", "in-hsm", hsm.Port);
                File.Copy(Path.Combine(Example, "013", "requests", "pins1.xml"), Path.Combine(dir, "in", "pins1.xml"));
                // Adds a Data field that runs TRANSLATEDATA with keys KEK/ZPK1 and PEK/P1 on the
                // constant D, and inserts a PEK section with P1 and a Z0 entry under KEK. Replace
                // changes every occurrence, so this relies on pins.xml holding one "</Fields>" and
                // one "<KEK>".
                string rules = File.ReadAllText(Path.Combine(dir, "ini", "pins.xml")).Replace("</Fields>",
                    "<Field><Name>Data</Name><Command><Name>TRANSLATEDATA</Name><Keys>KEK/ZPK1,PEK/P1</Keys>" +
                    "<Field><Name>D</Name><Value>0011223344556677</Value></Field></Command></Field></Fields>")
                    .Replace("<KEK>", "<PEK><P1>U00112233445566778899AABBCCDDEEFF</P1></PEK><KEK><Z0>0011223344556677</Z0>");
                File.WriteAllText(Path.Combine(dir, "ini", "pins.xml"), rules);

                Harness h = Harness.Run(Module013(dir));

                // h.AllText is the failure message, so the module's own report shows when no
                // output file appears.
                Assert.True(File.Exists(Path.Combine(dir, "out", "pins1.txt")), h.AllText);
                string[] lines = Harness.Read(Path.Combine(dir, "out", "pins1.txt")).Split('\n');
                // Clear keys are obtained by decrypting the LMK-encrypted hex with HsmServer.Lmk,
                // the same step the server performs.
                byte[] zpk = HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex("11223344556677888877665544332211"));
                byte[] pek = HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex("00112233445566778899AABBCCDDEEFF"));
                string[] first = lines[0].Split(';');
                // The second field of each line is a PIN block under the ZPK. Decrypting it with
                // the clear ZPK must give the fixed block.
                Assert.Equal("241234FFFFFFFFFF", HsmServer.ToHex(HsmServer.Decrypt(zpk, HsmServer.Hex(first[1]))));
                // The third field is D translated: D decrypted under the ZPK must equal the output
                // decrypted under the PEK.
                Assert.Equal(HsmServer.ToHex(HsmServer.Decrypt(zpk, HsmServer.Hex("0011223344556677"))), HsmServer.ToHex(HsmServer.Decrypt(pek, HsmServer.Hex(first[2]))));
                Assert.Equal("249876FFFFFFFFFF", HsmServer.ToHex(HsmServer.Decrypt(zpk, HsmServer.Hex(lines[1].Split(';')[1]))));
            }
            finally
            {
                hsm.Stop();
            }
        }

        [Fact]
        public void HsmRefusesAPinBlockOfAnotherAccountAndUnknownCommands()
        {
            // The leading "U" is dropped by Substring(1) before the hex is decoded into the
            // encrypted key.
            string key = "U11223344556677888877665544332211";
            // Builds a PIN block from Iso0 for PIN 1234 and account 111111111111, encrypted under
            // the clear key, as a JE request would carry it.
            string block = HsmServer.Encrypt(HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(key.Substring(1))), HsmServer.Hex(HsmServer.Iso0("1234", "111111111111")));
            // With "01" in the field before the account, the reply starts with JF00.
            Assert.StartsWith("JF00", HsmServer.Process("JE" + key + block + "01" + "111111111111"));
            // The same request with "02" in that field gets JF15, as does the truncated request
            // "JE12" below.
            Assert.Equal("JF15", HsmServer.Process("JE" + key + block + "02" + "111111111111"));
            Assert.Equal("JF15", HsmServer.Process("JE12"));
            // An unknown command "X@" gets the reply XA68.
            Assert.Equal("XA68", HsmServer.Process("X@"));
        }

        [Fact]
        public void XmlConverterReportsAMissingRuleFolderAndAMissingPathIn()
        {
            string dir = Harness.NewFolder();
            RuleSet(dir, "cards.xml", "in");
            // The rule set still names dir/in as PathIn after the folder is gone. Run still
            // returns 0, because Harness.Run asserts it, and the missing folder is only reported
            // in the texts.
            Directory.Delete(Path.Combine(dir, "in"));

            Harness h = Harness.Run(Module013(dir));
            Assert.Contains("Не найден каталог входных файлов", h.AllText);

            string err;
            // Init and Run are called directly because their results are not asserted here.
            // PathIni points at dir/none/ini, which does not exist.
            h = new Harness();
            h.Control.Init(Harness.Settings(Module013(Path.Combine(dir, "none"))), out err);
            h.Control.Run(out err);
            Assert.Contains("Не найден путь к файлам настроек : '" + Path.Combine(dir, "none", "ini") + "'", h.AllText);
        }

        /// <summary>
        /// One working folder dir/in, output to dir/out, conversion settings in dir/conv, the
        /// example templates and MoveOK. There is one format that splits lines on ';' and looks up
        /// field 0 (PaymentSystem) and field 1 (PLSC) in external.xml under
        /// PaymentSystem/PLSC/Settings. extra is inserted right after Common.
        /// </summary>
        static string Module009(string dir, string extra = "")
        {
            return "<Module><Title>Текст в XML</Title><Dll>DPTXTXMLConverter.dll</Dll><Class>DP_TXTXMLConverter.TXTXMLConverter</Class><Settings>" +
                   "<WorkingDirectories><Dir><Path>" + Path.Combine(dir, "in") + "</Path></Dir></WorkingDirectories><Common>" +
                   "<PathOut>" + Path.Combine(dir, "out") + "</PathOut><PathSettings>" + Path.Combine(dir, "conv") + "</PathSettings>" +
                   "<PathXMLTemplates>" + Path.Combine(Example, "009", "tmpl") + "</PathXMLTemplates><InputFileAction>MoveOK</InputFileAction></Common>" + extra +
                   "<ProcessingFormats><Format><Delimiter>;</Delimiter><FindData><Field><Name>PaymentSystem</Name><Index>0</Index></Field>" +
                   "<Field><Name>PLSC</Name><Index>1</Index></Field></FindData><ExternalFile><File>" + Path.Combine(Example, "009", "external.xml") +
                   "</File><SettingsPath>PaymentSystem/PLSC/Settings</SettingsPath></ExternalFile></Format></ProcessingFormats></Settings></Module>";
        }

        /// <summary>
        /// Returns the copied conv1.xml path so a test can edit it before the run.
        /// </summary>
        static string Conv009(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "conv"));
            string conv = Path.Combine(dir, "conv", "conv1.xml");
            File.Copy(Path.Combine(Example, "009", "conv", "conv1.xml"), conv);
            return conv;
        }

        [Fact]
        public void TextConverterBuildsXmlFromTheTemplate()
        {
            string dir = Harness.NewFolder();
            string conv = Conv009(dir);
            // TypeOut="Element" on the Name field makes Name element text, which is why the test
            // reads Name by InnerText while Exp is read from @Value.
            File.WriteAllText(conv, File.ReadAllText(conv).Replace("<Field><Name>Name</Name>", "<Field TypeOut=\"Element\"><Name>Name</Name>"));
            File.Copy(Path.Combine(Example, "009", "requests", "cards.txt"), Path.Combine(dir, "in", "cards.txt"));

            Harness.Run(Module009(dir));

            XmlDocument doc = new XmlDocument();
            // The output name visa_cl01.xml follows from the example's external.xml for the cards'
            // payment system and PLSC.
            doc.Load(Path.Combine(dir, "out", "visa_cl01.xml"));
            Assert.Equal("1.0", doc.SelectSingleNode("Batch/Header/@Value").Value);
            Assert.Equal(2, doc.SelectNodes("Batch/Card").Count);
            Assert.Equal("5F2403280131", doc.SelectSingleNode("Batch/Card[2]/Exp/@Value").Value);
            Assert.Equal("PETROV", doc.SelectSingleNode("Batch/Card[2]/Name").InnerText);
            Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "cards.txt")));
        }

        [Fact]
        public void TextConverterRejectsALineOfNoFormatAndCallsTheFieldAction()
        {
            string dir = Harness.NewFolder();
            string conv = Conv009(dir);
            // No format in external.xml matches this line, so the run reports the missing format
            // description.
            File.WriteAllText(Path.Combine(dir, "in", "bad.txt"), "MIR;X;1\r\n");
            // A good file read before the bad one waits for the merged output, which is not written.
            string first = Path.Combine(dir, "first");
            // Listed before dir/in, so its good file is read before the bad one. It must stay
            // unmoved, and no visa_cl01.xml may be written.
            Directory.CreateDirectory(first);
            File.Copy(Path.Combine(Example, "009", "requests", "cards.txt"), Path.Combine(first, "cards.txt"));
            Harness h = Harness.Run(Module009(dir).Replace("<WorkingDirectories>", "<WorkingDirectories><Dir><Path>" + first + "</Path></Dir>"));
            Assert.Contains("Не найдено описание формата", h.AllText);
            Assert.True(File.Exists(Path.Combine(first, "cards.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "out", "visa_cl01.xml")));

            File.Delete(Path.Combine(dir, "in", "bad.txt"));
            // Action="Upper" on Name, with NormeNo.Actions loaded as additional actions, makes the
            // run report that 'Upper' is not implemented.
            File.WriteAllText(conv, File.ReadAllText(conv).Replace("<Field><Name>Name</Name>", "<Field Action=\"Upper\"><Name>Name</Name>"));
            File.Copy(Path.Combine(Example, "009", "requests", "cards.txt"), Path.Combine(dir, "in", "cards.txt"));
            h = Harness.Run(Module009(dir, "<AdditionalActions><Dll>NormeNo.dll</Dll><Class>NormeNo.Actions</Class></AdditionalActions>"));
            Assert.True(h.AllText.Contains("Действие 'Upper' не реализовано"), h.AllText);
        }

        [Fact]
        public void SettingsPagesOf009And013ShowAndCheckTheirSettings()
        {
            string dir = Harness.NewFolder();
            // The 013 settings point at dir/ini, so the folder exists before the pages check it.
            Directory.CreateDirectory(Path.Combine(dir, "ini"));
            Harness h = new Harness();
            XmlDocument doc = Harness.Settings(Module009(dir) + Module013(dir));
            string err;
            h.Control.Init(doc, out err);
            var pages = h.Control.GetEditSettings(out err);
            // One settings page per configured module: 009 and 013 here.
            Assert.Equal(2, pages.Count);
            foreach (IMultiEditSettings page in pages)
            {
                // For each page, SetSettings loads from doc, CheckSettings validates it and
                // GetSettings writes back, and each must succeed with err as the message.
                Assert.True(page.SetSettings(doc, out err), err);
                Assert.True(page.CheckSettings(out err), err);
                Assert.True(page.GetSettings(doc, out err), err);
            }
            // pages[1] is the 013 page. Its text box must show the PathIni given in Module013.
            Assert.Equal(Path.Combine(dir, "ini"), ((LorroDex.UserControlEditSettings)pages[1].UserControlForEdit).GetTexBoxData());
        }

        [Fact]
        public void TextConverterAfterLorroDexReadsItsSourceDocuments()
        {
            string dir = Harness.NewFolder();
            string batch = Path.Combine(dir, "in", "batch.xml");
            File.Copy(Path.Combine(LorroDexTests.Example, "requests", "batch.xml"), batch);
            // Module 007 reads batch.xml with the gp namespace, one record per gp:Card. It takes
            // PaymentSystem from the PS attribute of gp:Batch and PLSC from each card's own PLSC
            // attribute.
            string module007 = LorroDexTests.Module(dir, "<ProcessingType>Test</ProcessingType><ExitError>FALSE</ExitError>",
                "<Namespaces><Namespace><Uri>http://namespaces.globalplatform.org/systems-messaging/1.0.0</Uri><Prefix>gp</Prefix></Namespace></Namespaces>" +
                "<XPathParent>gp:Card</XPathParent><FindData><PaymentSystem Type=\"Attribute\" Name=\"PS\">gp:Batch</PaymentSystem>" +
                "<PLSC Type=\"Attribute\" Name=\"PLSC\" Dynamic=\"true\">.</PLSC></FindData>");
            string txt = Path.Combine(dir, "txt");
            Directory.CreateDirectory(Path.Combine(txt, "in"));
            // A single result line whose first two fields pick the VISA/CL01 format of 009.
            File.WriteAllText(Path.Combine(txt, "in", "result.txt"), "VISA;CL01;2;DONE;271231\r\n");
            string conv = Conv009(txt);
            // Makes conv1.xml read the source document: it adds the gp namespace, reads values as
            // text, takes Name and PAN by XPath, and adds a NumberRecord with N at index 2. The
            // last Replace needs LF line ends in conv1.xml.
            File.WriteAllText(conv, File.ReadAllText(conv)
                .Replace("<XPathParent>Card</XPathParent>", "<Namespace><Uri>http://namespaces.globalplatform.org/systems-messaging/1.0.0</Uri><Prefix>gp</Prefix></Namespace><XPathParent>gp:Card</XPathParent>")
                .Replace("<DataValue><Type>Attribute</Type><Name>Value</Name></DataValue>", "<DataValue><Type>Text</Type></DataValue>")
                .Replace("<Field><Name>Name</Name><Index>3</Index>", "<Field><Name>Name</Name><XPath>Name</XPath>")
                .Replace("<Field><Name>PAN</Name><Index>2</Index>", "<Field><Name>PAN</Name><XPath>PAN</XPath>")
                .Replace("</Fields>\n</Root>", "</Fields>\n  <NumberRecord><Fields><Field><Name>N</Name><Index>2</Index></Field></Fields></NumberRecord>\n</Root>"));
            string external = Path.Combine(txt, "external.xml");
            // SourceXml ties 009's output to the batch.xml that module 007 processes.
            File.WriteAllText(external, File.ReadAllText(Path.Combine(Example, "009", "external.xml"))
                .Replace("<FileOut>", "<SourceXml>" + batch + "</SourceXml><FileOut>"));
            string module009 = Module009(txt).Replace(Path.Combine(Example, "009", "external.xml"), external);

            Harness h = new Harness();
            string err;
            // Both modules go into one settings document, so 007 runs before 009 within one Run.
            Assert.Equal(0, h.Control.Init(Harness.Settings(module007 + module009), out err));
            h.Control.Run(out err);

            Assert.True(File.Exists(Path.Combine(txt, "out", "visa_cl01.xml")), h.AllText);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(txt, "out", "visa_cl01.xml"));
            // Adds doc.OuterXml to the message so a missing PAN shows the whole output.
            Assert.True(doc.SelectSingleNode("Batch/Card/PAN/@Value") != null, h.AllText + doc.OuterXml);
            Assert.Equal("4222222222224444", doc.SelectSingleNode("Batch/Card/PAN/@Value").Value);
            Assert.Equal("SMIRNOVA ANNA", doc.SelectSingleNode("Batch/Card/Name/@Value").Value);
        }
    }
}
