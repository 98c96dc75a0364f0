/*
 * Converts input files into output files according to an XML settings document. Init reads that
 * document in a fixed order: it loads an optional action library, then the named actions, the
 * working directories with their parameters, the global paths (which also initialise the shared
 * InputConvert object) and finally the list of FindFormat entries. Run then walks every working
 * directory and gives each file to the first matching format. The shared InputConvert writes the
 * result to an output file and to an optional second file, and partial output is deleted when a
 * file fails. Init must succeed before Run, because Run works only on the state Init leaves
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ServiceInterfaces;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Drawing;

namespace DP_LineConverter
{
    public class LineConverter : IDataProcessing
    {
        #region  Public Vars

        /// <summary>
        /// Список настроек конвертации
        /// </summary>
        public List<FindFormat> listFormats = new List<FindFormat>();

        /// <summary>
        /// Список каталогов, где лежат обрабатываемые файлы
        /// </summary>
        private Dictionary<string, object> listWorkingDirectories = new Dictionary<string, object>();

        /// <summary>
        /// Объект конвертации файлов
        /// </summary>
        InputConvert ic = new InputConvert();

        /// <summary>
        /// Каталог обработанных файлов
        /// </summary>
        public string pathOut = "";

        /// <summary>
        /// Каталог с файлами настроек
        /// </summary>
        public string pathSettings = "";

        /// <summary>
        /// Каталог с файлами шаблонов
        /// </summary>
        public string pathTemplates = "";

        /// <summary>
        /// Включаемый файл
        /// </summary>
        public string nameInclude = "";
        #endregion

        #region  IDataProcessing interface members

        /// <summary>
        /// Инициализация модуля по документу настроек
        /// </summary>
        /// <param name="docSettings">Документ настроек</param>
        /// <param name="errMessage">Текст сообщения об ошибке</param>
        /// <returns>Код ошибки (если не 0) + текст ошибки</returns>
        public UInt32 Init(XmlDocument docSettings, out string errMessage)
        {
            // Any exception becomes code 9020, with its message in errMessage.
            errMessage = "";
            UInt32 ret = 0;
            try
            {
                // Every later step reads DocumentElement, so a missing root is rejected up front.
                if (docSettings == null || docSettings.DocumentElement == null)
                    throw new Exception("Не заданы настройки.");

                // Cleared so that calling Init again does not pile up entries;
                // listWorkingDirectories is cleared inside InitWorkingDirectories.
                listFormats.Clear();
                listActions.Clear();

                // InitAdditionalActions must come before InitActions, which throws if actions are
                // configured but no action object was loaded. InitPaths ends by calling ic.Init.
                InitAdditionalActions(docSettings);
                InitActions(docSettings);
                InitWorkingDirectories(docSettings);
                InitPaths(docSettings);

                FindFormat ff = null;
                XmlNodeList nl = docSettings.DocumentElement.SelectNodes("Settings/ProcessingFormats/Format");
                foreach (XmlNode nc in nl)
                {
                    // bLoadExtDoc is passed to each format, so it has to be set before Init is
                    // called.
                    ff = new FindFormat(bLoadExtDoc);
                    ff.Init(nc);
                    listFormats.Add(ff);
                }

                // At least one Format node is required, otherwise Run could never match a file.
                if (listFormats.Count <= 0)
                    throw new Exception("Не найдены форматы обработки");

            }
            catch (System.Exception e)
            {
                // errMessage is still empty and ret is still 0 at this point, so the exception
                // text is returned with code 9020.
                if (errMessage.Length <= 0)
                    errMessage = e.Message;
                if (ret == 0)
                    ret = 9020; //Ошибка обработки
            }
            return ret;

        }

        /// <summary>
        /// Запуск модуля на выполнение
        /// </summary>
        /// <param name="listParameters">Параметры запуска</param>
        /// <param name="docSettings">Документ настроек</param>
        /// <param name="errMessage">Текст сообщения об ошибке</param>
        /// <returns>Код ошибки (если не 0) + текст ошибки</returns>
        public UInt32 Run(Dictionary<string, object> listParameters, XmlDocument docSettings, out string errMessage)
        {
            errMessage = "";
            UInt32 ret = 0;
            try
            {

                // Empty when Init was not called or failed before the directories were read.
                if (listWorkingDirectories.Keys.Count <= 0)
                    throw new Exception("Не заданы каталоги для обработки.");


                StreamWriter sw = null, swp = null;
                StreamReader sr = null;
                string newFile = "", newFilePin = "", formatSettings;
                string[] files;
                int countFiles = 0, countErrorFiles = 0;
                bool fileOpen = false;

                int i = 0;
                FindFormat ff = null;
                Dictionary<string, string> l_lFindParameters = null;
                // Keeps the configured output path so that a per-directory PathOut override can be
                // undone after each file.
                string l_sSigPathOut = pathOut; //Сохранение старого значения PathOut
                bool l_bFirstRun = true;

                foreach (string key in listWorkingDirectories.Keys)
                {
                    // The cast matches what InitWorkingDirectories stores for each key.
                    l_lFindParameters = (Dictionary<string, string>)listWorkingDirectories[key];
                    
                    
                    // Lists only the top level of the directory, using SearchPattern ("*.xml"
                    // unless the settings give another pattern).
                    files = Directory.GetFiles(key, SearchPattern);

                    // Reset for each directory and cleared after the first successful
                    // ParseSettings call, so ic knows which file is the first one in a directory.
                    l_bFirstRun = true;
                    foreach (string fileName in files)
                    {
                        l_sSigPathOut = pathOut;
                        try
                        {
                            // State is reset per file so that the finally block only cleans up
                            // what this file created.
                            ff = null;
                            sw = null;
                            swp = null;
                            newFile = "";
                            newFilePin = "";
                            fileOpen = false;

                            SetLog("Обработка файла " + fileName, "");

                            // Runs before the file is opened. The key is upper case because
                            // InitActions upper-cases action names. The return value is ignored,
                            // and an exception makes this file count as failed.
                            if (listActions.ContainsKey(DPA_BEFOREOPENROOT))
                                RunAction(DPA_BEFOREOPENROOT, fileName, (XmlNode)listActions[DPA_BEFOREOPENROOT]);

                            // Input is read as code page 1251.
                            sr = new StreamReader(fileName, Encoding.GetEncoding(1251)); //"Windows-1251" - в шрифтах 1251 не везде присутствует
                            // Each format is tried with null and the directory's parameters. An
                            // exception from a format counts as no match, and the loop moves on to
                            // the next one.
                            for (i = 0; i < listFormats.Count; i++)
                            {
                                try
                                {
                                    if (listFormats[i].SetFindData(null, l_lFindParameters))
                                    {
                                        ff = listFormats[i];
                                        break;
                                    }
                                }
                                catch (Exception)
                                { }
                                     
                            }


                            // No format matched, so the file is counted as failed and the loop
                            // continues with the next file.
                            if (ff == null)
                                throw new Exception("Неизвестный формат данных.");


                            // Already normalised by InitWorkingDirectories to an absolute path
                            // ending in a backslash. The finally block puts the global value back.
                            if (l_lFindParameters.ContainsKey("PathOut"))
                                pathOut = l_lFindParameters["PathOut"];

                            formatSettings = ff.GetFileSettings();

                            SetLog(">>> Файл настроек : " + formatSettings, "", Color.DarkSlateBlue);

                            // Settings are parsed again for every file because different files can
                            // match different formats.
                            ic.ParseSettings(formatSettings, pathSettings, l_lFindParameters, l_bFirstRun);
                            l_bFirstRun = false;
                            newFile = ic.GetNameFileOut(pathOut, fileName, null, ff.NamespaceManager);
                            // An empty pin name means no second output file is written.
                            newFilePin = ic.GetNameFilePin(newFile);

                            // Overwrites any existing file and writes in Windows-1251.
                            sw = new StreamWriter(newFile, false, Encoding.GetEncoding("Windows-1251"));
                            if (newFilePin.Length > 0)
                            {
                                swp = new StreamWriter(newFilePin, false, Encoding.GetEncoding("Windows-1251"));
                            }

                            try
                            {
                                // Removing before adding keeps the handler subscribed exactly
                                // once, because delegates with the same target and method are
                                // equal. The finally block unsubscribes again, so ic raises no
                                // logs through this object outside ParseDat.
                                ic.onSetLog -= new EventSetLog(pi_onSetLog);
                                ic.onSetLog += new EventSetLog(pi_onSetLog);
                                // Reads from sr and writes converted data to sw and, if it exists,
                                // swp. addActions is passed so ParseDat can use the action
                                // library.
                                ic.ParseDat(sr, sw, swp, ff, addActions);
                            }
                            finally
                            {
                                ic.onSetLog -= new EventSetLog(pi_onSetLog);
                            }
                            
                            // Closed and set to null here so that the finally block does not close
                            // it a second time.
                            sw.Flush();
                            sw.Close();
                            sw = null;

                            SetLog("Файл " + newFile + " записан.", "");
                            if (swp != null)
                            {
                                swp.Flush();
                                swp.Close();
                                SetLog("Файл " + newFilePin + " записан.", "");
                            }
                            
                            swp = null;
                            // The only place success is recorded; every path that throws leaves
                            // this false.
                            fileOpen = true; //Файл закрыт без ошибок

                        }
                        catch (Exception e)
                        {
                            // One bad file does not stop the run. It is counted and logged, and
                            // the loop goes on.
                            fileOpen = false;
                            countErrorFiles++;
                            SetLog("", e.Message);
                        }
                        finally
                        {
                            // Puts back the pathOut value in place before the file, undoing any
                            // per-directory PathOut.
                            pathOut = l_sSigPathOut;
                            // Counts every file, successful or not.
                            countFiles++;
                            if (sw != null)
                                sw.Close();
                            sw = null;
                            if (swp != null)
                                swp.Close();
                            swp = null;
                            if (sr != null)
                                sr.Close();
                            sr = null;

                            // On failure the partial outputs are deleted. If the failure happened
                            // before the names were set, they are empty, and the exceptions
                            // File.Delete throws for them are swallowed like any other delete
                            // error.
                            if (!fileOpen)
                            {
                                try
                                {
                                    File.Delete(newFile);
                                }
                                catch
                                { }
                                try
                                {
                                    File.Delete(newFilePin);
                                }
                                catch
                                { }
                            }
                            try
                            {
                                // Told whether the file failed. An exception here is logged but
                                // does not add to the error count.
                                ic.EndPersoFileAction(fileName, !fileOpen);
                            }
                            catch (Exception e)
                            {
                                SetLog("", e.Message);
                            }

                        }
                    }
                }

                SetLog("Обработано " + countFiles + " файлов, из них с ошибками " + countErrorFiles, "");

            }
            catch (System.Exception e)
            {
                // Reached only for errors outside the per-file handling, such as no directories or
                // a GetFiles failure. These return code 9008.
                if (errMessage.Length <= 0)
                    errMessage = e.Message;
                if (ret == 0)
                    ret = 9008; //Ошибка конвертора
            }

            return ret;
        }

        #endregion

        /// <summary>
        /// Passes log messages from InputConvert on to this object's listeners with source id 1.
        /// </summary>
        private void pi_onSetLog(string text, string textError, object color)
        {
            if (onEventSetText != null)
                onEventSetText(1, text, textError, color);
        }

        #region Public Events (IDataProcessing members)
        public event EventSetText onEventSetText;

        /// <summary>
        /// Событие: прогресс обработки
        /// </summary>
        public event EventSetProgress onEventSetProgress;

        /// <summary>
        /// Событие: прерывание обработки
        /// </summary>
        public event EventBreakService onEventBreakService;
        #endregion

        /// <summary>
        /// Unlike SetLog, this keeps the caller's id instead of forcing 1.
        /// </summary>
        private void ps_onEventSetText(int id, string text, string textError, object color)
        {
            if (onEventSetText != null)
                onEventSetText(id, text, textError, color);
        }

        /// <summary>
        /// Without an action library this returns null with an empty message. Otherwise the library
        /// runs "EditSettings" with parentNode, ic and listFormats. A result of 0 with an object is
        /// cast to IMultiEditSettings, and a failed cast ends in the catch with null. A result of 1
        /// means null and no error. Any other code returns null with the library's message.
        /// </summary>
        public IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage)
        {
            errMessage = "";
            try
            {
                if (addActions != null)
                {
                    object oret = null;
                    uint ret = addActions.Run(
                    "EditSettings",
                    "",
                    null,
                    parentNode,
                    ic,
                    listFormats,
                    out oret, out errMessage);
                    if (ret == 0 && oret != null)
                        return (IMultiEditSettings)oret;
                    else if (ret == 1)
                    {
                        errMessage = "";
                        return null;
                    }

                }


            }
            catch (System.Exception ex)
            {
                errMessage = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Always reports with source id 1 and no colour.
        /// </summary>
        private void SetLog(string text, string textError)
        {
            if (onEventSetText != null)
                onEventSetText(1, text, textError, null);
        }

        private void SetLog(string text, string textError,object color)
        {
            if (onEventSetText != null)
                onEventSetText(1, text, textError, color);
        }

        /// <summary>
        /// Reset and read by InitPaths on each Init, then passed to ic.Init.
        /// </summary>
        private int WarningLevel = 0; //Уровневый обработчик QWarning - 0 выводим только ошибки, 1 - также выводим ошибки в выходных файлах
        
        /// <summary>
        /// Инициализация различных каталогов 
        /// </summary>
        /// <param name="docIni">Документ настроек</param>
        private void InitPaths(XmlDocument docIni)
        {
            // Every path setting is normalised the same way: trim, drop one trailing backslash,
            // resolve a relative path against the directory of the executing assembly, then append
            // a backslash. For example, "Out\" becomes "<assembly dir>\Out\".
            XmlNode nc = null;
            
            #region WarningLevel
            //Устанавливаем уровневый обработчик QWarning
            WarningLevel = 0;
            nc = docIni.DocumentElement.SelectSingleNode("Settings/WarningLevel");
            if (nc != null && nc.InnerText.Trim().Length > 0)
            {
                try
                {
                    // A value that is not a number leaves WarningLevel at 0.
                    WarningLevel = int.Parse(nc.InnerText.Trim());
                }
                catch
                {};
            }
            #endregion

            #region PathOut
            // Required. The length check guarantees a last character exists for the index below.
            nc = docIni.DocumentElement.SelectSingleNode("Settings/PathOut");
            if (nc == null || nc.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан каталог для выходных файлов");
            pathOut = nc.InnerText.Trim();

            if (pathOut[pathOut.Length - 1] == '\\')
                pathOut = pathOut.Remove(pathOut.Length - 1);
            if (!Path.IsPathRooted(pathOut))
                pathOut = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + pathOut;
            // Creates missing parent folders and does nothing if the folder already exists.
            Directory.CreateDirectory(pathOut);
            pathOut += "\\";
            #endregion

            #region PathSettings
            // Required, and unlike PathOut it must already exist; it is never created.
            nc = docIni.DocumentElement.SelectSingleNode("Settings/PathSettings");
            if (nc == null || nc.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан каталог файлов настроек.");
            pathSettings = nc.InnerText.Trim();

            if (pathSettings[pathSettings.Length - 1] == '\\')
                pathSettings = pathSettings.Remove(pathSettings.Length - 1);
            if (!Path.IsPathRooted(pathSettings))
                pathSettings = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + pathSettings;

            if (!Directory.Exists(pathSettings))
                throw new Exception("Не найден каталог файлов настроек.");
            pathSettings += "\\";
            #endregion

            #region SearchPattern
            // Reset to the default on each Init so that a removed setting does not carry over.
            SearchPattern = "*.xml";
            nc = docIni.DocumentElement.SelectSingleNode("Settings/SearchPattern");
            if (nc != null && nc.InnerText.Trim().Length > 0)
                SearchPattern = nc.InnerText.Trim();
            #endregion

            #region PathTemplates
            // Optional. It stays empty when not set, and is checked for existence only when given.
            pathTemplates = "";
            nc = docIni.DocumentElement.SelectSingleNode("Settings/PathTemplates");
            if (nc != null && nc.InnerText.Trim().Length > 0)
            {
                pathTemplates = nc.InnerText.Trim();
                if (pathTemplates[pathTemplates.Length - 1] == '\\')
                    pathTemplates = pathTemplates.Remove(pathTemplates.Length - 1);
                if (!Path.IsPathRooted(pathTemplates))
                    pathTemplates = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + pathTemplates;

                if (!Directory.Exists(pathTemplates))
                    throw new Exception("Не найден каталог файлов шаблонов.");
                pathTemplates += "\\";
            }
            #endregion

            #region Включаемый файл
            // Points to a file, so no trailing backslash is trimmed or added. It must exist when
            // given.
            nameInclude = "";
            nc = docIni.DocumentElement.SelectSingleNode("Settings/IncludeFile");
            if (nc != null && nc.InnerText.Trim().Length > 0)
            {

                nameInclude = nc.InnerText.Trim();

                if (!Path.IsPathRooted(nameInclude))
                    nameInclude = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + nameInclude;

                if (!File.Exists(nameInclude))
                    throw new Exception("Не найден включаемый файл : " + nameInclude);
            }
            #endregion

            // Runs last, after every path has been checked, so ic only ever gets values that
            // passed validation.
            ic.Init(nameInclude, pathTemplates, WarningLevel);
        }

        /// <summary>
        /// Инициализация массива с набором каталогов, где лежат обрабатываемые файлы
        /// </summary>
        /// <param name="docIni">Документ настроек</param>
        private void InitWorkingDirectories(XmlDocument docIni)
        {
            
            string path = "";

            XmlNodeList nl = null;
            Dictionary<string, string> dic = null;
            path = "";
            // Each Dir element adds one directory, and the same path appearing twice makes Add
            // throw.
            listWorkingDirectories.Clear();
            nl = docIni.DocumentElement.SelectNodes("Settings/WorkingDirectories/Dir");
            foreach (XmlNode nc in nl)
            {
                path = "";
                dic = new Dictionary<string, string>();
                // Only element children count. Path sets the directory, and every other element
                // becomes a parameter named after the element. Empty values are rejected, and a
                // repeated element name makes dic.Add throw, which is rewrapped with context.
                foreach (XmlNode nd in nc.ChildNodes)
                {
                    if (nd.NodeType == XmlNodeType.Element)
                    {
                        if (nd.InnerText.Trim().Length <= 0)
                            throw new Exception("Не задано значение элемента '" + nd.Name + "' в настройках.");
                        if (nd.Name == "Path")
                            path = nd.InnerText.Trim();
                        else
                        {
                            try
                            {
                                dic.Add(nd.Name, nd.InnerText.Trim());
                            }
                            catch (Exception e)
                            {
                                throw new Exception("Значения для каталога : " + e.Message);
                            }
                        }
                    }
                }
                // For example, <Dir><Path>In</Path><PathOut>Out</PathOut></Dir> gives the key
                // "<assembly dir>\In" and the parameters {PathOut: "<assembly dir>\Out\"}.
                if (path.Length <= 0)
                    throw new Exception("Не найден элемент 'Path' в настройках.");

                if (path[path.Length - 1] == '\\')
                    path = path.Remove(path.Length - 1);
                if (!Path.IsPathRooted(path))
                    path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + path;

                if (!Directory.Exists(path))
                    throw new Exception("Не найден путь к каталогу входных файлов : '" + path + "'");
                try
                {
                    listWorkingDirectories.Add(path, dic);
                }
                catch(Exception e)
                {
                    throw new Exception("Список каталогов : " + e.Message);
                }

                // Runs after dic is added, which still works because the dictionary itself is
                // stored, so the normalised PathOut is what Run sees.
                if (dic.ContainsKey("PathOut"))
                {
                    path = dic["PathOut"];
                    if (path[path.Length - 1] == '\\')
                        path = path.Remove(path.Length - 1);
                    if (!Path.IsPathRooted(path))
                        path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + path;
                    Directory.CreateDirectory(path);
                    path += "\\";
                    dic["PathOut"] = path;
                }
            }
        }

        #region Дополнительные действия
        /// <summary>
        /// Upper case to match the keys InitActions creates.
        /// </summary>
        private const string DPA_BEFOREOPENROOT = "BEFOREOPENROOT"; //Перед разбором


        /// <summary>
        /// Stays null when the settings name no Dll, and RunAction and GetEditSettings check for
        /// that.
        /// </summary>
        private IAdditionalActions addActions = null;


        /// <summary>
        /// Список событий, на которые вызываются дополнительные действия
        /// </summary>
        private Dictionary<string, object> listActions = new Dictionary<string, object>();

        private string SearchPattern = "*.xml";
        /// <summary>
        /// Public so a caller can change it before Init, which hands it to every FindFormat it
        /// creates.
        /// </summary>
        public bool bLoadExtDoc = true;   //false - при работе с форматами не загружать XmlDocument и XmlNamespace

        /// <summary>
        /// Загрузка дополнительной библиотеки 
        /// </summary>
        /// <param name="docIni">Документ настроек</param>
        private void InitAdditionalActions(XmlDocument docIni)
        {
            // The Dll setting is optional, but once it is given a Class must be given too, and the
            // loaded object must implement IAdditionalActions.
            XmlNode nc = docIni.DocumentElement.SelectSingleNode("Settings/AdditionalActions/Dll");
            if (nc == null || nc.InnerText.Trim().Length <= 0)
                return;
            string nameDll = nc.InnerText.Trim();
            nc = docIni.DocumentElement.SelectSingleNode("Settings/AdditionalActions/Class");
            if (nc == null || nc.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан класс дополнительных действий.");

            object o = CommonFunctions.LoadDll(nameDll, nc.InnerText.Trim());
            addActions = o as IAdditionalActions;
            if (addActions == null)
                throw new Exception("Невозможно создать объект IAdditionalActions");
        }

        /// <summary>
        /// Инициализация списка дополнительных действий для события
        /// </summary>
        /// <param name="docIni">Документ настроек</param>
        private void InitActions(XmlDocument docIni)
        {
            // Actions without a non-empty Name are skipped. Names are compared after upper-casing,
            // so "a" and "A" clash and Add throws.
            XmlNodeList nl = docIni.DocumentElement.SelectNodes("Settings/Actions/Action");
            foreach (XmlNode nc in nl)
            {
                if (nc.Attributes["Name"] != null && nc.Attributes["Name"].Value != null && nc.Attributes["Name"].Value.Trim().Length > 0)
                    listActions.Add(nc.Attributes["Name"].Value.Trim().ToUpper(), nc);
            }

            // Configured actions can only run through the library, so having actions without one
            // is a settings error.
            if (listActions.Count > 0 && addActions == null)
                throw new Exception("Объект IAdditionalActions не загружен.");
        }

        /// <summary>
        /// In Run, sdata is the input file name and this object is passed as context. A library
        /// result of 0 returns its output, 1 returns an empty string, and any other code throws
        /// with the library's message.
        /// </summary>
        private object RunAction(string action, string sdata, XmlNode nc)
        {
            if (addActions == null)
                throw new Exception("Не задан модуль дополнительной обработки");
            string errMessage = "";
            object outData = null;
            uint ret = addActions.Run(action, sdata, nc, null, this, null, out outData, out errMessage);
            if (ret == 0)
                return outData;
            else if (ret == 1)
                return "";
            throw new Exception(errMessage);
        }
        #endregion
    }
}
