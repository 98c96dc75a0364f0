/*
 * Drives ObleTor's field and process actions through the LorroDex converter in per-record mode,
 * with a CardRegistry HTTP server and an HsmServer listening on loopback. WithStandIns starts both
 * servers and stops them in a finally block. PersoModule copies the example obl.xml into a private
 * rules folder with their addresses put in, and CdpModule adds an AFTERPROCESS action that runs
 * CdpStub.exe from a job.ini it writes. The tests check output lines, PIN blocks decrypted with
 * HsmServer's key, registry status changes, common files and logs. The last tests call CDPObject
 * removal and CitizenRequest directly against the registry.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Xml;
    using CardRegistryStub;
    using HsmStub;
    using ObleTor;
    using SCardLib;
    using Xunit;

    /// <summary>
    /// ObleTor's actions through module 007 (per record), with the card registry and HSM
    /// stand-ins on loopback, and CitizenRequest against the registry.
    /// </summary>
    public class ObleTorTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port, which is read and then
        /// released so that a caller can use it. One test uses such a port as an address with no
        /// listener.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The registry serves on a free port with the citizens.xml beside the test binaries as its
        /// data. url is returned without the trailing slash that the listener prefix gets.
        /// </summary>
        static CardRegistry Registry(out string url)
        {
            url = "http://127.0.0.1:" + FreePort();
            CardRegistry registry = new CardRegistry(url + "/", Path.Combine(Harness.BinDir, "citizens.xml"));
            registry.Start();
            return registry;
        }

        // Runs test with the card registry and HSM stand-ins on loopback.
        static void WithStandIns(Action<CardRegistry, string, HsmServer> test)
        {
            string url;
            CardRegistry registry = Registry(out url);
            // Port 0 leaves the port choice to HsmServer, and the tests read the chosen port back
            // from hsm.Port.
            HsmServer hsm = new HsmServer(0);
            hsm.Start();
            try
            {
                test(registry, url, hsm);
            }
            finally
            {
                registry.Stop();
                hsm.Stop();
            }
        }

        /// <summary>
        /// This is the same per-record format as in LorroDexTests: PaymentSystem comes from
        /// gp:Batch and PLSC from each record.
        /// </summary>
        const string RecordFormat =
            "<Namespaces><Namespace><Uri>http://namespaces.globalplatform.org/systems-messaging/1.0.0</Uri><Prefix>gp</Prefix></Namespace></Namespaces>" +
            "<XPathParent>gp:Card</XPathParent><FindData><PaymentSystem Type=\"Attribute\" Name=\"PS\">gp:Batch</PaymentSystem>" +
            "<PLSC Type=\"Attribute\" Name=\"PLSC\" Dynamic=\"true\">.</PLSC></FindData>";

        [Fact]
        public void FieldActionsLookUpCitizensAndTakePinsFromTheHsm()
        {
            WithStandIns((registry, url, hsm) =>
            {
                string dir = Harness.NewFolder();
                Directory.CreateDirectory(Path.Combine(dir, "rules"));
                // The example rules hold a fixed registry address and HSM port, and both are
                // replaced with this run's values.
                File.WriteAllText(Path.Combine(dir, "rules", "obl.xml"), File.ReadAllText(Path.Combine(LorroDexTests.Example, "rules", "obl.xml"))
                    .Replace("http://127.0.0.1:18080", url).Replace("<Port>15000</Port>", "<Port>" + hsm.Port + "</Port>"));
                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "citizens.xml"), Path.Combine(dir, "in", "citizens.xml"));
                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"), Path.Combine(dir, "in", "unknown.xml"));
                Harness h = new Harness();
                string err;
                // ValidatePassport and InitialStatus CREATED turn on the registry lookup and the
                // status set, and ExitError FALSE keeps processing after a record error.
                Assert.Equal(0, h.Control.Init(Harness.Settings(LorroDexTests.Module(dir,
                    "<ValidatePassport>TRUE</ValidatePassport><InitialStatus>CREATED</InitialStatus><ProcessingType>Normal</ProcessingType><ExitError>FALSE</ExitError>",
                    RecordFormat, "<AdditionalActions><Dll>ObleTor.dll</Dll><Class>ObleTor.Actions</Class></AdditionalActions>", Path.Combine(dir, "rules"))), out err));
                h.Control.Run(out err);

                // The second output line is checked field by field: five plain fields, then two
                // PIN blocks, then two more fields.
                string[] line = File.ReadAllLines(Path.Combine(dir, "out", "citizens.txt"))[1].Split(';');
                Assert.Equal(new[] { "4111111111112222", "23456789012", "5805987654321098", "771234567891", "1" }, new ArraySegment<string>(line, 0, 5));
                // Field 5 is a PIN block under HsmServer.Lmk. After decryption, XOR with the PAN's
                // twelve digits before its check digit, 111111111222 for 4111111111112222, must
                // give a clear block of 04, four digits and F padding.
                string pinLmk = HsmServer.ToHex(HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex(line[5])));
                Assert.Matches("^04[0-9]{4}FFFFFFFFFF$", HsmServer.ToHex(XorAccount(pinLmk, "111111111222")));
                // Field 6 is encrypted under a PEK that is itself stored under the Lmk. Unwrapping
                // the PEK and decrypting field 6 gives a block that starts with 24 and ends in F
                // padding, with no account XOR.
                byte[] pek = HsmServer.Decrypt(HsmServer.Lmk, HsmServer.Hex("11223344556677888877665544332211"));
                Assert.Matches("^24[0-9]{4}FFFFFFFFFF$", HsmServer.ToHex(HsmServer.Decrypt(pek, HsmServer.Hex(line[6]))));
                // Field 7 holds fixed text, today's date in yyyyMMdd, ==, ten digits, a tab and
                // T1.
                Assert.Matches("^T2kzab" + DateTime.Now.ToString("yyyyMMdd") + "==[0-9]{10}\tT1$", line[7]);
                Assert.StartsWith("77\t20251231\t0502", line[8]);
                // The registry now holds this citizen's status as created, as set through
                // InitialStatus.
                Assert.Equal("created", registry.Holders["4501 654321"]["status"]);

                // unknown.xml names a citizen the registry does not have. Its record goes to
                // XmlError, and the failure message goes to the Detail log, which is read as
                // windows-1251.
                Assert.True(File.Exists(Path.Combine(dir, "in", "XmlError", "unknown.err.xml")));
                Assert.Contains("Не получены данные гражданина : PS:4502 PN:111222",
                                File.ReadAllText(Path.Combine(dir, "in", "Detail", "unknown.log"), Encoding.GetEncoding(1251)));
            });
        }

        // The example's obl.xml and module on dir, with the stand-ins' addresses.
        static string PersoModule(string dir, string url, int hsmPort, string common, string actions = "")
        {
            // The rules folder is created here, so callers that overwrite obl.xml afterwards find
            // the folder already in place.
            Directory.CreateDirectory(Path.Combine(dir, "rules"));
            File.WriteAllText(Path.Combine(dir, "rules", "obl.xml"), File.ReadAllText(Path.Combine(LorroDexTests.Example, "rules", "obl.xml"))
                .Replace("http://127.0.0.1:18080", url).Replace("<Port>15000</Port>", "<Port>" + hsmPort + "</Port>"));
            // common goes into Common, actions goes after AdditionalActions, and the rules come
            // from the private folder.
            return LorroDexTests.Module(dir, common, RecordFormat,
                "<AdditionalActions><Dll>ObleTor.dll</Dll><Class>ObleTor.Actions</Class></AdditionalActions>" + actions, Path.Combine(dir, "rules"));
        }

        // The perso module with AFTERPROCESS running the CDP stand-in on dir/job.ini (Data and Pin
        // taking the given fields of the output line).
        static string CdpModule(string dir, string url, int hsmPort, string dataFields, string pinFields, string common)
        {
            string output = Path.Combine(dir, "out");
            // job.ini tells CdpStub.exe where in out to read its input and write its result, data
            // and pin files, and which zero-based fields of each output line go to Data and to
            // Pin.
            File.WriteAllText(Path.Combine(dir, "job.ini"), "Input=" + output + "/cdp_in.txt\nResult=" + output + "/cdp_result.txt\nData=" + output +
                              "/cdp_data.txt\nDataFields=" + dataFields + "\nPin=" + output + "/cdp_pin.txt\nPinFields=" + pinFields + "\n");
            string external = Path.Combine(dir, "external.xml");
            // A private copy of external.xml points the ini entry at this job.ini, and the
            // returned module is switched from the example's external file to that copy.
            File.WriteAllText(external, File.ReadAllText(Path.Combine(LorroDexTests.Example, "external.xml")).Replace("obl1.ini", Path.Combine(dir, "job.ini")));
            return PersoModule(dir, url, hsmPort, "<ProcessingType>Normal</ProcessingType>" + common,
                "<Actions><Action Name=\"AFTERPROCESS\"><CDP><FileExe>CdpStub.exe</FileExe><PathIni>" + dir + "</PathIni></CDP></Action></Actions>")
                .Replace(Path.Combine(LorroDexTests.Example, "external.xml"), external);
        }

        [Fact]
        public void AfterProcessRunsTheCdpAndCommitsOrRollsBackTheCommonFiles()
        {
            WithStandIns((registry, url, hsm) =>
            {
                string dir = Harness.NewFolder();
                string output = Path.Combine(dir, "out");
                // Data takes fields 0 and 1 of each output line, and Pin takes fields 0 and 6.
                string module = CdpModule(dir, url, hsm.Port, "0,1", "0,6", "");
                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "citizens.xml"), Path.Combine(dir, "in", "citizens.xml"));
                Harness h = new Harness();
                string err;
                Assert.Equal(0, h.Control.Init(Harness.Settings(module), out err));
                h.Control.Run(out err);
                // After a successful CDP run, both records are committed to common_data.txt and
                // common_pin.txt.
                Assert.True(File.Exists(Path.Combine(output, "common_data.txt")), h.AllText);
                Assert.Equal(new[] { "4111111111111111;12345678901", "4111111111112222;23456789012" }, File.ReadAllLines(Path.Combine(output, "common_data.txt")));
                Assert.Equal(2, File.ReadAllLines(Path.Combine(output, "common_pin.txt")).Length);

                // Field 60 lies beyond the fields of an output line, so the CDP reply is an error.
                // The second file's records are rolled back, and common_data.txt keeps its two
                // lines.
                File.WriteAllText(Path.Combine(dir, "job.ini"), File.ReadAllText(Path.Combine(dir, "job.ini")).Replace("PinFields=0,6", "PinFields=0,60"));
                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "citizens.xml"), Path.Combine(dir, "in", "again.xml"));
                h = new Harness();
                h.Control.Init(Harness.Settings(module), out err);
                h.Control.Run(out err);
                Assert.Contains("Возврат CDP : Неверная запись", h.AllText);
                Assert.Equal(2, File.ReadAllLines(Path.Combine(output, "common_data.txt")).Length);
            });
        }

        [Fact]
        public void AfterProcessChangesTheCardStatusesOfTheCdpRecords()
        {
            WithStandIns((registry, url, hsm) =>
            {
                string dir = Harness.NewFolder();
                // IndexSNILS 1 and IndexInfo 2 count within the CDP data record, whose fields 0, 1
                // and 2 are output fields 0, 1 and 7 through DataFields 0,1,7. ChangeStatus ISSUED
                // is the status expected afterwards.
                string module = CdpModule(dir, url, hsm.Port, "0,1,7", "0", "<InitialStatus>CREATED</InitialStatus><ChangeStatus>ISSUED</ChangeStatus>" +
                    "<SortData>TRUE</SortData><SortFieldsIndex>0</SortFieldsIndex><IndexSNILS>1</IndexSNILS><IndexInfo>2</IndexInfo>");
                string rules = Path.Combine(dir, "rules", "obl.xml");
                // An Info field, read from the record's Info element, is inserted before the
                // TransportApplication field.
                File.WriteAllText(rules, File.ReadAllText(rules).Replace("<Field Action=\"TransportApplication\">", "<Field><Name>Info</Name><XPath>Info</XPath></Field><Field Action=\"TransportApplication\">"));
                string person = "<Person><Data DataElement=\"F\" Value=\"Петрова\"/><Data DataElement=\"I\" Value=\"Анна\"/><Data DataElement=\"O\" Value=\"Сергеевна\"/>" +
                    "<Data DataElement=\"GEND\" Value=\"F\"/><Data DataElement=\"D\" Value=\"1975-06-15\"/><Data DataElement=\"P_DT\" Value=\"2001-09-10\"/>" +
                    "<Data DataElement=\"P_S\" Value=\"4501\"/><Data DataElement=\"P_N\" Value=\"654321\"/></Person>";
                // Each citizen gets an Info element after its PassportDate, holding the Person XML
                // as base64 of its UTF-8 bytes.
                string request = File.ReadAllText(Path.Combine(LorroDexTests.Example, "requests", "citizens.xml"))
                    .Replace("<PassportDate>2001-09-10</PassportDate>", "<PassportDate>2001-09-10</PassportDate><Info>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(person)) + "</Info>")
                    .Replace("<PassportDate>2005-03-01</PassportDate>", "<PassportDate>2005-03-01</PassportDate><Info>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(person)) + "</Info>");
                File.WriteAllText(Path.Combine(dir, "in", "citizens.xml"), request);
                Harness h = new Harness();
                string err;
                Assert.Equal(0, h.Control.Init(Harness.Settings(module), out err));
                h.Control.Run(out err);

                Assert.True(h.AllText.Contains("Изменение статуса на ISSUED"), h.AllText);
                // The registry status for that passport moves from created to issued.
                Assert.Equal("issued", registry.Holders["4501 654321"]["status"]);
            });
        }

        [Fact]
        public void ExLogsGoIntoTheirCommonFileWhichTheExcelModuleConverts()
        {
            WithStandIns((registry, url, hsm) =>
            {
                string dir = Harness.NewFolder();
                string output = Path.Combine(dir, "out");
                // The ex-log lines are joined with ; and the settings name field 2 for sorting and
                // field 1 as the unique id.
                string module = CdpModule(dir, url, hsm.Port, "0", "0",
                    "<ExLogDelimiter>;</ExLogDelimiter><ExLogSortFieldsIndex>2</ExLogSortFieldsIndex><ExLogUIDFieldsIndex>1</ExLogUIDFieldsIndex>");
                string rules = Path.Combine(dir, "rules", "obl.xml");
                // Per-file and common ex-log names and three ex-log fields are inserted before
                // Fields. The expected files begin with a header row of the field names.
                File.WriteAllText(rules, File.ReadAllText(rules).Replace("  <Fields>",
                    "  <FileNameExLog><Fields><Field><Name>N</Name><Value>exlog.txt</Value></Field></Fields></FileNameExLog>" +
                    "<FileNameExLogCommon><Fields><Field><Name>N</Name><Value>exlog_all.txt</Value></Field></Fields></FileNameExLogCommon>" +
                    "<FieldsExLog><Field><Name>Nr</Name><Value>0</Value></Field><Field><Name>PAN</Name><XPath>PAN</XPath></Field>" +
                    "<Field><Name>Name</Name><XPath>LastName</XPath></Field></FieldsExLog>\n  <Fields>"));
                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "citizens.xml"), Path.Combine(dir, "in", "citizens.xml"));
                string excel = Harness.NewFolder();
                Harness h = new Harness();
                string err;
                // The TxtToExcelTests module runs in the same Init with input action None, so
                // exlog_all.txt stays in out for the check below.
                Assert.Equal(0, h.Control.Init(Harness.Settings(module + TxtToExcelTests.Module(excel, "<Delimiter>;</Delimiter>")
                    .Replace("<InputFileAction>Move</InputFileAction>", "<InputFileAction>None</InputFileAction>")), out err));
                h.Control.Run(out err);

                Assert.True(File.Exists(Path.Combine(output, "exlog_all.txt")), h.AllText);
                // Nr has Value 0 in the rules, but it reads 1 and 2 in the common file.
                Assert.Equal(new[] { "Nr;PAN;Name", "1;4111111111111111;Иванов", "2;4111111111112222;Петрова" },
                             File.ReadAllLines(Path.Combine(output, "exlog_all.txt"), Encoding.GetEncoding(1251)));
                Assert.Equal(new[] { "Nr|PAN|Name", "1|4111111111111111|Иванов", "2|4111111111112222|Петрова" },
                             TxtToExcelTests.ReadRows(Path.Combine(excel, "out", "exlog_all.xls")));
            });
        }

        [Fact]
        public void PhotoIsFoundUnderPhotoPathInAndCopiedOut()
        {
            string dir = Harness.NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "photos", "batch1"));
            // Any small content works, since the copy is compared byte for byte.
            File.WriteAllBytes(Path.Combine(dir, "photos", "batch1", "4111111111113333.jpg"), new byte[] { 0xFF, 0xD8, 0xFF });
            // The server addresses passed here hardly matter, because obl.xml is overwritten next
            // with a single GetPhoto field.
            string module = PersoModule(dir, "http://127.0.0.1:1", 1, "<PhotoPathIn>" + Path.Combine(dir, "photos") + "</PhotoPathIn>" +
                "<PhotoPathOut>" + Path.Combine(dir, "photoout") + "</PhotoPathOut><PhotoFileAction>CopyOut</PhotoFileAction>");
            File.WriteAllText(Path.Combine(dir, "rules", "obl.xml"),
                "<Converter><Fields><Field Action=\"GetPhoto\"><Name>Photo</Name><Value>4111111111113333.jpg</Value></Field></Fields></Converter>");
            File.Copy(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"), Path.Combine(dir, "in", "unknown.xml"));
            Harness h = new Harness();
            string err;
            h.Control.Init(Harness.Settings(module), out err);
            h.Control.Run(out err);
            // With CopyOut, the output line holds the path of the copied photo, which must exist
            // with the same bytes.
            string copy = File.ReadAllText(Path.Combine(dir, "out", "unknown.txt")).Trim();
            Assert.True(File.Exists(copy), h.AllText);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(copy));

            // MoveDirInOut moves the photo into the input file's subfolder of PhotoPathIn.
            File.Copy(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"), Path.Combine(dir, "in", "unknown.xml"));
            h = new Harness();
            h.Control.Init(Harness.Settings(module.Replace(">CopyOut<", ">MoveDirInOut<")), out err);
            h.Control.Run(out err);
            // The photo is found in the batch1 subfolder and moved into a folder named after the
            // input file without its extension.
            Assert.True(File.Exists(Path.Combine(dir, "photos", "unknown", "4111111111113333.jpg")), h.AllText);
        }

        [Fact]
        public void CitizenIsFoundInThePersoDataFiles()
        {
            string dir = Harness.NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "perso"));
            // The perso list is tab-separated windows-1251 text with a header line, and its data
            // line holds a series, a number and four more values.
            File.WriteAllText(Path.Combine(dir, "perso", "list.txt"), "Серия\tНомер\tСНИЛС\n4502\t111222\t11122233344\t5805\t771234567890\t0\n",
                              Encoding.GetEncoding(1251));
            string module = PersoModule(dir, "http://127.0.0.1:1", 1, "<PathPersoData>" + Path.Combine(dir, "perso") + "</PathPersoData>");
            // GetSNILSText reads PassportSeries and fills the nested fields by index from the
            // matching list line. The output joins fields 2 to 5 of that line with ;.
            File.WriteAllText(Path.Combine(dir, "rules", "obl.xml"), "<Converter><FileSettings><Delimiter>;</Delimiter></FileSettings><Fields><Field Action=\"GetSNILSText\"><Name>S</Name><XPath>PassportSeries</XPath>" +
                "<Field><Name>PS</Name><Index>0</Index></Field><Field><Name>PN</Name><Index>1</Index></Field><Field><Name>SNILS</Name><Index>2</Index></Field>" +
                "<Field><Name>OMS</Name><Index>3</Index></Field><Field><Name>ClientId</Name><Index>4</Index></Field><Field><Name>Privileges</Name><Index>5</Index></Field>" +
                "</Field></Fields></Converter>");
            // PassportSeries is given as series|number, matching the first two columns of the list
            // line.
            File.WriteAllText(Path.Combine(dir, "in", "unknown.xml"), File.ReadAllText(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"))
                .Replace("<PassportSeries>4502</PassportSeries>", "<PassportSeries>4502|111222</PassportSeries>"));
            Harness h = new Harness();
            string err;
            h.Control.Init(Harness.Settings(module), out err);
            h.Control.Run(out err);
            Assert.True(File.Exists(Path.Combine(dir, "out", "unknown.txt")), h.AllText);
            Assert.Equal("11122233344;5805;771234567890;0", File.ReadAllText(Path.Combine(dir, "out", "unknown.txt")).Trim());
        }

        [Fact]
        public void SwipeModeWithTestActionsOffAnswersWithoutTheServers()
        {
            string dir = Harness.NewFolder();
            File.Copy(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"), Path.Combine(dir, "in", "unknown.xml"));
            Harness h = new Harness();
            string err;
            // In Swipe mode with TestActions FALSE, the line is written without calling the
            // registry or the HSM, so their addresses here go unused.
            h.Control.Init(Harness.Settings(PersoModule(dir, "http://127.0.0.1:1", 1, "<ProcessingType>Swipe</ProcessingType><TestActions>FALSE</TestActions>")), out err);
            h.Control.Run(out err);
            // The fields after the PAN and its two numbers keep their empty and single-space
            // placeholders.
            Assert.Equal("4111111111113333;12345678901;;580512345678901;0; ; ; ; ", File.ReadAllText(Path.Combine(dir, "out", "unknown.txt")).TrimEnd('\r', '\n'));
        }

        [Fact]
        public void FileNameAndPrepaidActionsAndTheHsmCheckBeforeProcessing()
        {
            HsmServer hsm = new HsmServer(0);
            hsm.Start();
            try
            {
                string dir = Harness.NewFolder();
                // CheckHS under BEFOREPROCESS connects to the server before any file is processed,
                // and {0} is filled in by string.Format.
                string check = "<Actions><Action Name=\"BEFOREPROCESS\"><Action Name=\"CheckHS\"><Server><Name>HS</Name><Adress>127.0.0.1</Adress><Port>{0}</Port>" +
                               "</Server></Action></Action></Actions>";
                // COUNTER 42 is the value that shows up zero-padded to ten digits in the MIRPrePay
                // field.
                string module = PersoModule(dir, "http://127.0.0.1:1", hsm.Port, "<COUNTER>42</COUNTER>", string.Format(check, hsm.Port));
                // FileNameIn writes the input path and, with NumberRecord, the record number,
                // starting at 0. FileNameRsp turns req_0001.xml into RSP_0001.XML. MIRPrePay puts
                // the part before | ahead of the date and counter, and the part after it behind a
                // tab.
                File.WriteAllText(Path.Combine(dir, "rules", "obl.xml"), "<Converter><FileSettings><Delimiter>;</Delimiter></FileSettings><Fields>" +
                    "<Field Action=\"FileNameIn\" NumberRecord=\"TRUE\"><Name>In</Name><Value>-</Value></Field>" +
                    "<Field Action=\"FileNameRsp\"><Name>Rsp</Name><Value>-</Value></Field>" +
                    "<Field Action=\"MIRPrePay\"><Name>Mir</Name><Value>P|rest</Value></Field></Fields></Converter>");
                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"), Path.Combine(dir, "in", "req_0001.xml"));
                Harness h = new Harness();
                string err;
                h.Control.Init(Harness.Settings(module), out err);
                h.Control.Run(out err);
                Assert.Equal(Path.Combine(dir, "in", "req_0001.xml") + ";0;RSP_0001.XML;Pz" + DateTime.Now.ToString("yyyyMMdd") + "==0000000042\trest",
                             File.ReadAllText(Path.Combine(dir, "out", "req_0001.txt")).TrimEnd('\r', '\n'));

                File.Copy(Path.Combine(LorroDexTests.Example, "requests", "unknown.xml"), Path.Combine(dir, "in", "req_0002.xml"));
                h = new Harness();
                // The check now targets a fresh free port with nothing listening, so the
                // connection fails and the error is logged.
                h.Control.Init(Harness.Settings(module.Replace(string.Format(check, hsm.Port), string.Format(check, FreePort()))), out err);
                h.Control.Run(out err);
                Assert.Contains("Ошибка соединения с сервером", h.AllText);
            }
            finally
            {
                hsm.Stop();
            }
        }

        [Fact]
        public void CdpRecordsAreRemovedByTheirWholeKeyFields()
        {
            // With key fields 0 and 1 and # as separator, ab#c#3 matches ab#c#1 on both fields and
            // removes it. a#bc#2 has the same letters but splits differently, so it stays.
            List<CDPObject> list = new List<CDPObject> { new CDPObject { sData = "ab#c#1" }, new CDPObject { sData = "a#bc#2" } };
            list.RemoveCDPObject(new CDPObject { sData = "ab#c#3" }, new[] { 0, 1 }, '#');
            Assert.Equal("a#bc#2", Assert.Single(list).sData);
        }

        /// <summary>
        /// Four zeros are put in front of the twelve account digits to make an eight-byte block,
        /// which is XORed into the PIN block.
        /// </summary>
        static byte[] XorAccount(string block, string account)
        {
            byte[] b = HsmServer.Hex(block), a = HsmServer.Hex("0000" + account);
            for (int i = 0; i < 8; i++) b[i] ^= a[i];
            return b;
        }

        /// <summary>
        /// Builds the parameters CitizenRequest reads: the registry url, the OAuth client and user
        /// credentials, and the citizen's name, birth date and passport. The default password is
        /// the one the registry accepts in these tests.
        /// </summary>
        static Dictionary<string, object> Person(string url, string password = "operator+1&")
        {
            return new Dictionary<string, object>
            {
                { "BASEURL", url }, { "CLIENTID", "dpservice" }, { "SECRETID", "dpsecret" }, { "USERLOGIN", "operator" }, { "USERPASS", password },
                { "LASTNAME", "Иванов" }, { "FIRSTNAME", "Иван" }, { "MIDDLENAME", "Иванович" }, { "BIRTHDATE", new DateTime(1980, 1, 31) },
                { "PASSPORTSERIES", "4500" }, { "PASSPORTNUMBER", "123456" }, { "PASSPORTDATE", new DateTime(2005, 3, 1) }
            };
        }

        [Fact]
        public void CitizenRequestMovesTheStatusAndRenewsAnExpiredToken()
        {
            string url;
            CardRegistry registry = Registry(out url);
            try
            {
                Dictionary<string, object> person = Person(url);
                CitizenRequest cr = new CitizenRequest(person);
                // The first lookup returns this citizen's SNILS from the registry.
                Assert.Equal("12345678901", cr.GetCitizenInfo(person)["SNILS"]);

                // Setting IN_PROGRESS and then CREATED checks that the status moves both ways,
                // each time read back through GetCurrentHolderInfo.
                person["STATUS"] = SCARD_STATUS.IN_PROGRESS;
                cr.SetStatus(person);
                Assert.Equal(SCARD_STATUS.IN_PROGRESS, cr.GetCurrentHolderInfo(person)["STATUS"]);
                person["STATUS"] = SCARD_STATUS.CREATED;
                cr.SetStatus(person);
                Assert.Equal(SCARD_STATUS.CREATED, cr.GetCurrentHolderInfo(person)["STATUS"]);

                // After the registry expires its tokens, the next lookup still succeeds, and
                // ExpiredCount shows that one request met an expired token.
                registry.ExpireTokens();
                Assert.Equal("771234567890", cr.GetCitizenInfo(person)["CLID"]);
                Assert.Equal(1, registry.ExpiredCount);

                // A wrong password fails in CitizenRequest with the registry's message, and in
                // SCardRequest as an SCardException with error invalid_grant.
                Exception ex = Assert.ThrowsAny<Exception>(() => new CitizenRequest(Person(url, "wrong")).GetCitizenInfo(Person(url, "wrong")));
                Assert.Contains("Invalid username and password combination", ex.Message);
                SCardException sex = Assert.Throws<SCardException>(() => new SCardRequest(url).getInfoResponse(new SCardOauthV2("dpservice", "dpsecret", "operator", "wrong")));
                Assert.Equal("invalid_grant", sex.error);
                // EncodeURL percent-encodes the UTF-8 bytes of a Cyrillic letter and turns the
                // space into %20.
                Assert.Equal("%D0%98%20", new SCardBaseInfo().EncodeURL("И "));
            }
            finally
            {
                registry.Stop();
            }
        }
    }
}
