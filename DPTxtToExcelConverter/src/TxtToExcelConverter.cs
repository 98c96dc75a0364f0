/*
 * Converts delimited text files into Excel 97-2003 workbooks through Excel COM automation, as a
 * plug-in behind IDataProcessing. Init must run before Run: it reads the input and output folders,
 * file mask, delimiter, input-file action and file-source mode from the settings XML into fields
 * that Run then uses. Run takes its file list either from the caller's EXLOGFILES parameter or
 * from a directory scan. For each file it starts a fresh Excel instance, opens the text, auto-fits
 * columns A to K, saves an .xls with the same base name into the output folder and passes the
 * source file to the configured action. Messages go out through the text event, and the break
 * event is polled between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ServiceInterfaces;
using System.Drawing;
using Microsoft.Office.Interop.Excel;

namespace DP_TxtToExcelConverter
    {
    public class TxtToExcelConverter : IDataProcessing
        {
        #region реквизиты
        /// <summary>
        /// After Init both folder fields end with a backslash, so Run builds output names by plain
        /// concatenation.
        /// </summary>
        public string				pathIn				            = "";
        public string				pathOut				            = "";
        /// <summary>
        /// Used only when OnlyCurrentFiles is false and Run scans pathIn itself.
        /// </summary>
        private string              SearchPattern                   = "*.txt";
        /// <summary>
        /// Passed to CommonFunctions.EndPersoFileAction for every attempted file, whether it
        /// converted or failed.
        /// </summary>
        public InputFileLoadAction  inputFileActionD                = InputFileLoadAction.Delete;
        /// <summary>
        /// Only its first character is checked in Run, and that check picks between Excel's Tab
        /// flag and its Other/OtherChar pair.
        /// </summary>
        private string              Delimiter                       = "\t";
        /// <summary>
        /// True means Run converts only the files the caller passes in EXLOGFILES. False means it
        /// converts everything in pathIn matching SearchPattern.
        /// </summary>
        private bool                bOnlyCurrentFiles               = true;
        #endregion реквизиты


        #region вывод сообщений
        /// <summary>
        /// Raises onEventSetText as an add-log message and does nothing when no handler is
        /// attached. The second overload also passes a colour, which Run uses for green success and
        /// red error lines.
        /// </summary>
        private void SetLog(string text, string textError)
            {
            if (onEventSetText != null)
                onEventSetText((int)TypeMessage.TM_AddLog, text, textError, null);
            }
        private void SetLog(string text, string textError, Object color)
            {
            if (onEventSetText != null)
                onEventSetText((int)TypeMessage.TM_AddLog, text, textError, color);
            }
        #endregion вывод сообщений

        #region вспомогательные функции
        // инициализация пути 
        private string InitPath(XmlDocument docIni, string xpath, string text)
            {
            // Reads the folder from the node, strips one trailing backslash and resolves a
            // relative path against the running assembly's folder. It creates the folder, then
            // returns it with a backslash appended. For example, "Out\" becomes "Out", then
            // "<assembly folder>\Out", and is returned as "<assembly folder>\Out\".
            XmlNode nd = null;
            string path = "";
            nd = docIni.DocumentElement.SelectSingleNode(xpath);
            // A missing or blank node is fatal, and the exception reaches Init's catch, which
            // turns it into error code 9020.
            if (nd == null || nd.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан каталог " + text);
            path = nd.InnerText.Trim();
            if (path[path.Length - 1] == '\\') path = path.Remove(path.Length - 1);
            if (!Path.IsPathRooted(path))
                path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + path;
            Directory.CreateDirectory(path);
            path = path + "\\";
            return path;
            }
        #endregion вспомогательные функции


        #region интерфейс IDataProcessing
        #region IDataProcessing.доп.события
        /// <summary>
        /// Field-like events: their add and remove are thread-safe, so subscribing from several
        /// threads loses no handler.
        /// </summary>
        public event EventSetText onEventSetText;

        public event EventSetProgress onEventSetProgress;

        public event EventBreakService onEventBreakService;
        #endregion IDataProcessing.доп.события

        #region инициализация
        /// <summary>
        /// Returns 0 on success, or 9020 with errMessage set to the first exception's text. PathOut
        /// is read before PathIn, so a missing output folder stops Init before the input folder is
        /// checked or created.
        /// </summary>
        public uint Init(XmlDocument docSettings, out string errMessage)
            {
            errMessage = "";
            uint ret = 0;
            string txt = "";
            try
                {
                if (docSettings == null || docSettings.DocumentElement == null)
                    throw new Exception("Не заданы настройки.");

                XmlNode nd = null;

                #region инициализация переменных
                // выходной каталог
        		this.pathOut = InitPath(docSettings, "Settings/Common/PathOut", "выходных файлов");
                // входной каталог
                this.pathIn = InitPath(docSettings, "Settings/Common/PathIn", "входных файлов");

                this.SearchPattern = "*.txt";
                nd = docSettings.DocumentElement.SelectSingleNode("Settings/Common/SearchPattern");
                if (nd != null && nd.InnerText.Trim().Length > 0) SearchPattern = nd.InnerText.Trim();

                // With no InputFileAction node, "None" is parsed, so that enum name must exist or
                // Init fails; the Delete default only lasts until Enum.Parse returns, because
                // a parse failure throws.
                txt = "None";
                nd = docSettings.DocumentElement.SelectSingleNode("Settings/Common/InputFileAction");
                if (nd != null && nd.InnerText.Trim().Length > 0) txt = nd.InnerText.Trim();
                this.inputFileActionD = InputFileLoadAction.Delete;
                try
                    {
                    this.inputFileActionD = (InputFileLoadAction)Enum.Parse(typeof(InputFileLoadAction), txt);
                    }
                catch
                    {
                    throw new Exception("Неизвестное значение для InputFileAction : " + txt);
                    }

                this.Delimiter = "\t";
                nd = docSettings.DocumentElement.SelectSingleNode("Settings/Common/Delimiter");
                // A value that is blank after trimming keeps the tab default, so a single space
                // cannot be set as the delimiter through this node.
                if (nd != null && nd.InnerText.Trim().Length > 0) Delimiter = nd.InnerText.Trim();
                // Turns the two-character text backslash-t from the XML into a real tab, so a
                // settings value of \t selects Excel's Tab option.
                Delimiter = Delimiter.Replace("\\t", "\t");

                this.bOnlyCurrentFiles = true;
                nd = docSettings.DocumentElement.SelectSingleNode("Settings/Common/OnlyCurrentFiles");
                // Only a case-insensitive "FALSE" switches to directory scanning, and any other
                // text keeps the EXLOGFILES mode.
                if (nd != null && nd.InnerText.Trim().ToUpper() == "FALSE") this.bOnlyCurrentFiles = false;
                #endregion инициализация переменных
                }
            catch (Exception exc)
                {
                if (errMessage.Length <= 0) errMessage = exc.Message;
                if (ret == 0) ret = 9020;
                }
            return ret;
            }

        /// <summary>
        /// Supplies no settings editor and reports no error.
        /// </summary>
        public IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage)
            {
            errMessage = "";
            return null;
            }
        #endregion инициализация

        #region выполнение
        /// <summary>
        /// Returns 0 when it finishes, including when there is nothing to convert. A failure on one
        /// file is logged and counted, and the loop moves on to the next file. The run stops with
        /// code 9008 only when the break event asks for it or an error occurs outside the per-file
        /// block.
        /// </summary>
        public uint Run(Dictionary<String, Object> listParameters, XmlDocument docSettings, out string errMessage)
            {
            errMessage = "";
            uint ret = 0;

            string[] fname = null;
            int i, j;
            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range rg = null;
            Object miss = Missing.Value;
            string oname = "";
            bool fok = true;

            List<String> listF = null;
            Microsoft.Office.Interop.Excel.Application exl = null;
            try
                {
                #region получаем список файлов
                i = 0;
                j = 0;
                fname = null;
                if (bOnlyCurrentFiles)
                    {
                    if (!listParameters.ContainsKey("EXLOGFILES"))
                        {
                        SetLog("Нет файлов для обработки.", "");
                        return 0;
                        }
                    // The parameter must be a List<String> of full file paths. Any other type
                    // throws an InvalidCastException, which ends the run with 9008.
                    listF = (List<String>)listParameters["EXLOGFILES"];
                    if (listF.Count <= 0)
                        {
                        SetLog("Нет файлов для обработки", "");
                        return 0;
                        }
                    fname = listF.ToArray();
                    }
                else
                    fname = Directory.GetFiles(pathIn, SearchPattern);

                if (fname.Length <= 0)
                    {
                    SetLog("Нет файлов для обработки", "");
                    return 0;
                    }
                #endregion получаем список файлов

                #region обрабатываем файлы
                foreach (string f in fname)
                    {
                    fok = true;
                    // Pumps the UI message queue so the host stays responsive and a break request
                    // can arrive between files.
                    System.Windows.Forms.Application.DoEvents();
                    if (onEventBreakService != null && onEventBreakService(this))
                        throw new Exception("Прервано пользователем!");

                    ws = null;
                    rg = null;
                    oname = "";
                    exl = null;
                    try
                        {
                        SetLog("Обработка файла " + f, "");

                        // A new Excel process is started per file and quit in finally, so no
                        // workbook state carries over from one file to the next.
                        exl = new Microsoft.Office.Interop.Excel.Application();
                        exl.DisplayAlerts = false;
                        exl.ScreenUpdating = false;
                        // The Origin argument is the Windows-1251 code page. With a tab delimiter
                        // only Tab is set. Otherwise Other is set and the whole Delimiter string
                        // goes as OtherChar.
                        exl.Workbooks.OpenText(f,
                                                "1251", // Origin
                                                miss, // StartRow
                                                XlTextParsingType.xlDelimited, // DataType = xlDelimited
                                                XlTextQualifier.xlTextQualifierNone, // TextQualifier = xlTextQualifierNone
                                                false, // ConsecutiveDelimiter = False
                                                Delimiter[0] == '\t' ? true : false, // Tab
                                                miss, // Semicolon = False
                                                miss, // Comma = False
                                                miss, // Space = False
                                                Delimiter[0] == '\t' ? miss : true, // Other
                                                Delimiter[0] == '\t' ? miss : Delimiter, // OtherChar
                                                miss, // FieldInfo
                                                miss, // TextVisualLayout
                                                miss, // DecimalSeparator
                                                miss, // ThousandsSeparator
                                                miss, // TrailingMinusNumbers
                                                true); // Local = True
                        // The fresh instance has opened only this text file, so workbook 1, sheet
                        // 1 holds its parsed data.
                        ws = (Worksheet)exl.Workbooks[1].Sheets[1];
                        rg = (Range)ws.Columns["A:K", miss];
                        rg.AutoFit();
                        exl.DisplayAlerts = false;
                        // Files that differ only by extension map to the same .xls name in
                        // pathOut.
                        oname = pathOut + Path.GetFileNameWithoutExtension(f) + ".xls";
                        exl.Workbooks[1].Saved = true;
                        exl.Workbooks[1].SaveAs(oname,
                                                XlFileFormat.xlExcel8,
                                                miss, // Password
                                                miss, // WriteResPassword
                                                miss, // ReadOnlyRecommended
                                                miss, // CreateBackup
                                                XlSaveAsAccessMode.xlExclusive, //AccessMode = xlExclusive
                                                miss, // ConflictResolution
                                                true, // AddToMru = True
                                                "1251", // TextCodepage =  1251 - Cyrillic (Windows)
                                                true, // TextVisualLayout
                                                false);// Local = False
                        exl.Workbooks[1].Close();
                        SetLog("Файл " + oname + " записан.", "", Color.Green);
                        }
                    catch (Exception exc)
                        {
                        fok = false;
                        j ++;
                        SetLog("", exc.Message, Color.Red);
                        }
                    finally
                        {
                        // i counts every file attempted and j counts those that failed. Both feed
                        // the summary line after the loop.
                        i++;
                        if (exl != null)
                            {
                            exl.ScreenUpdating = true;
                            exl.Quit();
                            // Each COM wrapper is then released so the Excel process can exit
                            // after Quit.
                            System.GC.Collect();

                            // we need to do the releasing to avoid the sometimes orphaned Excel.exe process hanging around after we have quit our application
                            if (rg != null && Marshal.IsComObject(rg)) { Marshal.FinalReleaseComObject(rg); rg = null; }
                            if (ws != null && Marshal.IsComObject(ws)) { Marshal.FinalReleaseComObject(ws); ws = null; }
                            if (Marshal.IsComObject(exl.Workbooks)) Marshal.FinalReleaseComObject(exl.Workbooks);
                            if (Marshal.IsComObject(exl)) Marshal.FinalReleaseComObject(exl);
                            exl = null;
                            System.Windows.Forms.Application.DoEvents();
                            }

                        // The third argument is true when this file's conversion threw.
                        CommonFunctions.EndPersoFileAction(inputFileActionD, f, !fok, false);
                        }
                    }
                #endregion обрабатываем файлы

                // Logged only when the loop ends without a break request or an outer error.
                SetLog("Обработано "+i.ToString()+" файлов, из них с ошибками "+j.ToString() , "");
                }
            catch (Exception exc)
                {
                if (errMessage.Length <= 0) errMessage = exc.Message;
                if (ret == 0) ret = 9008;
                }
            return ret;
            }
        #endregion выполнение
        #endregion интерфейс IDataProcessing
        }
    }
