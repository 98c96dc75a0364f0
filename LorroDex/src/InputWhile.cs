/*
 * Reads an XML input document record by record and routes each record to a cached converter that
 * writes the data, PIN and ExLog output files. For each node matched by ff.xpathParent, a copy of
 * FindFormat picks a settings key, and SetNewConverter builds the converter for that key on first
 * use and stores it in listConverters. Output writers live in static dictionaries on ParseData,
 * keyed by file path, so converters that name the same path share one writer, and with
 * bUnionInputFiles set the writers stay open across several ParseXml calls until SetEnd closes
 * them. Failed records go to a Detail log and, when enabled, to an XmlError copy of the document.
 * A critical failure rethrows, and the finally block then closes and deletes the outputs.
 * RunAction needs ParseXml to have run first, because that call sets the action module and the
 * document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using ServiceInterfaces;
using System.IO;
using System.Reflection;

namespace LorroDex
{
    public class InputWhile
    {
        /// <summary>
        /// Raised by SetLog; the same handler is also attached to each converter's onSetLog and to
        /// the action module's text events.
        /// </summary>
        public event EventSetLog onSetLog;

        /// <summary>
        /// Polled before every record; a true result throws with bCErr set and pData null, which
        /// the record catch rethrows, so the whole file is aborted and its outputs deleted.
        /// </summary>
        public event EventBreakService onEventBreakService;


        /// <summary>
        /// Keyed by the settings key returned from FindFormat.GetFileSettings; ParseXml empties it
        /// at the start of each file unless bUnionInputFiles is set.
        /// </summary>
        public Dictionary<string, ParseData> listConverters = new Dictionary<string, ParseData>();
        private string fileIn = "";
        private string pathSettings = "";
        private string pathOut = "";
        private string pathOutPin = "";
        private string pathTemplates = "";
        private string nameInclude = "";
        protected InputFileLoadAction inputFileLoadAction = InputFileLoadAction.Append;
        protected Dictionary<string, object> listActions = new Dictionary<string, object>();
        /// <summary>
        /// Holds the dictionary passed to the most recent RunAction call.
        /// </summary>
        public Dictionary<string, object> listParameters;
        private IAdditionalActions addActions;
        /// <summary>
        /// Input document from the last ParseXml; RunAction passes its root element to the action
        /// module.
        /// </summary>
        private XmlDocument doc;
        private int WarningLevel;
        /// <summary>
        /// Passed as the append flag when output writers are opened; when true, ParseXml keeps
        /// converters and open writers between input files instead of closing them.
        /// </summary>
        public bool bUnionInputFiles;

        /// <summary>
        /// Объект для хранения данных о 1 файле
        /// </summary>
        public class ParseData
        {
            public InputConvert ic; // конвертер
            public int count; //количество записей
            public int countError; //количество ошибочных записей

            public string key = ""; // root-элемент карты
            public string fileSettings = ""; // файл настроек
            public string fileIn = ""; // Входной файл
            public string fileOut = ""; // Выходной файл
            public string fileOutCDP = ""; // Выходной файл CDP
            public InputFileLoadAction FileOutAction = InputFileLoadAction.OverWrite; // Действие при загрузке выходного файла
            /// <summary>
            /// Static, so every InputWhile instance in the process shares it; an entry is created
            /// only the first time a path is seen.
            /// </summary>
            public static Dictionary<string, DataFileStream> listFilesOut = new Dictionary<string, DataFileStream>(); // список всех выходных файлов

            public string filePin = ""; // Выходной файл PIN-кодов
            public static Dictionary<string, DataFileStream> listFilesPin = new Dictionary<string, DataFileStream>(); // список всех выходных файлов PIN

            public string sFileNameData = ""; // Выходной файл Data
            public string sFileNameDataCommon = ""; // Выходной файл Data для подстановок
            public string sPathData = ""; // путь к файлу Data
            public string sPathDataCommon = ""; // путь к файлу Data
            /// <summary>
            /// Code page number for Encoding.GetEncoding.
            /// </summary>
            public int iEncodingData = 1251; // кодировка файла Data
            public int iEncodingDataCommon = 1251; // кодировка файла Data
            public InputFileLoadAction FileDataAction = InputFileLoadAction.OverWrite; // Действие при загрузке Data-файла

            public string sFileNamePin = ""; // Выходной файл Pin
            public string sFileNamePinCommon = ""; // Выходной файл Pin для подстановок
            public string sPathPin = ""; // путь к файлу Pin
            public string sPathPinCommon = ""; // путь к файлу Pin
            public int iEncodingPin = 1251; // кодировка файла Pin
            public int iEncodingPinCommon = 1251; // кодировка файла Pin
            public InputFileLoadAction FilePinAction = InputFileLoadAction.OverWrite; // Действие при загрузке Pin-файла

            public string sFileNameProc = ""; // Выходной файл Proc
            public string sFileNameProcCommon = ""; // Выходной файл Proc для подстановок
            public string sPathProc = ""; // путь к файлу Proc
            public string sPathProcCommon = ""; // путь к файлу Proc
            public int iEncodingProc = 1251; // кодировка файла Proc
            public int iEncodingProcCommon = 1251; // кодировка файла Proc
            public InputFileLoadAction FileProcAction = InputFileLoadAction.OverWrite; // Действие при загрузке Proc-файла

            public string sFileResult = "";    // выходной файл, записываемый по результатам выполнения процедуры
            public string sPathResult = "";
            public int iEncodingResult = 1251;

            public string fileRsp = ""; // файл RESPONSE
            /// <summary>
            /// ParseXml reads the entry for fileRsp in Normal mode and, after a successful run,
            /// saves each document to the path used as its key.
            /// </summary>
            public static Dictionary<string, XmlFileData> listFilesRsp = new Dictionary<string, XmlFileData>(); // список RESPONSE-файлов

            public string sFileNameExLog = ""; // Выходной файл ExLog
            public string sFileNameExLogCommon = ""; // Выходной файл ExLog для подстановок
            public string sPathExLog = ""; // путь к файлу ExLog
            public string sPathExLogCommon = ""; // путь к файлу ExLog
            public int iEncodingExLog = 1251; // кодировка файла ExLog
            public int iEncodingExLogCommon = 1251; // кодировка файла ExLog
            public InputFileLoadAction FileExLogAction = InputFileLoadAction.OverWrite; // Действие при загрузке ExLog-файла
            public static Dictionary<string, DataFileStream> listFilesExLog = new Dictionary<string, DataFileStream>(); // список всех выходных файлов ExLog
        }

        // Объект для хранения данных о 1 файле потока
        public class DataFileStream
        {
            /// <summary>
            /// Set to null once closed, and the closing loops test it before flushing.
            /// </summary>
            public StreamWriter swWriteLine; 
            /// <summary>
            /// Grows by the stream length at each successful ParseXml flush, so in union mode it
            /// adds up across input files.
            /// </summary>
            public long lenFileOut = 0;
            public InputFileLoadAction FileOutAction = InputFileLoadAction.OverWrite; // Действие при загрузке выходного файла
        }

        /// <summary>
        /// Начальная инициализация
        /// </summary>
        public void Init(string nameInclude, string pathTemplates, int WarningLevel, bool bUnionInputFiles,
                         InputFileLoadAction inputFileLoadAction, Dictionary<string, object> listActions)
        {
            this.nameInclude = nameInclude;
            this.pathTemplates = pathTemplates;
            this.WarningLevel = WarningLevel;
            this.bUnionInputFiles = bUnionInputFiles;
            this.inputFileLoadAction = inputFileLoadAction;
            // Stores the caller's dictionary reference as is.
            this.listActions = listActions;
        }

        /// <summary>
        /// Does nothing; writers are closed by ParseXml and SetEnd.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// With no subscriber attached, the message is simply dropped.
        /// </summary>
        public void SetLog(string text, string textError, object color)
        {
            if (onSetLog != null)
            {
                onSetLog(text, textError, color);
            }
        }

        public string FileIn
        {
            // Last input path given to ParseXml.
            get { return fileIn; }
        }

        public XmlDocument DocIn
        {
            get { return doc; }
        }

        //чтение настроек конвертера
        private void SetNewConverter(string key, string fileSettings, XmlNode pNode, FindFormat ff,
                                    IAdditionalActions aa)
        {
            // Builds and caches one converter per settings key: the converter gets its own
            // FindFormat built from ff, is initialised and parses its settings, then fills pData's
            // output names. After that, names read through GetExternalData may override the data
            // and PIN names, and writers are opened for any path not yet in the shared
            // dictionaries.
            ParseData pData = new ParseData();
            pData.key = key;
            pData.fileSettings = fileSettings;
            pData.ic = new InputConvert(new FindFormat(ff), aa);
            pData.ic.Init(nameInclude, pathTemplates, WarningLevel, ff.listKV);
            pData.ic.nsmgr = ff.nsmgr;
            // Removing before adding keeps exactly one SetLog subscription, even if the handler
            // was already attached.
            pData.ic.onSetLog -= SetLog;
            pData.ic.onSetLog += SetLog;
            pData.ic.ParseSettings(fileSettings, pathSettings, ff.listKV,true);

            // окончательное формирование имен выходных файлов
            pData.fileIn = fileIn;

            pData.ic.FindFormat.listKV["KEYVALUE"] = key;
            pData.ic.SetNamesOutFiles(fileIn, pathOut, pathOutPin, pNode, pData);

            string sKey1 = "";
            int i;
            // sKey1 is SourceKey up to its last slash, e.g. "A/B/C" gives "A/B". With no slash, or
            // only a leading one, it stays "" and the lookups become "/FileOut" and so on.
            i = ff.SourceKey.LastIndexOf('/');
            if (i > 0)
            {
                sKey1 = ff.SourceKey.Substring(0, i);
            }

            string sTmp1 = "";
            string sDataSTD = "";
            string sPathSTD = "";

            // формирование имени файла данных (в котором находятся PARTICIPANT)
            sDataSTD = "";
            // A failing lookup is swallowed and leaves the value "", so CreatePath falls back to
            // the name the converter already built.
            try
            {
                sDataSTD = ff.GetExternalData(sKey1 + "/FileOut", out sTmp1);
            }
            catch { }

            sPathSTD = "";
            try
            {
                sPathSTD = ff.GetExternalData(sKey1 + "/PathOut", out sTmp1);
            }
            catch { }
            // The combined path replaces fileOut only when it is non-empty; if path, name and
            // fileOut are all empty, fileOut stays unchanged.
            sDataSTD = CreatePath(sPathSTD, sDataSTD, pData.fileOut);
            if (sDataSTD.Length > 0)
            {
                pData.fileOut = sDataSTD;
            }

            // PIN names are looked up only when the converter already produced a PIN file name.
            if (pData.filePin.Length > 0)
            {
                // формирование имени файла Pin-кодов
                sDataSTD = "";
                try
                {
                    sDataSTD = ff.GetExternalData(sKey1 + "/FileOutPin", out sTmp1);
                }
                catch { }

                sPathSTD = "";
                try
                {
                    sPathSTD = ff.GetExternalData(sKey1 + "/PathOutPin", out sTmp1);
                }
                catch { }
                sDataSTD = CreatePath(sPathSTD, sDataSTD, pData.filePin);
                if (sDataSTD.Length > 0)
                {
                    pData.filePin = sDataSTD;
                }
            }

            sDataSTD = "";
            try
            {
                sDataSTD = ff.GetExternalData(sKey1 + "/EncodingOut", out sTmp1);
            }
            catch { }

            // sPathSTD is reused here to hold the EncodingOutPin value.
            sPathSTD = "";
            try
            {
                sPathSTD = ff.GetExternalData(sKey1 + "/EncodingOutPin", out sTmp1);
            }
            catch { }

            // An empty, non-numeric or non-positive value gives 1251: "1252" yields 1252, while
            // "abc" and "-5" fall back. The reset is needed because a failed TryParse leaves i at
            // 0.
            i = 1251;
            if (sDataSTD.Length > 0)
            {
                if (!int.TryParse(sDataSTD, out i) || i <= 0)
                {
                    i = 1251;
                }
            }

            int iEncodingName = i;


            // Opened only for a new path, so a later converter with the same fileOut reuses the
            // first writer and its encoding. Without union mode the append flag is false and an
            // existing file is truncated.
            if (!ParseData.listFilesOut.ContainsKey(pData.fileOut))
            {
                DataFileStream dfs = new DataFileStream();
                dfs.swWriteLine = new StreamWriter(pData.fileOut, bUnionInputFiles, Encoding.GetEncoding(iEncodingName));
                dfs.FileOutAction = pData.FileOutAction;
                ParseData.listFilesOut[pData.fileOut] = dfs;
            }


            if (pData.filePin.Length > 0)
            {
                // PIN encoding defaults to the data encoding: EncodingOut "1252" with no
                // EncodingOutPin gives 1252 for both.
                i = iEncodingName;
                if (sPathSTD.Length > 0)
                {
                    if (!int.TryParse(sPathSTD, out i) || i <= 0)
                    {
                        i = iEncodingName;
                    }
                }

                if (!ParseData.listFilesPin.ContainsKey(pData.filePin))
                {
                    DataFileStream dfs = new DataFileStream();
                    dfs.swWriteLine = new StreamWriter(pData.filePin, bUnionInputFiles, Encoding.GetEncoding(i));
                    dfs.FileOutAction = pData.FileOutAction;
                    ParseData.listFilesPin[pData.filePin] = dfs;
                }
            }

            // Both ExLog names must be set, but the writer is keyed and opened by sFileNameExLog
            // using the converter's iEncodingExLog.
            if (pData.sFileNameExLog.Length > 0 && pData.sFileNameExLogCommon.Length > 0)
            {
                if (!ParseData.listFilesExLog.ContainsKey(pData.sFileNameExLog))
                {
                    DataFileStream dfs = new DataFileStream();
                    dfs.swWriteLine = new StreamWriter(pData.sFileNameExLog, bUnionInputFiles, Encoding.GetEncoding(pData.iEncodingExLog));
                    dfs.FileOutAction = pData.FileExLogAction;
                    ParseData.listFilesExLog[pData.sFileNameExLog] = dfs;
                }
            }



            // ParseXml reads this entry right after the call, using the same key.
            listConverters[key] = pData;

        }

        // Формирование имени файла
        public static string CreatePath(string sP, string sF, string sFS)
        {
            // Joins a folder and a file name into a full path and creates the folder. Example: sP
            // "C:\Out\", sF "", sFS "D:\x\a.txt" gives "C:\Out\a.txt". With sP empty the folder of
            // sFS is used, and a relative folder is resolved against the executing assembly's
            // folder. It returns "" when no file name can be found.
            string sPath = sP;
            string sFile = sF;

            // Returns before touching the disk when there is neither an explicit nor a fallback
            // file name.
            if (sFS.Length <= 0 && sF.Length <= 0)
                return "";


            if (sPath.Length > 0)
            {
                if (sPath[sPath.Length - 1] == '\\')
                {
                    sPath = sPath.Remove(sPath.Length - 1);
                }
            }
            else
            {
                sPath = sFS.Length > 0 ? Path.GetDirectoryName(sFS) : "";
                if (sPath.Length > 0 && sPath[sPath.Length - 1] == '\\')
                {
                    sPath = sPath.Remove(sPath.Length - 1);
                }
            }

            // A relative path, or an empty one when sFS has no folder, is resolved against the
            // folder of the executing assembly, not the working directory.
            if (!Path.IsPathRooted(sPath))
            {
                sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sPath;
            }


            // Creates every missing level and does nothing if the folder already exists.
            Directory.CreateDirectory(sPath);
            if (sPath[sPath.Length - 1] != '\\')
            {
                sPath += "\\";
            }

            if (sFile.Length <= 0)
            {
                sFile = Path.GetFileName(sFS);
            }

            if (sFile.Length <= 0)
                return "";

            return sPath + sFile;
        }


        // Чтение настроек в начале
        /// <summary>
        /// Начальный парсинг входного XML-файла
        /// </summary>
        /// <param name="fileIn">Полное имя входного XML</param>
        /// <param name="pathSettings">Путь к настройкам конвертации</param>
        /// <param name="pathOut">Путь к результирующему файлу</param>
        /// <param name="bCErr">В случае критической ошибки false</param>
        public void ParseXml(ref XmlDocument doc, FindFormat ff, IAdditionalActions aa,
                                string fileIn, string pathSettings, string pathOut, string pathOutPin, out bool bCErr)
        {
            // Any exception thrown before the main try, e.g. from CreatePath or Log.WriteLog,
            // leaves bCErr true.
            bCErr = true;
            this.doc = doc;
            addActions = aa;
            this.fileIn = fileIn;
            // The three paths come from ff.listKV; the pathSettings, pathOut and pathOutPin
            // parameters are not read.
            this.pathSettings = ff.listKV["PathSettings"];
            this.pathOut = ff.listKV["PathOut"];
            this.pathOutPin = ff.listKV["PathOutPin"];

            // Ordinal of the current record in log lines; it starts at 1 and is raised in the
            // per-record finally, failed records included.
            int code = 1; // код ошибки
            string sLog = ""; //для Log-файла
            string sRec = ""; //для Detail-файла
            string sKeyName = "";
            string sConverterSettings = "";
            ParseData pData = null;
            InputConvert ic = new InputConvert();

            if (!bUnionInputFiles)
            {
                // Without union mode, each input file starts with no cached converters.
                CYTAVOExtensions.ClearParseData(listConverters);
            }

            var detailLine = "";
            var detailLogFile = "";
            bool IsDetailLog = true;
            bool IsExitError = true;
            bool IsXmlError = true;
            string XmlErrorFile = "";
            XmlDocument XmlErrorDoc = null;
            XmlNode XmlErrorNode = null;

            string LogDelimiter = "\t";

            bool IsDetailLogAllRecord = false;
            


            // Flag values are compared without case: only "FALSE" turns off DetailLog, ExitError
            // or XmlError, and only "TRUE" turns on DetailLogAllRecord. Any other value keeps the
            // default.
            if (ff.listKV.ContainsKey("DetailLog") && ff.listKV["DetailLog"].ToUpper() == "FALSE")
            {
                IsDetailLog = false;
            }

            if (ff.listKV.ContainsKey("ExitError") && ff.listKV["ExitError"].ToUpper() == "FALSE")
            {
                IsExitError = false;
            }

            if (ff.listKV.ContainsKey("XmlError") && ff.listKV["XmlError"].ToUpper() == "FALSE")
            {
                IsXmlError = false;
            }

            if (ff.listKV.ContainsKey("DetailLogDelimiter") && ff.listKV["DetailLogDelimiter"].Trim().Length > 0)
            {
                LogDelimiter = ff.listKV["DetailLogDelimiter"].Trim();
            }

            // A configured two-character backslash-t becomes a real tab. NormalizeLog splits on
            // the first character of the delimiter only.
            LogDelimiter = LogDelimiter.Replace(@"\t", "\t");

            if (ff.listKV.ContainsKey("DetailLogAllRecord") && ff.listKV["DetailLogAllRecord"].ToUpper() == "TRUE")
            {
                IsDetailLogAllRecord = true;
            }

            if (IsXmlError)
            {
                // For fileIn "C:\In\cards.err.xml" the name without extension is "cards.err",
                // ".err" is removed, and the result is "C:\In\XmlError\cards.err.xml".
                XmlErrorFile = CreatePath(Path.GetDirectoryName(fileIn) + @"\XmlError\", "",
                    Path.GetFileNameWithoutExtension(fileIn).Replace(".err", "") + ".err.xml");
                XmlErrorDoc = new XmlDocument();

                // The clone's first record node is found and its parent emptied; RemoveAll also
                // drops the parent's attributes, so only failed records appended later remain. If
                // no record matches, XmlErrorNode stays null.
                XmlErrorDoc = (XmlDocument)doc.Clone();
                XmlErrorNode = XmlErrorDoc.DocumentElement.SelectSingleNode(ff.xpathParent, ff.nsmgr);
                if (XmlErrorNode != null)
                {
                    XmlErrorNode = XmlErrorNode.ParentNode;
                    XmlErrorNode.RemoveAll();
                }
            }

            code = 1;
            if (IsDetailLog)
            {
                // For "C:\In\cards.xml" the log is "C:\In\Detail\cards.log".
                detailLogFile = CreatePath(Path.GetDirectoryName(fileIn) + @"\Detail\", "", Path.GetFileNameWithoutExtension(fileIn) + ".log");

                sKeyName = "";
                if (ff.listKV.ContainsKey("ProcessingType") && ff.listKV["ProcessingType"].ToUpper() == "TEST")
                {
                    sKeyName = "---(TEST)---";
                }

                Log.WriteLog(detailLogFile, LogDelimiter + "---------- Начало обработки -------------" + LogDelimiter + sKeyName);
            }


            int countOk = 0;
            int countError = 0;
            // Stays true unless the outer catch sees a critical error; the finally uses it to
            // choose between keeping outputs (flush, save RESPONSE) and closing and deleting them.
            bool bOutError = true;
            bool bSuccess1 = true;
            bCErr = false;
            int numRecord = 0;


            // данные XML-запросов
            XmlNode nodeDServiceData = null;
            // Refreshed only for Normal-type records, so other records receive the value left by
            // an earlier record, or null.
            XmlFileData xmlDataRsp = null;

            // One record containing gp:DataProcessingServiceData turns off saving RESPONSE files
            // for the whole run.
            bool bCreateRsp = true;
            string errorMessage = "";

            code = 1;
            FindFormat fff = null;

            // Server entries collected from all converters during this run; cleared in the
            // finally.
            SortedList listServers = new SortedList();
            bool bChecked = false;
            

            try
            {
                bCErr = false;

                XmlNodeList list = doc.DocumentElement.SelectNodes(ff.xpathParent, ff.nsmgr);

                foreach (XmlNode n in list)
                {
                    errorMessage = "";
                    try
                    {
                        sKeyName = "";
                        // Each record starts as critical, so a failure before the header is parsed
                        // ends the file.
                        bCErr = true;
                        numRecord = 0;
                        bChecked = false;
                        detailLine = "";
                        sLog = "";
                        sRec = "";
                        sConverterSettings = "";
                        pData = null;
                        // Pumps UI messages so the window stays responsive and a break request can
                        // be seen.
                        Application.DoEvents();
                        if (onEventBreakService != null)
                        {
                            if (onEventBreakService(this))
                            {
                                bCErr = true;
                                throw new Exception("Прервано пользователем!");
                            }
                        }

                        SetLog("Карта №" + code, "", null);

                        nodeDServiceData = n.SelectSingleNode("gp:DataProcessingServiceData", ff.nsmgr);
                        if (nodeDServiceData != null)
                        {
                            bCreateRsp = false;
                        }

                        // поиск файла настроек
                        fff = new FindFormat(ff);
                        fff.SetDynamicData(n, ic);
                        // The returned string is logged as the settings file, and the out value
                        // becomes the converter cache key.
                        sLog = fff.GetFileSettings(out sConverterSettings);
                        SetLog(">>> Файл настроек : " + sLog, "", Color.DarkSlateBlue);
                        // Only the first record with a new key builds a converter; later records
                        // reuse it with its already-open writers.
                        if (!listConverters.ContainsKey(sConverterSettings))
                        {
                            // создание конвертера
                            SetNewConverter(sConverterSettings, sLog, n, fff, aa);
                        }


                        pData = listConverters[sConverterSettings];
                        pData.ic.FileIn = fileIn;
                        pData.fileIn = fileIn;
                        pData.ic.NumberRecord = numRecord;
                        SetServer(pData.ic, listServers);

                        try
                        {
                            // In Normal mode an existing RESPONSE file, or a fileRsp missing from
                            // listFilesRsp, throws with bCErr true and is treated as critical.
                            if (pData.ic.procType == DPProcessingType.Normal)
                            {
                                if (File.Exists(pData.fileRsp))
                                {
                                    bCErr = true;
                                    throw new Exception("Файл RESPONSE с таким именем уже существует : " + pData.fileRsp);
                                }

                                try
                                {
                                    xmlDataRsp = ParseData.listFilesRsp[pData.fileRsp];

                                    pData.ic.ParseHeader(xmlDataRsp, n);
                                }
                                catch (Exception E)
                                {
                                    bCErr = true;
                                    throw new Exception(" - запись в Header : " + E.Message);
                                }
                            }
                            // From here a failure is non-critical unless ParseRecord sets bCErr
                            // through its out argument.
                            bCErr = false;

                            // True while ParseRecord runs; if it throws, the critical message is
                            // blanked, so the error text shows only in the detail log.
                            bChecked = true;

                            pData.ic.onSetLog -= SetLog;
                            pData.ic.onSetLog += SetLog;
                            Application.DoEvents();

                            // Gets the shared data writer, the PIN writer or null, and the ExLog
                            // stream entry or null. A false return marks the file as failed, but
                            // the record is still logged as OK.
                            if (!pData.ic.ParseRecord(n, n, xmlDataRsp, ParseData.listFilesOut[pData.fileOut].swWriteLine,
                                pData.filePin.Length > 0 ? ParseData.listFilesPin[pData.filePin].swWriteLine : null,
                                pData.sFileNameExLog.Length > 0 ? ParseData.listFilesExLog[pData.sFileNameExLog] : null,
                                out bCErr, out sRec))
                            {
                                bSuccess1 = false;
                            }
                            bChecked = false;

                        }
                        finally
                        {
                            // Detaches after every record; the handler is attached again at the
                            // next record.
                            pData.ic.onSetLog -= SetLog;
                        }
                        // With code 3, sRec "X", settings "S" and a tab delimiter this gives
                        // "3\t[X]\tS\tOK".
                        sLog = (code) + LogDelimiter + "[" + sRec + "]" + LogDelimiter + sConverterSettings + LogDelimiter + "OK";
                        detailLine = (code) + LogDelimiter + sRec + LogDelimiter + "OK"; //для Log-файла
                        if (IsDetailLog)
                        {
                            if (IsDetailLogAllRecord)
                            {
                                Log.WriteLog(detailLogFile, LogDelimiter + "№" + LogDelimiter + detailLine);
                            }

                        }
                        // The finally below still runs and counts the record; detailLine is non-empty
                        // here, so it is counted in countOk.
                        continue;
                    }
                    catch (Exception Exc)
                    {
                        bSuccess1 = false;

                        errorMessage = "";

                        // An explicit "Log" entry in the exception data is preferred over its
                        // Message.
                        if (Exc.Data.Contains("Log"))
                        {
                            errorMessage = Convert.ToString(Exc.Data["Log"]);
                        }
                        else
                        {
                            errorMessage = Exc.Message;
                        }

                        // Ends with the delimiter so the numbered ERR_ text built below follows
                        // directly.
                        detailLine = (code) + LogDelimiter + errorMessage + LogDelimiter; //запись в detail-log для файла с несколькими дочерними элементами
                        sLog = (code) + LogDelimiter + "[" + errorMessage + "]" + LogDelimiter + sConverterSettings + LogDelimiter + Exc.Message; //запись в detail-log файл со случаем с одним дочерним элементом


                        try
                        {
                            if (IsDetailLog)
                            {
                                // Rebuilds the message from ERR_ keys. With ERR_1="a" and
                                // ERR_2="b" (two keys, so numbering starts at 1) the result is
                                // "(2) 1. a 2. b". With only ERR_1="a" it is "(1) a". With no ERR_
                                // keys the message becomes "".
                                if (Exc.Data != null)
                                {
                                    errorMessage = "";
                                    var count = 0;
                                    var countDelete = 0;

                                    if (Exc.Data.Keys.Count > 1)
                                    {
                                        count = 1;
                                    }

                                    foreach (var key in Exc.Data.Keys)
                                    {
                                        var Key = (string)key;
                                        if (Key.StartsWith("ERR_"))
                                        {
                                            if (count > 0)
                                            {
                                                if (count > 1)
                                                {
                                                    errorMessage += " ";
                                                }

                                                errorMessage += count + ". ";
                                                count++;
                                            }
                                            
                                            errorMessage += (string)Exc.Data[key];
                                            countDelete++;
                                        }
                                    }

                                    errorMessage = (countDelete > 0 ? "(" + countDelete + ") " : "") + errorMessage;
                                }

                                // Both branches write the same line; only a critical record under
                                // a TEST converter uses the "(!!!)" marker.
                                if (IsExitError || bCErr)
                                {
                                    if (pData != null && pData.ic != null && pData.ic.procType == DPProcessingType.Test)
                                    {
                                        Log.WriteLog(detailLogFile, LogDelimiter + "(!!!)" + LogDelimiter + detailLine + errorMessage);
                                    }
                                    else
                                    {
                                        Log.WriteLog(detailLogFile, LogDelimiter + "№" + LogDelimiter + detailLine + errorMessage);
                                    }
                                }
                                else
                                {
                                    Log.WriteLog(detailLogFile, LogDelimiter + "№" + LogDelimiter + detailLine + errorMessage);
                                }
                            }
                        }
                        catch
                        {
                        }
                        // Counted only after the detail log attempt, whose failures the empty
                        // catch above swallows.
                        countError++;

                        // Critical path: with no converter, or a non-TEST converter, it rethrows
                        // and ends the loop. Under TEST the error goes to SetLog and processing
                        // continues with the next record.
                        if (IsExitError || bCErr)
                        {
                            errorMessage = bChecked ? "" : Exc.Message;
                            if (IsDetailLog && (pData == null || pData.ic == null || pData.ic.procType != DPProcessingType.Test))
                            {
                                Log.WriteLog(detailLogFile, LogDelimiter + "===== (!!! Critical Error)" + LogDelimiter);
                            }

                            if (errorMessage.Length > 0)
                            {
                                if (bCErr)
                                {
                                    errorMessage = "(!!!) " + errorMessage;
                                }
                            }

                            if (pData == null || pData.ic == null)
                            {
                                throw new Exception(errorMessage);
                            }

                            if (pData.ic.procType != DPProcessingType.Test)
                            {
                                throw new Exception(errorMessage);
                            }
                            
                            if (errorMessage.Length > 0)
                            {
                                SetLog("", errorMessage, null);
                            }
                            
                        }
                        else
                        {
                            // A non-critical failure copies the record into the error document,
                            // with its log line (tabs replaced by '#') written under
                            // gp:DataProcessingServiceData/gp:Error.
                            if (IsXmlError)
                            {
                                XmlNode nodeNew = XmlErrorDoc.ImportNode(n, true);
                                XmlErrorNode.AppendChild(nodeNew);
                                DPXmlWriter.SetXmlData(nodeNew, "gp:DataProcessingServiceData/gp:Error",
                                                       sLog.Replace('\t', '#'), ff.nsmgr);
                            }
                        }
                    }
                    finally
                    {
                        Application.DoEvents();

                        // detailLine is also set in the error path, so countOk counts every record
                        // that got a log line, failed ones included.
                        if (detailLine.Length > 0)
                        {
                            countOk++;
                        }

                        code++;
                    }
                }


                bOutError = true;

                if (IsDetailLog)
                {
                    Log.WriteLog(detailLogFile, LogDelimiter + "===== Обработано " + countOk + " записей. Из них с ошибками " + countError + "." + LogDelimiter);
                }

                // With no errors the XmlError file is deleted; File.Delete does not throw for a
                // missing file, and CreatePath already created its folder.
                if (countError <= 0)
                {
                    SetLog("===== Обработано " + countOk + " записей. Из них с ошибками " + countError + ".", "", null);
                    if (IsXmlError)
                    {
                        File.Delete(XmlErrorFile);
                    }

                }
                else
                {
                    SetLog("===== Обработано " + countOk + " записей. Из них с ошибками " + countError + ".", "", Color.Red);
                    // The error document is saved only when ProcessingType is present and not
                    // TEST.
                    if (IsXmlError && ff.listKV.ContainsKey("ProcessingType") && ff.listKV["ProcessingType"].ToUpper() != "TEST")
                    {
                        XmlErrorDoc.Save(XmlErrorFile);
                        SetLog("Файл " + XmlErrorFile + " записан.", "", Color.Red);
                    }

                    // The outer catch treats this as critical and discards outputs when ExitError
                    // is on or the last record set bCErr; otherwise the outputs are kept and
                    // RESPONSE files saved before the exception propagates.
                    throw new Exception("Файл обработан с ошибками");
                }


                // Reached when ParseRecord returned false without throwing.
                if (!bSuccess1)
                {
                    bCErr = true;
                    throw new Exception("Файл обработан с ошибками");
                }
            }
            catch (Exception E)
            {
                // Only here can bOutError become false, which switches the finally to the delete
                // path.
                if (IsExitError || bCErr)
                {
                    bOutError = false;
                }
                throw E;
            }
            finally
            {
                // A successful run saves every RESPONSE document, unless some record carried its
                // own DataProcessingServiceData.
                if (bOutError)
                {
                    if (bCreateRsp)
                    {
                        //создание файла RESPONSE
                        if (pData != null && File.Exists(pData.fileRsp))
                        {
                            throw new Exception("Файл RESPONSE с таким именем уже существует : " + pData.fileRsp);
                        }
                        foreach (string s in ParseData.listFilesRsp.Keys)
                        {
                            ParseData.listFilesRsp[s].doc.Save(s);
                            SetLog("Файл " + s + " записан.", "", Color.Green);
                        }
                    }
                }

                // True when the flushed file is empty; the "written" message is then skipped.
                // BaseStream.Length counts the whole file, including content appended by earlier
                // runs.
                bool bCountLen = false;
                DataFileStream dfs = null;

                listServers.Clear();

                // закрытие всех выходных потоков
                foreach (ParseData pd in listConverters.Values)
                {
                    pd.ic.onSetLog -= SetLog;

                    if (bOutError)
                    {
                        if (!ParseData.listFilesOut.ContainsKey(pd.fileOut))
                        {
                            throw new Exception("В списке выходных файлов отсутствует файл : " + pd.fileOut);
                        }
                        dfs = ParseData.listFilesOut[pd.fileOut];
                        if (dfs.swWriteLine != null)
                        {
                            dfs.swWriteLine.Flush();
                            bCountLen = dfs.swWriteLine.BaseStream.Length <= 0;
                            dfs.lenFileOut += dfs.swWriteLine.BaseStream.Length;
                            // In union mode the writer stays open for the next input file; SetEnd
                            // closes it.
                            if (!bUnionInputFiles)
                            {
                                dfs.swWriteLine.Close();
                                dfs.swWriteLine = null;
                            }
                            if (!bCountLen)
                            {
                                SetLog("Файл " + pd.fileOut + " записан.", "", null);
                            }
                        }

                        if (pd.filePin.Length > 0)
                        {
                            if (!ParseData.listFilesPin.ContainsKey(pd.filePin))
                            {
                                throw new Exception("В списке выходных файлов ПИН отсутствует файл : " + pd.filePin);
                            }
                            dfs = ParseData.listFilesPin[pd.filePin];
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                bCountLen = dfs.swWriteLine.BaseStream.Length <= 0;
                                dfs.lenFileOut += dfs.swWriteLine.BaseStream.Length;
                                if (!bUnionInputFiles)
                                {
                                    dfs.swWriteLine.Close();
                                    dfs.swWriteLine = null;
                                }
                                if (!bCountLen)
                                {
                                    SetLog("Файл " + pd.filePin + " записан.", "", null);
                                }
                            }
                        }

                        if (pd.sFileNameExLog.Length > 0)
                        {
                            if (!ParseData.listFilesExLog.ContainsKey(pd.sFileNameExLog))
                            {
                                throw new Exception("В списке выходных файлов ExLog отсутствует файл : " + pd.sFileNameExLog);
                            }
                            dfs = ParseData.listFilesExLog[pd.sFileNameExLog];
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                bCountLen = dfs.swWriteLine.BaseStream.Length <= 0;
                                dfs.lenFileOut += dfs.swWriteLine.BaseStream.Length;
                                if (!bUnionInputFiles)
                                {
                                    dfs.swWriteLine.Close();
                                    dfs.swWriteLine = null;
                                }
                                if (!bCountLen)
                                {
                                    SetLog("Файл " + pd.sFileNameExLog + " записан.", "", null);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (ParseData.listFilesOut.ContainsKey(pd.fileOut))
                        {
                            dfs = ParseData.listFilesOut[pd.fileOut];
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                dfs.swWriteLine.Close();
                            }
                            dfs.swWriteLine = null;
                        }

                        if (pd.filePin.Length > 0 && ParseData.listFilesPin.ContainsKey(pd.filePin))
                        {
                            dfs = ParseData.listFilesPin[pd.filePin];
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                dfs.swWriteLine.Close();
                            }
                            dfs.swWriteLine = null;
                        }

                        if (pd.sFileNameExLog.Length > 0 && ParseData.listFilesExLog.ContainsKey(pd.sFileNameExLog))
                        {
                            dfs = ParseData.listFilesExLog[pd.sFileNameExLog];
                            if (dfs.swWriteLine != null)
                            {
                                dfs.swWriteLine.Flush();
                                dfs.swWriteLine.Close();
                            }
                            dfs.swWriteLine = null;
                        }

                        try
                        {
                            File.Delete(pd.fileOut);
                        }
                        catch
                        {
                        }
                        try
                        {
                            File.Delete(pd.filePin);
                        }
                        catch
                        {
                        }
                        try
                        {
                            File.Delete(pd.sFileNameExLog);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private string NormalizeLog_1(string line)
        {
            // Splits a '#'-separated line, keeps fields 0 and 1, skips field 2, and from each
            // later field drops colon parts containing ПОЛЕ or ACTION. "5#r#OK#Поле X:bad" becomes
            // "5#r#bad". A line with fewer than two fields is caught and returned marked "(!!!)".
            string s = "";

            try
            {
                string[] list = line.Split('#');
                string[] parts = null;
                s = list[0] + "#" + list[1];

                for (int i = 3; i < list.Length; i++)
                {
                    s += "#";
                    parts = list[i].Split(':');

                    for (int j = 0; j < parts.Length; j++)
                    {
                        if (parts[j].ToUpper().IndexOf("ПОЛЕ") < 0 && parts[j].ToUpper().IndexOf("ACTION")<0)
                        {
                            s += parts[j];
                            if (j < parts.Length - 1)
                            {
                                s += ":";
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                SetLog("", E.Message, null);
                return "(!!!)" + E.Message + " (" + line + ")";
            }

            return s;
        }

        public static string NormalizeLog(string line, string LogDelimiter)
        {
            // Keeps field 0, skips field 1, copies fields up to a lone "]", then skips "]" and the
            // next field. The rest is split on ':' with drive colons kept, parts with ПОЛЕ or
            // ACTION dropped, and adjacent duplicates removed. With tabs, "7 x A ] S Поле 1:err
            // C:\f" becomes "7 A err C:\f".
            string s = "";

            try
            {
                int startN = 0;

                string[] list = line.Split(LogDelimiter[0]);
                string[] parts = null;
                s = list[startN];
                int n = 2 + startN;

                for (; n < list.Length; n++)
                {
                    if (list[n] == "]")
                    {
                        break;
                    }
                    s += LogDelimiter;
                    s += list[n];
                }

                n = n + 2;

                var errorParts = new List<string>();
                // ошибки
                for (int i = n; i < list.Length; i++)
                {
                    // Swaps ":\" for "-\" so drive letters in paths are not split, and restores it
                    // after splitting.
                    list[i] = list[i].Replace(":\\", "-\\");
                    parts = list[i].Split(':');

                    for (int j = 0; j < parts.Length; j++)
                    {
                        if (parts[j].ToUpper().IndexOf("ПОЛЕ") < 0 && parts[j].ToUpper().IndexOf("ACTION") < 0)
                        {
                            errorParts.Add(parts[j].Replace("-\\", ":\\"));
                        }
                    }

                }

                for (int i = 0; i < errorParts.Count; i++)
                {
                    if (i == 0 || errorParts[i] != errorParts[i - 1])
                    {
                        s += LogDelimiter + errorParts[i];
                    }
                }
            }
            catch (Exception E)
            {
                Log.WriteLog(E.Message);
                return "(!!!)" + E.Message + " (" + line + ")";
            }

            return s;
        }

        private bool IsRecordProcessing(int n, SortedList<int, string> listDetail, out int numRec)
        {
            // Decides whether record n must be processed, using a '#'-separated Detail map. A
            // missing entry gives true. A third field of "OK" gives false. Otherwise numRec is
            // taken from the first field, or 0 if it does not parse. "12#x#ERR" returns true with
            // numRec 12.
            numRec = n;
            if (!listDetail.ContainsKey(n))
            {
                return true;
            }

            string s = listDetail[n];
            string[] list = s.Split('#');
            if (list.Length < 3)
            {
                // Fewer than three fields is a format error, not a skip.
                throw new Exception("Неверный формат Detail");
            }

            if (list[2].Trim()=="OK")
            {
                return false;
            }

            int.TryParse(list[0], out numRec);
            return true;
        }

        private void SetServer(InputConvert ic, SortedList listServers)
        {
            // Collects every converter's servers by name, keeping the first one found, then points
            // ic's entries with matching names at that shared object, so converters with the same
            // server name use one instance.
            foreach (ParseData pd in listConverters.Values)
            {
                foreach (ServerData sd in pd.ic.listServers.Values)
                {
                    if (!listServers.ContainsKey(sd.name))
                    {
                        listServers.Add(sd.name, sd);
                    }
                }
            }

            foreach (ServerData sd1 in listServers.Values)
            {
                if (ic.listServers.ContainsKey(sd1.name) && ic.listServers[sd1.name] != listServers[sd1.name])
                {
                    ic.listServers[sd1.name] = listServers[sd1.name];
                }
            }
        }

        public void SetEnd(bool bSuccess)
        {
            // Closes every writer in the three static dictionaries, whichever instance opened it,
            // without deleting any file. It is needed after the last ParseXml in union mode, where
            // writers are left open.
            foreach (DataFileStream dfs in ParseData.listFilesOut.Values)
            {
                if (dfs.swWriteLine != null)
                {
                    dfs.swWriteLine.Close();
                }
                dfs.swWriteLine = null;
            }
            foreach (DataFileStream dfs in ParseData.listFilesPin.Values)
            {
                if (dfs.swWriteLine != null)
                {
                    dfs.swWriteLine.Close();
                }
                dfs.swWriteLine = null;
            }
            foreach (DataFileStream dfs in ParseData.listFilesExLog.Values)
            {
                if (dfs.swWriteLine != null)
                {
                    dfs.swWriteLine.Close();
                }
                dfs.swWriteLine = null;
            }

            // On failure the cached converters are cleared so the next run rebuilds them.
            if (!bSuccess)
            {
                CYTAVOExtensions.ClearParseData(listConverters);
            }
        }


        public object RunAction(string action, string inputFile, XmlNode nc, Dictionary<string, object> listParameters)
        {
            // The action module is set only by ParseXml, so calling this earlier throws here.
            if (addActions == null)
            {
                throw new Exception("Не задан модуль дополнительной обработки");
            }
            string s = "";
            object o = null;
            this.listParameters = listParameters;
            IAdditionalActionsEvents iAAE = addActions as IAdditionalActionsEvents;

            uint result = 0;

            try
            {
                if (iAAE != null)
                {
                    // Removing before adding keeps a single subscription; the handler is removed
                    // again in finally.
                    iAAE.onEventSetText -= ae_onEventSetText;
                    iAAE.onEventSetText += ae_onEventSetText;
                }

                result  = addActions.Run(action, inputFile, nc, doc.DocumentElement, this, listParameters, out o, out s);
            }
            finally
            {
                // AFTERPROCESS with a result above 1 deletes every registered RESPONSE file before
                // the error is thrown below. If Run throws, result stays 0 and nothing is deleted.
                if (action == "AFTERPROCESS" && result > 1)
                {
                    foreach (XmlFileData xmlFD in ParseData.listFilesRsp.Values)
                    {
                        File.Delete(xmlFD.fileName);
                    }
                }

                // In union mode AFTERPROCESS drops the cached converters whatever the result.
                if (action == "AFTERPROCESS" && bUnionInputFiles)
                {
                    CYTAVOExtensions.ClearParseData(listConverters);
                }

                if (iAAE != null)
                {
                    iAAE.onEventSetText -= ae_onEventSetText;
                }
            }

            // Result 0 returns the module's object, 1 returns "", and any other value throws with
            // the module's text.
            if (result == 0)
                return o;

            if (result == 1)
                return "";

            throw new Exception(s);
        }

        /// <summary>
        /// Forwards module text to SetLog and ignores the id.
        /// </summary>
        void ae_onEventSetText(int id, string text, string textError, object color)
        {
            SetLog(text, textError, color);
        }
    }
}
