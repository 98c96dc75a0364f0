/*
 * Tests the text-to-Excel module, loaded from its DLL by class name, both through the Harness
 * control that reads module settings and directly through IDataProcessing.Init and Run. Module
 * builds the settings XML for one module that points at dir\in and dir\out with Move as the input
 * file action. ReadRows reads back the first sheet of an .xls workbook with NPOI so each row can
 * be compared as its cells joined by '|'. The cases cover a normal conversion, files named by the
 * caller, a file that fails, a module that fails Init, and the end-of-file action helper.
 */
namespace Tests
{
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using ServiceInterfaces;
    using Xunit;

    /// <summary>Module 008, loaded by name from DPService.xml-style settings.</summary>
    public class TxtToExcelTests
    {
        /// <summary>
        /// extra is inserted inside Common after InputFileAction, so callers add settings such as
        /// OnlyCurrentFiles or Delimiter there.
        /// </summary>
        public static string Module(string dir, string extra = "", string title = "Текст в Excel")
        {
            return "<Module><Title>" + title + "</Title><Dll>DPTxtToExcelConverter.dll</Dll>" +
                   "<Class>DP_TxtToExcelConverter.TxtToExcelConverter</Class><Settings><Common>" +
                   "<PathIn>" + Path.Combine(dir, "in") + "</PathIn><PathOut>" + Path.Combine(dir, "out") + "</PathOut>" +
                   "<InputFileAction>Move</InputFileAction>" + extra + "</Common></Settings></Module>";
        }

        public static List<string> ReadRows(string xls)
        {
            List<string> rows = new List<string>();
            using (FileStream fs = File.OpenRead(xls))
            {
                ISheet sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                // LastRowNum is the zero-based index of the last row, hence the <= bound; every
                // row up to it must exist for GetRow to return a row.
                for (int r = 0; r <= sheet.LastRowNum; r++)
                {
                    List<string> cells = new List<string>();
                    // Cells are read as strings, so an input value such as 001 must come back as
                    // text with its leading zeros kept, as the first test expects.
                    foreach (ICell cell in sheet.GetRow(r).Cells) cells.Add(cell.StringCellValue);
                    rows.Add(string.Join("|", cells));
                }
            }
            return rows;
        }

        [Fact]
        public void ConvertsEachTextFileOfPathInToAWorkbookAndMovesTheInput()
        {
            string dir = Harness.NewFolder();
            Harness.WriteCp1251(Path.Combine(dir, "in", "log.txt"), "ФИО;Номер\r\nИванов И.И.;001\r\n");
            Harness h = new Harness();
            string err;
            // The ';' delimiter splits each line into two cells; Init returns 0 when the module is
            // set up.
            Assert.Equal(0, h.Control.Init(Harness.Settings(Module(dir, "<Delimiter>;</Delimiter><OnlyCurrentFiles>false</OnlyCurrentFiles>")), out err));

            Assert.Equal(0u, h.Control.Run(out err));

            Assert.Equal(new[] { "ФИО|Номер", "Иванов И.И.|001" }, ReadRows(Path.Combine(dir, "out", "log.xls")));
            // With InputFileAction Move, a converted input ends up under in\Save.
            Assert.True(File.Exists(Path.Combine(dir, "in", "Save", "log.txt")));
            Assert.Contains("Обработано 1 файлов, из них с ошибками 0", h.AllText);
            // The last icon state reported during the run must be Ended.
            Assert.Equal(DPStateProcessing.Ended, h.Icons[h.Icons.Count - 1]);
        }

        [Fact]
        public void CurrentFilesComeFromExLogFiles()
        {
            string dir = Harness.NewFolder();
            string file = Path.Combine(dir, "exlog.txt");
            Harness.WriteCp1251(file, "a\tb\r\n");
            Harness.WriteCp1251(Path.Combine(dir, "in", "other.txt"), "x\r\n");
            // The module is loaded directly, without Harness, and its settings have no
            // InputFileAction, which the last assertion shows leaves the input file in place.
            IDataProcessing module = CommonFunctions.LoadDllProcessingModule("DPTxtToExcelConverter.dll", "DP_TxtToExcelConverter.TxtToExcelConverter");
            XmlDocument settings = new XmlDocument();
            settings.LoadXml("<MetaData><Settings><Common><PathIn>" + Path.Combine(dir, "in") + "</PathIn><PathOut>" + Path.Combine(dir, "out") +
                             "</PathOut></Common></Settings></MetaData>");
            string err;
            Assert.Equal(0u, module.Init(settings, out err));
            List<string> texts = new List<string>();
            module.onEventSetText += (id, text, textError, color) => texts.Add(text);

            // With an empty parameter dictionary and no OnlyCurrentFiles setting, the module
            // reports no files even though in holds other.txt.
            Assert.Equal(0u, module.Run(new Dictionary<string, object>(), settings, out err));
            Assert.Contains("Нет файлов для обработки.", texts);

            // EXLOGFILES supplies the file list, so only exlog.txt, which lies outside in, is
            // converted.
            Assert.Equal(0u, module.Run(new Dictionary<string, object> { { "EXLOGFILES", new List<string> { file } } }, settings, out err));
            Assert.Equal(new[] { "a|b" }, ReadRows(Path.Combine(dir, "out", "exlog.xls")));
            Assert.False(File.Exists(Path.Combine(dir, "out", "other.xls")));
            Assert.True(File.Exists(file), "InputFileAction None leaves the file");
        }

