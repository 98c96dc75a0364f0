/*
 * Loads its configuration from an XML settings document in Init, then in Run reads every text file
 * that matches the search pattern in each configured working directory and hands it to the shared
 * TXTParser, which turns each line into XML output. Init has to run before Run, because it fills
 * listSettings, listActions, listWorkingDirectories, listSXP and listFormats, loads the optional
 * additional-actions object, and passes that object to the parser. Run merges the global settings
 * with each directory's own settings. In union mode, the default, the parser collects output
 * across all files and writes it through SetResult only after every file has succeeded. In
 * non-union mode ParseFile saves its own output, and a failed file is counted while processing
 * goes on. Log lines from the parser and from the additional-actions object are forwarded to
 * onEventSetText subscribers.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Reflection;
using ServiceInterfaces;
using LorroDex;

namespace DP_TXTXMLConverter {
	//Основной класс. Реализует интерфейс IDataProcessing
	public class TXTXMLConverter : IDataProcessing {
		//Объект дополнительных действий
		protected IAdditionalActions addActions;
        
		//XmlDocument с настройками
		protected XmlDocument docSettings;
		//Список рабочих каталогов
		protected Dictionary<string, object> listWorkingDirectories
			= new Dictionary<string, object>();
		//Список действий
		protected Dictionary<string, object> listActions
			= new Dictionary<string, object>();
        //Списиок путей к входным XML-файлам
        protected List<string> listSXP = new List<string>();
        /// <summary>
        /// Passed to the constructor of each TXTFormat that InitFormats creates.
        /// </summary>
        protected bool bLoadExtDoc = true;
        //Кодировка файлов
        protected Encoding encoding = Encoding.GetEncoding(1251);

		//Список настроек обработчика
		protected Dictionary<string, string> listSettings
			= new Dictionary<string, string>();

        //Список форматов
        protected List<TXTFormat> listFormats 
            = new List<TXTFormat>();

		//Парсер
		protected TXTParser parser = new TXTParser();

		//Событие установки текста
		private EventSetText eSetText = null;
		//Событие установки прогресса
		private EventSetProgress eSetProgress = null;
		//Событие прерывания работы сервиса
		private EventBreakService eBreakService = null;
        //Событие установки текста
		public event EventSetText onEventSetText {
			add { eSetText += value; }
			remove { eSetText -= value; }
		}
		//Событие установки прогресса
		public event EventSetProgress onEventSetProgress {
			add { eSetProgress += value; }
			remove { eSetProgress -= value; }
        }
		//Событие прерывания работы сервиса
		public event EventBreakService onEventBreakService {
			add { eBreakService += value; }
			remove { eBreakService -= value; }
		}

		//Функция обработки. Выполняет основную работу по загрузке данных 
		//из текстовых файлов и их сохранению в выходной каталог в формате XML
		//listParameters - список параметров. В выходном 
		//наборе значений передается код ошибки обработки, в случае ошибки 
		//сервиса - 9008 и сообщение об ошибке в errMessage,
		public uint Run(Dictionary<string, object> listParameters, XmlDocument docIni, out string errMessage) {
            errMessage = "";
			uint err = 0;
			int iCountFiles = 0;
            int iCountFilesWithErrors = 0;
            try {
                // Run needs Init to have loaded at least one working directory; if none was
                // loaded, the outer catch turns this exception into the returned code 9008.
                if (listWorkingDirectories.Keys.Count <= 0)
                    throw new Exception("Не заданы каталоги для обработки.");
                // The template directories gathered by InitPaths reach the parser through
                // listParameters; ParseFile reads them under the same key and passes them to each
                // converter.
                if (listSXP.Count > 0)
                    listParameters["SourceXmlPaths"] = listSXP;
                
				StreamReader srReader = null;
				string[] fNames = null;
                bool bCompliteFile = false;
                // In union mode the finished files wait for the merged output to be written.
                Dictionary<string, InputFileLoadAction> unionFiles = new Dictionary<string, InputFileLoadAction>();

                //Список общих параметров для задания параметров обработки
                //конкретного формата
                Dictionary<string, string> listCD = null;
                //Шаблон файла для поиска
                string sSearchPattern = "";
                //Объединять входные файлы
                bool bUnV = true;
                {
                    // Union mode stays on unless the value is "false" in any letter case; for
                    // example "False" turns it off, while "no" or "0" leave it on.
                    if (listSettings.ContainsKey("UnionInputFiles")
                        && listSettings["UnionInputFiles"].ToUpper() == "FALSE")
                        bUnV = false;
                }
                //Удалять пустые узлы в XmlDocument
                bool bXmlRemoveEmpty = true;
                // Keeps the global XmlRemoveEmpty decision so each directory iteration can start
                // from it again before a per-directory override is applied.
                bool bv = true;
                {//XmlRemoveEmpty
                    if (listSettings.ContainsKey("XmlRemoveEmpty")
                        && listSettings["XmlRemoveEmpty"].ToUpper() == "FALSE") {
                        bXmlRemoveEmpty = false;
                    }
                    bv = bXmlRemoveEmpty;
                }

                //Чистим список выходных файлов и их данных
                parser.InitResult();

				foreach (string wrk_dir in listWorkingDirectories.Keys) {
					// Per-directory values replace global values that share a key; for example, a
					// Dir element with its own SearchPattern replaces the global "*.txt". The cast
					// relies on InitWorkingDirectories having stored a string dictionary for each
					// directory.
					listCD = SetCommonSettings(listSettings, (Dictionary<string, string>)listWorkingDirectories[wrk_dir]);
                    // The key is always present, because InitPaths puts a default SearchPattern
                    // into listSettings and the merge keeps it.
                    sSearchPattern = listCD["SearchPattern"];
                    // bool.ToString gives "True" or "False", and ParseFile compares the
                    // upper-cased value with "FALSE", so the parser follows the same global
                    // decision; any per-directory UnionInputFiles value is overwritten here.
                    listCD["UnionInputFiles"] = bUnV.ToString();
                    bXmlRemoveEmpty = bv;
                    // In non-union mode the directory's own XmlRemoveEmpty setting replaces the
                    // global one.
                    if(!bUnV) {
                        bXmlRemoveEmpty = true;
                        if (listCD.ContainsKey("XmlRemoveEmpty")
                            && listCD["XmlRemoveEmpty"].ToUpper() == "FALSE") {
                            bXmlRemoveEmpty = false;
                        }
                    }
					// Only files directly inside the directory are returned; subdirectories are
					// not searched.
					fNames = Directory.GetFiles(wrk_dir, sSearchPattern);
					foreach (string fName in fNames) {
						try {
                            // Reset for each file, so the finally block cannot close a reader left
                            // from the previous file, and the file counts as failed until
                            // ParseFile returns.
                            srReader = null;
                            bCompliteFile = false;
							SetLog("Обработка файла " + fName, "");

                            // InitActions stores action names trimmed and upper-cased, so a
                            // configured name such as "BeforeOpenRoot" matches. RunAction throws
                            // on any result code other than 0 or 1, which marks the file as failed
                            // before it is opened.
                            if (listActions.ContainsKey("BEFOREOPENROOT"))
                                RunAction("BEFOREOPENROOT", fName, (XmlNode)listActions["BEFOREOPENROOT"], listCD);

                            srReader = new StreamReader(fName, encoding);

							try {//onSetLog
                                // Removing before adding leaves exactly one subscription, because
                                // delegates to the same method on the same instance compare equal.
                                parser.onSetLog -= new EventSetLog(parser_onSetLog);
                                parser.onSetLog += new EventSetLog(parser_onSetLog);

                                // ParseFile also closes the reader in its own finally block, so
                                // the reader is closed even when parsing throws.
                                parser.ParseFile(fName, srReader, listFormats, listCD, listParameters);
                                
							} finally {
								parser.onSetLog -= new EventSetLog(parser_onSetLog);
							}
                            if (srReader != null)
                                srReader.Close();

                            srReader = null;
                            // Set only after a complete parse, so the finally block can tell a
                            // success from a failure.
                            bCompliteFile = true;
						} catch (Exception ff) {
                            bCompliteFile = false;
							++iCountFilesWithErrors;
							SetLog("", " " + ff.Message);
                            // In union mode the rethrow stops all remaining files and directories.
                            // This file's finally block still runs first and applies its
                            // input-file action with the failure flag set. After that the outer
                            // catch returns 9008 and SetResult is never called.
                            if (bUnV)
                                throw ff;
						} finally {
							// Counts every file that was attempted, including failed ones; the
							// union-mode write below needs this count to be above zero.
							++iCountFiles;
                            if (srReader != null)
                                srReader.Close();

                            srReader = null;
                            try {
                                // InitPaths always puts a default InputFileAction into
                                // listSettings, so the value here is either that global value or a
                                // per-directory override.
                                string strInputFileAction = "Move";
                                if (listCD.ContainsKey("InputFileAction"))
                                    strInputFileAction = listCD["InputFileAction"];
                                InputFileLoadAction inputFileAction = InputFileLoadAction.Move;
                                try {
                                    // Enum.Parse without ignoreCase needs the exact member name; a
                                    // value such as "move" or an unknown name throws and falls
                                    // back to Move.
                                    inputFileAction = (InputFileLoadAction)
                                        Enum.Parse(typeof(InputFileLoadAction), strInputFileAction);
                                } catch { inputFileAction = InputFileLoadAction.Move; }
                                // The failure flag is passed so the file can be handled
                                // differently after an error; in union mode a successful file is
                                // handled only once the merged output is written.
                                if (bUnV && bCompliteFile)
                                    unionFiles[fName] = inputFileAction;
                                else
                                    CommonFunctions.EndPersoFileAction(inputFileAction, fName, !bCompliteFile, false);

							} catch (Exception fff) {
                                // A failure in the input-file action is only logged; it does not
                                // change iCountFilesWithErrors.
                                SetLog("", fff.Message);
							}
						}
					}
				}
                //Если общая обработка и входные файлы обработаны без ошибок,
                //записываем результат в выходные файлы
				if (iCountFilesWithErrors <= 0) {
                    // Output is written only when no file failed and at least one file was
                    // processed. The deferred input-file actions run only after SetResult has
                    // saved every document, and always with the failure flag cleared. If SetResult
                    // throws, the deferred actions do not run and Run returns 9008.
                    if (bUnV && iCountFiles > 0) {
                        try {
                            parser.onSetLog -= new EventSetLog(parser_onSetLog);
                            parser.onSetLog += new EventSetLog(parser_onSetLog);
                            parser.SetResult(bXmlRemoveEmpty);
                            foreach (string f in unionFiles.Keys)
                                CommonFunctions.EndPersoFileAction(unionFiles[f], f, false, false);
                        } finally {
                            parser.onSetLog -= new EventSetLog(parser_onSetLog);
                        }
                    }
				}
			} catch (Exception ff) {
				// Keeps the first error message and code if one was already set.
				if (errMessage.Length <= 0)
					errMessage = ff.Message;
				if (err == 0)
					err = (uint)9008;
            } finally {
                // The summary is logged whether Run succeeds or fails.
                SetLog("Обработано " + iCountFiles + " файлов, из них с ошибками " + iCountFilesWithErrors, "");
			}
			return err;
		}

		//IDataProcessing
		//Функция инициализации
		public uint Init(XmlDocument docSettings, out string errMessage) {
			// The order of steps matters. InitAdditionalActions runs first, because InitActions
			// throws when actions are configured but no additional-actions object is present.
			// listSettings is cleared before InitPaths refills it. parser.Init receives whatever
			// object ended up in addActions. Any exception is returned as code 9020 together with
			// its message.
			errMessage = "";
			uint err = 0;
			try {
				if (docSettings == null || docSettings.DocumentElement == null)
					throw (new Exception("Не заданы настройки."));
				//Считываем настройки
				this.docSettings = docSettings;
				listSettings.Clear();
                InitAdditionalActions();
                InitActions();
				InitWorkingDirectories();
                InitPaths();
                InitFormats();
                parser.Init(addActions);

            } catch (Exception ff) {
				if (errMessage.Length <= 0)
					errMessage = ff.Message;
				if (err == 0)
					err = (uint)9020;
			}
			return err;
		}

		//IDataProcessing
		//Функция возвращает объект реализующий IMultiEditSettings
		public IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage) {
			errMessage = "";
			try {
                if (addActions != null) {
                    object o = null;
                    uint err = 0;
                    // The additional-actions module can supply the editor: code 0 with a non-null
                    // object uses that object, and code 1 means no editor and no error. In any
                    // other case the code falls through to the default EditSettings, built from
                    // the first matching SettingsPath node, which may be null.
                    err = (uint)addActions.Run("EditSettings", "", (XmlNode)null, parentNode, null, null, out o, out errMessage);
                    if (err == 0 && o != null)
                        return (IMultiEditSettings)o;
                    else if (err == 1) {
                        //Возвращаем null без ошибки
                        errMessage = "";
                        return null;
                    }
                }

				XmlNode nodePath = parentNode.SelectSingleNode("Settings/ProcessingFormats/Format/ExternalFile/SettingsPath");
                return new EditSettings(parentNode, nodePath);

			} catch (Exception ff) {
				errMessage = ff.Message;
			}
			return null;
		}

		//Функция выводит строку в окно лога
		private void SetLog(string text, string textError) {
			// Parser and local messages always go out with id 1; messages from the
			// additional-actions module keep their own id through ps_onEventSetText.
			if (eSetText != null)
				eSetText(1, text, textError, null);
		}
		//Функция выводит строку в окно лога
		private void SetLog(string text, string textError, object color) {
			if (eSetText != null)
				eSetText(1, text, textError, color);
		}
        //Функция для установки лога
        private void parser_onSetLog(string text, string textError, object color) {
            SetLog(text, textError, color);
        }
        //Функция проверки и инициализации путей
        private string InitPath(XmlDocument docIni, string xpath, string text) {
            // Normalizes a required directory setting. The value is trimmed, one trailing
            // backslash is dropped, a relative path is resolved against the executing assembly's
            // directory, the directory is created, and the path comes back with a trailing
            // backslash. For example, "Out\" becomes "<assembly dir>\Out\". A missing or blank
            // element throws.
            XmlNode node = null;
            string strPath = "";
            node = docIni.DocumentElement.SelectSingleNode(xpath);
            if (node == null || node.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан каталог " + text);
            strPath = node.InnerText.Trim();
            if (strPath[strPath.Length - 1] == '\\')
                strPath = strPath.Remove(strPath.Length - 1);
            if (!Path.IsPathRooted(strPath))
                strPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + strPath;
            // CreateDirectory does nothing when the directory already exists, and it creates any
            // missing parent directories.
            Directory.CreateDirectory(strPath);
            strPath += "\\";
            return strPath;
        }
        //Функция загрузки путей
        private void InitPaths() {
            XmlNode node = null;
            string strw = "";
            //Путь к выходным XML-файлам
            strw = InitPath(docSettings, "Settings/Common/PathOut", "выходных файлов");
            listSettings["PathOut"] = strw;
            //Путь к файлам настроек обработки и описания формата
            strw = InitPath(docSettings, "Settings/Common/PathSettings", "файлов настроек");
            listSettings["PathSettings"] = strw;
            //Путь к XML-шаблонам
            strw = InitPath(docSettings, "Settings/Common/PathXMLTemplates", "файлов XML шаблонов");
            listSettings["PathXMLTemplates"] = strw;

            //Шаблон поиска входных файлов
            strw = "*.txt";
            // Search pattern defaults to "*.txt" when the element is absent or blank.
            node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/SearchPattern");
            if (node != null && node.InnerText.Trim().Length > 0)
                strw = node.InnerText.Trim();
            listSettings["SearchPattern"] = strw;

            //Объединение выходных XML-файлов одного название
            strw = "true";
            node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/UnionInputFiles");
            if (node != null && node.InnerText.Trim().Length > 0)
                strw = node.InnerText.Trim();
            listSettings["UnionInputFiles"] = strw;

            //Действия с входным файлом
            strw = "Move";
            node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/InputFileAction");
            if (node != null && node.InnerText.Trim().Length > 0)
                strw = node.InnerText.Trim();
            listSettings["InputFileAction"] = strw;

            // Template directories are normalized like InitPath but are not created; duplicates
            // are removed after normalization, so "Tpl" and "Tpl\" become one entry.
            listSXP.Clear();
            XmlNodeList nl = docSettings.DocumentElement.SelectNodes("Settings/SourceXml/Path");
            foreach (XmlNode nsxp in nl) {
                strw = nsxp.InnerText.Trim();
                if (strw.Length > 0) {
                    if (strw[strw.Length - 1] == '\\')
                        strw = strw.Remove(strw.Length - 1);
                    if (!Path.IsPathRooted(strw))
                        strw = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + strw;
                    strw += "\\";
                    if (!listSXP.Contains(strw))
                        listSXP.Add(strw);
                }
            }
            //findDuplicate - признак поиска дубликатов записей в выходных файлах
            strw = "";
            node = docSettings.DocumentElement.SelectSingleNode("Settings/SourceXml/FindAll");
            if (node != null && node.InnerText.Trim().Length > 0)
                strw = node.InnerText.Trim().ToUpper();
            // Stored upper-cased; an empty string when the element is absent or blank.
            listSettings["FindAll"] = strw;

            //Остальные настройки Settings/Common/
            XmlNode ncm = docSettings.DocumentElement.SelectSingleNode("Settings/Common");
            if (ncm != null) {
                foreach (XmlNode nnn in ncm.ChildNodes) {
                    // Keys set above are skipped, so the normalized PathOut and the other defaults
                    // are not overwritten. Other elements whose names start with "Path" are
                    // resolved to full paths, but unlike InitPath they are not created and get no
                    // trailing backslash. Empty elements are stored as "".
                    if (nnn.NodeType == XmlNodeType.Element && !listSettings.ContainsKey(nnn.Name)) {
                        strw = nnn.InnerText.Trim();
                        if (nnn.Name.ToUpper().StartsWith("PATH") && strw.Length > 0) {
                            if (strw[strw.Length - 1] == '\\')
                                strw = strw.Remove(strw.Length - 1);
                            if (!Path.IsPathRooted(strw))
                                strw = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + strw;
                        }
                        listSettings[nnn.Name] = strw;
                    }
                }
            }
        }
		//Функция загрузки рабочих директорий
		private void InitWorkingDirectories() {
			string strw = "";
			string wrk_dir = "";
			//Рабочие директории
			XmlNodeList nl = null;
			//Параметры одного рабочего каталога
			Dictionary<string, string> listD = null;
			//Загружаем рабочие директории
            strw = "";
			listWorkingDirectories.Clear();
			nl = docSettings.DocumentElement.SelectNodes("Settings/WorkingDirectories/Dir");
			//Цикл по рабочим каталогам
			foreach (XmlNode nd in nl) {
				//Входная папка
				wrk_dir = "";
				//Параметры одного рабочего каталога
				listD = new Dictionary<string, string>();
				foreach (XmlNode nnn in nd.ChildNodes) {
                    strw = "";
					if (nnn.NodeType == XmlNodeType.Element) {
						// Every element inside a Dir must have a value; an empty one stops Init.
						if (nnn.InnerText.Trim().Length <= 0)
							throw new Exception("Не задано значение элемента '" + nnn.Name + "' в настройках.");

						strw = nnn.InnerText.Trim();
						// An element named exactly "Path" is the input directory: it is kept
						// without a trailing backslash and is not created. Every other element
						// whose name starts with "Path", in any letter case, is created and gets a
						// trailing backslash.
						if (nnn.Name.ToUpper().StartsWith("PATH")) {
							if (strw[strw.Length - 1] == '\\')
								strw = strw.Remove(strw.Length - 1);
							if (!Path.IsPathRooted(strw))
								strw = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + strw;

							if (nnn.Name == "Path")
								wrk_dir = strw;
							else {
								Directory.CreateDirectory(strw);
								strw += "\\";
							}
						}
						try {
							// A repeated element name inside one Dir makes Dictionary.Add throw,
							// and the exception is rethrown with a prefix.
							listD.Add(nnn.Name, strw);
						} catch (Exception ff) {
							throw (new Exception("Значения для каталога : " + ff.Message));
						}
					}
				}
				if (wrk_dir.Length <= 0)
					throw (new Exception("Не найден элемент 'Path' в настройках."));
				// The input directory must already exist; unlike the other paths, it is never
				// created.
				if (!Directory.Exists(wrk_dir))
					throw (new Exception("Не найден путь к каталогу входных файлов : '" + wrk_dir + "'"));
				try {
					//Добавляем рабочую директорию
					listWorkingDirectories.Add(wrk_dir, listD);
				} catch (Exception ff) {
					throw (new Exception("Список каталогов : " + ff.Message));
				}
			}
		}


		//Функция загрузки объекта обработки дополнительных действий
        private void InitAdditionalActions() {
            // The additional-actions module is optional; without a Dll element, this method
            // returns without loading anything.
            XmlNode nc = docSettings.DocumentElement.SelectSingleNode("Settings/AdditionalActions/Dll");
            if (nc == null || nc.InnerText.Trim().Length <= 0)
                return;
            
            string strAdditionalDllPath = nc.InnerText.Trim();
            nc = docSettings.DocumentElement.SelectSingleNode("Settings/AdditionalActions/Class");
            if (nc == null || nc.InnerText.Trim().Length <= 0)
                throw (new Exception("Не задан класс дополнительных действий."));
            // The "as" cast gives null when the loaded object does not implement
            // IAdditionalActions, and the check below turns that into an exception.
            object o = CommonFunctions.LoadDll(strAdditionalDllPath, nc.InnerText.Trim());
            addActions = o as IAdditionalActions;
            if (addActions == null)
                throw (new Exception("Невозможно создать объект IAdditionalActions"));
		}
        //Функция загрузки действий
        private void InitActions() {
            listActions.Clear();
            XmlNodeList nl = docSettings.DocumentElement.SelectNodes("Settings/Actions/Action");
            foreach (XmlNode ndf in nl) {
                // Actions without a non-blank Name attribute are skipped.
                if (ndf.Attributes["Name"] != null && ndf.Attributes["Name"].Value != null && ndf.Attributes["Name"].Value.Trim().Length > 0) {
                    // Names are trimmed and upper-cased; two actions whose names differ only in
                    // case or spacing make Add throw.
                    listActions.Add(ndf.Attributes["Name"].Value.Trim().ToUpper(), ndf);
                }
            }

            if (listActions.Count > 0 && addActions == null)
                throw (new Exception("Объект IAdditionalActions не загружен."));
        }

        //Функция загрузки описания форматов
        private void InitFormats() {
            listFormats.Clear();
            TXTFormat fr = null;

            XmlNodeList nl = docSettings.DocumentElement.SelectNodes("Settings/ProcessingFormats/Format");
            foreach (XmlNode nc in nl) {
                // Formats keep their settings-file order, which matters because ParseFile uses the
                // first format whose GetConverter returns a converter.
                fr = new TXTFormat(bLoadExtDoc);
                fr.Init(nc);
                listFormats.Add(fr);
            }
            if (listFormats.Count <= 0)
                throw (new Exception("Не найдены форматы обработки"));
        }


        //Функция выполнения дополнительных действий
        private object RunAction(
            //Имя действия
            string action, 
            //Входная строка
            string sdata,
            //XML-узел описания действия
            XmlNode nc,
            //Список параметров
            Dictionary<string, string> listCD)
        {
            if (addActions == null)
                throw new Exception("Не задан модуль дополнительной обработки");
            object o = null;
            string errMessageA = "";

            // Event forwarding is optional; the subscription lasts only for this call and is
            // removed in the finally block, even when Run throws.
            IAdditionalActionsEvents iae = addActions as IAdditionalActionsEvents;
            uint errA = 0;
            try {
                if (iae != null) {
                    iae.onEventSetText -= new EventSetText(ps_onEventSetText);
                    iae.onEventSetText += new EventSetText(ps_onEventSetText);
                }
                //Производим действие
                errA = (uint)addActions.Run(action, sdata, nc, 
                    null, 
                    null,
                    listCD,
                    out o, out errMessageA);
            } finally {
                if (iae != null) {
                    iae.onEventSetText -= new EventSetText(ps_onEventSetText);
                }
            }

            // Code 0 returns the action's result, code 1 returns an empty string as a no-op, and
            // any other code throws with the module's message.
            if (errA == 0)
                return o;
            else if (errA == 1)
                return "";
            throw new Exception(errMessageA);
        }

        #region Обработка событий
        private void ps_onEventSetText(int id, string text, string textError, object color) {
            if (eSetText != null)
                eSetText(id, text, textError, color);
        }
        #endregion

        //Функция слияния настроек
        public static Dictionary<string, string> SetCommonSettings(Dictionary<string, string> lS, Dictionary<string, string> lD) {
            // Copies the global settings first and then the directory settings, so the directory
            // wins on a shared key; for example, global InputFileAction "Move" plus directory
            // "Copy" gives "Copy". Neither input dictionary is changed.
            Dictionary<string, string> lC = new Dictionary<string, string>();
            foreach (string ss in lS.Keys) {
                lC[ss] = lS[ss];
            }

            foreach (string sd in lD.Keys) {
                lC[sd] = lD[sd];
            }
            return lC;
        }
    }
}
