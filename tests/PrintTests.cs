/*
 * Runs the print module end to end against a local TCP machine emulator. Each test makes a fresh
 * folder and writes card XML files and photos into its in folder. It then patches the module's
 * block from the service configuration to point at that folder and address, and calls Init and Run
 * through the harness. Results are read from the emulator's printed folders and journal, the
 * harness log text, and the failed and Save folders. Operator prompts are answered synchronously
 * inside event handlers through SetCustomCommand, and each emulator is stopped in finally so Stop
 * runs even when an assertion throws.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using LighterDll;
    using MachineStub;
    using ServiceInterfaces;
    using Xunit;

    /// <summary>Module 004 on the machine stand-in (127.0.0.5, ports 25000 and 21).</summary>
    public class PrintTests
    {
        /// <summary>
        /// Resolved two levels above the harness bin directory; its jobs/Tmpl/job.xml is the
        /// template copied into every test folder.
        /// </summary>
        static readonly string Example = Path.GetFullPath(Path.Combine(Harness.BinDir, "..", "..", "example", "004"));
        /// <summary>
        /// Both the emulators and the module's Printer/Machine/Ip setting use this address; the
        /// event-mode test listens on a different loopback address, so it never meets these
        /// emulators.
        /// </summary>
        const string Ip = "127.0.0.5";

        /// <summary>
        /// Returns the outer XML of the module element whose Dll is DPMIVOVIAPrint.dll, rewritten
        /// so its in, jobs and failed paths sit under dir. An empty chip gives ChipProtocol "None";
        /// any absent node makes the unchecked SelectSingleNode result throw.
        /// </summary>
        static string Module(string dir, string chip = "")
        {
            Directory.CreateDirectory(Path.Combine(dir, "jobs", "Tmpl"));
            Directory.CreateDirectory(Path.Combine(dir, "failed"));
            // Overwrite is true, so building the module twice for one folder does not fail on the
            // existing copy.
            File.Copy(Path.Combine(Example, "jobs", "Tmpl", "job.xml"), Path.Combine(dir, "jobs", "Tmpl", "job.xml"), true);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(Harness.BinDir, "..", "..", "DPService", "DPService.xml"));
            XmlNode module = doc.SelectSingleNode("Settings/Processing/Modules/Module[Dll='DPMIVOVIAPrint.dll']");
            module.SelectSingleNode("Settings/PathIn").InnerText = Path.Combine(dir, "in");
            module.SelectSingleNode("Settings/PathJob").InnerText = Path.Combine(dir, "jobs");
            module.SelectSingleNode("Settings/PathFailedCards").InnerText = Path.Combine(dir, "failed");
            module.SelectSingleNode("Settings/Beep").InnerText = "false";
            module.SelectSingleNode("Settings/Printer/Machine/Ip").InnerText = Ip;
            module.SelectSingleNode("Settings/Template/ChipSetup/ChipProtocol").InnerText = chip.Length > 0 ? chip : "None";
            return module.OuterXml;
        }

        /// <summary>
        /// Writes dir/in/name.xml with one Card per photo; for Cards(dir, "a", "p1.png", "p2.png")
        /// the cards get PANs 4000001234567800 and 4000001234567801 and surnames Sa0 and Sa1. The
        /// index is appended as text, so PANs stay sixteen digits only below ten photos.
        /// </summary>
        static void Cards(string dir, string name, params string[] photos)
        {
            string xml = "<Job><Cards>";
            for (int i = 0; i < photos.Length; i++)
                xml += "<Card pan=\"400000123456780" + i + "\"><Surname>S" + name + i + "</Surname><Name>N" + i + "</Name><Photo>" + photos[i] + "</Photo></Card>";
            File.WriteAllText(Path.Combine(dir, "in", name + ".xml"), xml + "</Cards></Job>");
            // Only names starting with "p" get a three-byte file, so "missing.png" stays absent
            // and that card fails the module's Photo check.
            foreach (string p in photos)
                if (p.StartsWith("p")) File.WriteAllBytes(Path.Combine(dir, "in", p), new byte[] { 1, 2, 3 });
        }

        [Fact]
        public void EachCardOfEachFileIsPrintedWithItsChipSteps()
        {
            string dir = Harness.NewFolder();
            Machine machine = new Machine(IPAddress.Parse(Ip), Path.Combine(dir, "machine"));
            machine.Start();
            try
            {
                // Two cards in a and one in b must give three printed folders.
                Cards(dir, "a", "p1.png", "p2.png");
                Cards(dir, "b", "p3.png");
                Harness h = new Harness();
                string err;
                Assert.Equal(0, h.Control.Init(Harness.Settings(Module(dir, "T0")), out err));
                Assert.Equal(0u, h.Control.Run(out err));

                string[] printed = Directory.GetDirectories(Path.Combine(dir, "machine", "printed"));
                Assert.Equal(3, printed.Length);
                // Sb0 is the first card of b, so its PAN ends in index 0.
                string card = System.Array.Find(printed, d => File.ReadAllText(Path.Combine(d, "job.xml")).Contains("<FAM>Sb0</FAM>"));
                XmlDocument job = new XmlDocument();
                job.Load(Path.Combine(card, "job.xml"));
                Assert.Equal("4000001234567800", job.SelectSingleNode("Job/PAN").InnerText);
                // The photo bytes must reach the emulator unchanged, renamed to Photo.png.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(card, "Photo.png")));
                // The log line for the second card of a is built from surname, name and PAN.
                Assert.Contains("Карта 'Sa1 N1 4000001234567801' напечатана.", h.AllText);
                // The PROCESS command carrying the quoted PAN is the chip step expected when
                // ChipProtocol is T0.
                Assert.Contains("PROCESS P1=d:\\perso\\perso.exe \"4000001234567800\" P2=d:\\perso", machine.Journal.ToString());
                // A finished input file is moved into in/Save.
                Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "b.xml")));
            }
            finally
            {
                machine.Stop();
            }
        }

        [Fact]
        public void AFailedCardAsksTheOperatorAndGoesWithTheRestIntoTheFailedFile()
        {
            string dir = Harness.NewFolder();
            Machine machine = new Machine(IPAddress.Parse(Ip), Path.Combine(dir, "machine"));
            machine.Start();
            try
            {
                Cards(dir, "c", "missing.png", "p2.png");
                Harness h = new Harness();
                ICustomCommand commands = (ICustomCommand)h.Control;
                List<string> asked = new List<string>();
                // The prompt arrives as a dictionary with CLASS and MSG; answering EVENT_COMMAND_3
                // inside the handler sends the failed card and the card after it into
                // failed/c.xml.
                commands.onEventCustomCommand += info =>
                {
                    Dictionary<string, string> d = (Dictionary<string, string>)info;
                    asked.Add(d["CLASS"] + ": " + d["MSG"]);
                    commands.SetCustomCommand((int)DP_MIVOVIAPrint.CustomCommand.EVENT_COMMAND_3);
                };
                string err;
                h.Control.Init(Harness.Settings(Module(dir)), out err);
                h.Control.Run(out err);

                // Assert.Single makes sure the operator was asked exactly once, for the missing
                // photo.
                Assert.Contains("DP_MIVOVIAPrint.MIVOVIAPrint: Поле 'Photo' : Файл", Assert.Single(asked));
                XmlDocument failed = new XmlDocument();
                failed.Load(Path.Combine(dir, "failed", "c.xml"));
                Assert.Equal(2, failed.SelectNodes("Job/Cards/Card").Count);
                // No printed folder exists, so the card with a valid photo was not printed either.
                Assert.False(Directory.Exists(Path.Combine(dir, "machine", "printed")));
            }
            finally
            {
                machine.Stop();
            }
        }

        [Fact]
        public void AbortKeepsTheFailedCardAndStopsTheRemainingFiles()
        {
            string dir = Harness.NewFolder();
            Machine machine = new Machine(IPAddress.Parse(Ip), Path.Combine(dir, "machine"));
            machine.Start();
            try
            {
                // Cards right under the root: XPathParent has a single step.
                foreach (string name in new[] { "c", "e" })
                {
                    Cards(dir, name, "missing.png");
                    string file = Path.Combine(dir, "in", name + ".xml");
                    // Removing both tags leaves Card directly under Job, which is why the failed
                    // file is later queried with Job/Card.
                    File.WriteAllText(file, File.ReadAllText(file).Replace("<Cards>", "").Replace("</Cards>", ""));
                }
                Harness h = new Harness();
                ICustomCommand commands = (ICustomCommand)h.Control;
                int asked = 0;
                // EVENT_COMMAND_4 is the answer whose effect the asserts below check: no further
                // file is processed.
                commands.onEventCustomCommand += info =>
                {
                    asked++;
                    commands.SetCustomCommand((int)DP_MIVOVIAPrint.CustomCommand.EVENT_COMMAND_4);
                };
                string err;
                // The replace changes nothing unless the module XML holds exactly this XPathParent
                // text.
                h.Control.Init(Harness.Settings(Module(dir).Replace("<XPathParent>Cards/Card</XPathParent>", "<XPathParent>Card</XPathParent>")), out err);
                h.Control.Run(out err);

                // One prompt across two files, each with a bad card, shows processing stopped
                // after the first.
                Assert.Equal(1, asked);
                // One of the two input files is left in place, and failed holds a single file with
                // the one failed card.
                Assert.Single(Directory.GetFiles(Path.Combine(dir, "in"), "*.xml"));
                XmlDocument failed = new XmlDocument();
                failed.Load(Assert.Single(Directory.GetFiles(Path.Combine(dir, "failed"))));
                Assert.Equal(1, failed.SelectNodes("Job/Card").Count);
            }
            finally
            {
                machine.Stop();
            }
        }

        /// <summary>
        /// Builds one machine reply frame: an XML declaration, a self-closing Command element with
        /// Type and Return, then two newlines.
        /// </summary>
        static string Reply(string type, string ret)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Command Type=\"" + type + "\" P1=\"\" P2=\"\" Return=\"" + ret + "\" Error=\"\" />\n\n";
        }

        [Fact]
        public void EventModeReportsEachReplySplitOrTogether()
        {
            // A scripted listener on port 25000 controls exactly how the reply bytes are split
            // across writes.
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.6"), 25000);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    // The 1500 ms pause after each write keeps each write a separate arrival on
                    // the client side.
                    Action<string> send = text => { byte[] b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); Thread.Sleep(1500); };
                    send("READY\r\n");
                    string status = Reply("STATUS", "busy");
                    // The status frame is cut at 30 characters, mid-element, so the interface must
                    // hold the partial text until the rest arrives.
                    send(status.Substring(0, 30));
                    send(status.Substring(30));
                    // Two frames in one write must still be reported as two replies.
                    send(Reply("STATUS", "ready") + Reply("PRINT", "done"));
                    // Keeps the connection open while the client reads the last frames.
                    Thread.Sleep(2000);
                }
            });
            server.Start();
            List<string> replies = new List<string>();
            Machine_Interface mi = new Machine_Interface(true, "127.0.0.6");
            // The list is locked both here and in the wait predicate because the handler may run
            // on another thread than the test.
            mi.Reply += (executed, sender, message) => { lock (replies) replies.Add(sender + " " + message); };
            try
            {
                mi.Connect();
                // Waits up to 10000 ms for four replies; on timeout the message lists what did
                // arrive.
                Assert.True(Harness.WaitFor(() => { lock (replies) return replies.Count >= 4; }, 10000), string.Join(", ", replies));
                // READY is reported as "Connect" with an empty message, and the split busy status
                // appears only once.
                Assert.Equal(new[] { "Connect ", "Status busy", "Status ready", "Print done" }, replies);
            }
            finally
            {
                // Join waits for the server thread to finish its script before the listener is
                // stopped.
                mi.Disconnect();
                server.Join();
                listener.Stop();
            }
        }

        [Fact]
        public void PauseStopsAfterTheCurrentCardAndAsksTheOperator()
        {
            string dir = Harness.NewFolder();
            Machine machine = new Machine(IPAddress.Parse(Ip), Path.Combine(dir, "machine"));
            machine.Start();
            try
            {
                Cards(dir, "d", "p1.png", "p2.png");
                Harness h = new Harness();
                ICustomCommand commands = (ICustomCommand)h.Control;
                List<object> buttons = new List<object>();
                List<string> asked = new List<string>();
                List<string> enabled = new List<string>();
                // Records the Pause button's enabled flag each time the module reports button
                // states.
                commands.onEventEnabledButtons += info => enabled.Add(((Dictionary<string, string>)info)["MIVOVIAPrint.Pause"]);
                // When the status text reaches the first card, the pause command is sent from
                // inside the text event.
                h.Control.onEventSetText += (id, text, textError, color) =>
                {
                    if (text == "Карта №1")
                        commands.SetCustomCommand((int)DP_MIVOVIAPrint.CustomCommand.EVENT_COMMAND_5);
                };
                // Answering the pause prompt with EVENT_COMMAND_2 lets the run go on to the second
                // card.
                commands.onEventCustomCommand += info =>
                {
                    asked.Add(((Dictionary<string, string>)info)["MSG"]);
                    commands.SetCustomCommand((int)DP_MIVOVIAPrint.CustomCommand.EVENT_COMMAND_2);
                };
                string err;
                h.Control.Init(Harness.Settings(Module(dir)), out err);
                // Called after Init; the single button's Tag is the same command the text handler
                // sends.
                commands.GetCustomButtons(buttons);
                Assert.Equal((int)DP_MIVOVIAPrint.CustomCommand.EVENT_COMMAND_5, ((System.Windows.Forms.ToolStripItem)Assert.Single(buttons)).Tag);
                h.Control.Run(out err);

                Assert.Equal("Пауза", Assert.Single(asked));
                // Both cards are printed, so the pause took effect only after the current card
                // finished.
                Assert.Equal(2, Directory.GetDirectories(Path.Combine(dir, "machine", "printed")).Length);
                Assert.Equal(new[] { "Enabled:true", "Enabled:false" }, enabled);
            }
            finally
            {
                machine.Stop();
            }
        }

        [Fact]
        public void AMissingJobTemplateStopsInit()
        {
            string dir = Harness.NewFolder();
            // The module block is built before the delete because Module itself copies the
            // template.
            string module = Module(dir);
            File.Delete(Path.Combine(dir, "jobs", "Tmpl", "job.xml"));
            Harness h = new Harness();
            string err;
            h.Control.Init(Harness.Settings(module), out err);
            // The Init return code is not checked; the log must name the missing job.xml.
            Assert.Contains("job.xml", h.AllText);
        }

        [Fact]
        public void MachineInterfaceReportsDisplaysAndReadsItsConfiguration()
        {
            string dir = Harness.NewFolder();
            Machine machine = new Machine(IPAddress.Parse(Ip), Path.Combine(dir, "machine"));
            machine.Start();
            try
            {
                // Created with false, unlike the event-mode test, and its calls return their
                // results directly.
                Machine_Interface mi = new Machine_Interface(false, Ip);
                mi.Connect();
                Machine_Configuration config = new Machine_Configuration();
                config.Template = "T1";
                config.Layout_Sources = Machine_Configuration.Sources.Integrated_Printer;
                mi.LoadConfiguration(config);
                // The emulator stores the loaded configuration in Jobs/Param.xml with the source
                // written as INTEGRATED_PRINTER.
                Assert.Contains("<Source>INTEGRATED_PRINTER</Source>", File.ReadAllText(Path.Combine(dir, "machine", "Jobs", "Param.xml")));
                Assert.Equal("T1", mi.GetConfiguration().Template);
                Assert.Equal("Ok", mi.Report());
                mi.Display("Привет");
                File.WriteAllText(Path.Combine(dir, "front.xlp"), "front");
                // The local front.xlp must arrive as Jobs/T2/Front.xlp on the emulator.
                Assert.Equal("OK", mi.LoadTemplate("T2", Path.Combine(dir, "front.xlp")));
                Assert.Equal("front", File.ReadAllText(Path.Combine(dir, "machine", "Jobs", "T2", "Front.xlp")));
                Assert.Contains("DISPLAY P1=Привет", machine.Journal.ToString());
                // Disconnect stays inside try, so the emulator is still stopped if it throws.
                mi.Disconnect();
            }
            finally
            {
                machine.Stop();
            }
        }
    }
}