        [Fact]
        public void AFileThatFailsIsCountedAndMovedToError()
        {
            string dir = Harness.NewFolder();
            Harness.WriteCp1251(Path.Combine(dir, "in", "bad.txt"), "a\tb\r\n");
            // A directory where bad.xls should be written makes writing the workbook fail.
            Directory.CreateDirectory(Path.Combine(dir, "out", "bad.xls"));
            Harness h = new Harness();
            string err;
            // OnlyCurrentFiles is given in upper case here and still takes effect, since bad.txt
            // is picked up from in.
            h.Control.Init(Harness.Settings(Module(dir, "<OnlyCurrentFiles>FALSE</OnlyCurrentFiles>")), out err);

            // Run still returns 0 when a file fails; the failure shows only in the error count and
            // the Error folder.
            Assert.Equal(0u, h.Control.Run(out err));

            Assert.True(File.Exists(Path.Combine(dir, "in", "Error", "bad.txt")));
            Assert.Contains("Обработано 1 файлов, из них с ошибками 1", h.AllText);
        }

        [Fact]
        public void AModuleThatFailsInitIsReportedAndKeptAndAutoRunFalseIsSkipped()
        {
            string dir = Harness.NewFolder();
            Harness.WriteCp1251(Path.Combine(dir, "in", "skip.txt"), "a\r\n");
            Harness h = new Harness();
            string err;
            // The first module has an empty PathIn, yet Init still returns 0 and only reports the
            // problem; the second module gets AutoRun FALSE inserted just before its Settings.
            int ret = h.Control.Init(Harness.Settings(
                "<Module><Title>Пустой</Title><Dll>DPTxtToExcelConverter.dll</Dll><Class>DP_TxtToExcelConverter.TxtToExcelConverter</Class>" +
                "<Settings><Common><PathIn></PathIn><PathOut>" + Path.Combine(dir, "out") + "</PathOut></Common></Settings></Module>" +
                Module(dir, "<OnlyCurrentFiles>False</OnlyCurrentFiles>", "Выключен").Replace("<Settings>", "<AutoRun>FALSE</AutoRun><Settings>")), out err);
            Assert.Equal(0, ret);
            Assert.Contains("Модуль 'Пустой' : Не задан каталог входных файлов", h.AllText);

            Assert.Equal(0u, h.Control.Run(out err));

            // The module that failed Init is kept and still runs, reporting no files, while the
            // AutoRun FALSE module produces no text at all.
            Assert.Contains("Пустой\nНет файлов для обработки.", h.AllText);
            Assert.DoesNotContain("Выключен", h.AllText);
            Assert.False(File.Exists(Path.Combine(dir, "out", "skip.xls")));
        }

        [Fact]
        public void EndPersoFileActionMovesOrDeletesByOutcome()
        {
            string dir = Harness.NewFolder();
            string ok = Path.Combine(dir, "in", "ok.txt"), bad = Path.Combine(dir, "in", "bad.txt");
            File.WriteAllText(ok, "1");
            File.WriteAllText(bad, "2");

            // The third argument marks the file as failed: with DeleteOKMoveError a success is
            // deleted and a failure is moved to in\Error.
            CommonFunctions.EndPersoFileAction(InputFileLoadAction.DeleteOKMoveError, ok, false, false);
            CommonFunctions.EndPersoFileAction(InputFileLoadAction.DeleteOKMoveError, bad, true, false);
            Assert.False(File.Exists(ok));
            Assert.True(File.Exists(Path.Combine(dir, "in", "Error", "bad.txt")));

            File.WriteAllText(ok, "1");
            CommonFunctions.EndPersoFileAction(InputFileLoadAction.MoveError, ok, false, false);
            Assert.True(File.Exists(ok), "MoveError leaves a success where it is");
        }
    }
}
