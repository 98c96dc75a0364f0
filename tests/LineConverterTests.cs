/*
 * Runs the line converter module through Harness.Run with settings XML built by Dir and Module,
 * then checks the files left in out and where each input file ends up. Dir describes one working
 * directory with its payment-system key and the Move action, and Module wraps one or more of them
 * with a fixed PathOut, the example rules, a *.txt search pattern and an external key file. Each
 * test uses its own folder from Harness.NewFolder and writes into its in subfolder without
 * creating it.
 */
namespace Tests
{
    using System.IO;
    using System.Text;
    using Xunit;

    /// <summary>Module 005 on the example's rules, loaded by ProcessingControl.</summary>
    public class LineConverterTests
    {
        /// <summary>
        /// Resolved two levels above the test binary folder, so the example files must sit at that
        /// place relative to the build output.
        /// </summary>
        static readonly string Example = Path.GetFullPath(Path.Combine(Harness.BinDir, "..", "..", "example", "005"));

        static string Dir(string path, string system)
        {
            return "<Dir><Path>" + path + "</Path><PaymentSystem>" + system + "</PaymentSystem><InputFileAction>Move</InputFileAction></Dir>";
        }

        /// <summary>
        /// extra is spliced into Settings right after SearchPattern. ProcessingFormats has an empty
        /// FindData, so each file's key comes from its directory's PaymentSystem.
        /// </summary>
        static string Module(string dir, string dirs, string extra = "")
        {
            return "<Module><Title>Строки</Title><Dll>DPLineConverter.dll</Dll><Class>DP_LineConverter.LineConverter</Class><Settings>" +
                   "<WorkingDirectories>" + dirs + "</WorkingDirectories><PathOut>" + Path.Combine(dir, "out") + "</PathOut>" +
                   "<PathSettings>" + Path.Combine(Example, "rules") + "</PathSettings><SearchPattern>*.txt</SearchPattern>" + extra +
                   "<ProcessingFormats><Format><FindData/><ExternalFile><File>" + Path.Combine(Example, "external.xml") +
                   "</File><SettingsPath>PaymentSystem/Settings</SettingsPath></ExternalFile></Format></ProcessingFormats></Settings></Module>";
        }



        [Fact]
        public void LinesAreConvertedByIndexAndPositionIntoOutputAndPinFiles()
        {
            string dir = Harness.NewFolder();
            File.Copy(Path.Combine(Example, "requests", "cards1.txt"), Path.Combine(dir, "in", "cards1.txt"));
            Directory.CreateDirectory(Path.Combine(dir, "mir"));
            // This directory's key has no entry in the external file, so its file should end in
            // Error with the key message while the first directory still succeeds.
            File.WriteAllText(Path.Combine(dir, "mir", "m.txt"), "2200000000000001;X;20300101;1\r\n");

            Harness h = Harness.Run(Module(dir, Dir(Path.Combine(dir, "in"), "VISA") + Dir(Path.Combine(dir, "mir"), "MIR")));

            // Both input lines go to one output named from the key, and their PINs go to a
            // separate .pin file.
            Assert.Equal("4111111111111111|IVANOV IVAN    |2812|5A084111111111111111|06411111\n" +
                         "5500000000000004|PETROV PETR    |2906|5A085500000000000004|06550000\n", Harness.Read(Path.Combine(dir, "out", "VISA_cards.txt")));
            Assert.Equal("4111111111111111|1234\n5500000000000004|5678\n", Harness.Read(Path.Combine(dir, "out", "VISA_cards.pin")));
            Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "cards1.txt")));
            Assert.Contains("Не найдено значение ключа : PaymentSystem[@Value='MIR']", h.AllText);
            Assert.True(File.Exists(Path.Combine(dir, "mir", "Error", "m.txt")));
        }

        [Fact]
        public void AFailingFileLosesItsPartialOutputsAndBeforeOpenRootReachesTheActions()
        {
            string dir = Harness.NewFolder();
            File.WriteAllText(Path.Combine(dir, "in", "short.txt"), "4111111111111111;IVANOV\r\n");
            Harness h = Harness.Run(Module(dir, Dir(Path.Combine(dir, "in"), "VISA")));
            // A line with only two fields fails on Expiry, and no output or .pin file from that
            // run is left in out.
            Assert.Contains("Поле 'Expiry' : Не заданы данные для поля 'Expiry'", h.AllText);
            Assert.False(File.Exists(Path.Combine(dir, "out", "VISA_cards.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "out", "VISA_cards.pin")));

            File.Copy(Path.Combine(Example, "requests", "cards1.txt"), Path.Combine(dir, "in", "cards1.txt"));
            Harness.Run(Module(dir, Dir(Path.Combine(dir, "in"), "VISA"),
                "<AdditionalActions><Dll>NormeNo.dll</Dll><Class>NormeNo.Actions</Class></AdditionalActions><Actions><Action Name=\"BEFOREOPENROOT\"/></Actions>"));
            // The file moved to Error now starts with an XMLData document instead of the original
            // text lines, which shows that the BEFOREOPENROOT action was reached.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1251\"?>\n<XMLData>", Harness.Read(Path.Combine(dir, "in", "Error", "cards1.txt")));
        }
    }
}
