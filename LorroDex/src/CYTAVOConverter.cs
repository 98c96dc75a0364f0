/*
 * Converts batches of XML input files found in configured working directories, matching each file
 * to a processing format and handing it to one of two processing paths, and reports progress and
 * errors through events. Init must run before Run: it loads the optional add-in, named actions,
 * working directories, global settings and formats into the instance fields that Run then reads.
 * Run merges the global settings with each directory's own settings, loads every matching file,
 * picks the first format that accepts it, and sends it to InputConvert when the format is not
 * dynamic or to InputWhile when it is. Failed files have their partial output deleted. When
 * UnionInputFiles is set, the after-processing action and the final input-file disposition run
 * once for the whole batch instead of once per file.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Schema;

using ServiceInterfaces;

namespace LorroDex
{
	public class CYTAVOConverter : ServiceInterfaces.IDataProcessing
	{
		#region Operations
		/// <summary>
		/// Action names are upper-cased when InitActions stores them, so these keys must stay
		/// upper-case for ContainsKey lookups on listActions to match.
		/// </summary>
		protected const string DPA_BEFOREOPENROOT = "BEFOREOPENROOT";
		protected const string DPA_BEFOREPROCESS = "BEFOREPROCESS";
		protected const string DPA_AFTERPROCESS = "AFTERPROCESS";
		/// <summary>
		/// Key under which Run hands the loaded source documents (listDocs) back to the caller
		/// through listParameters.
		/// </summary>
		protected const string DPA_SOURCEXMLFILES = "SourceXmlFiles";
		#endregion
		/// <summary>
		/// Filled by Init from Settings/ProcessingFormats/Format in document order; that order
		/// decides which format wins when several could accept the same file.
		/// </summary>
		List<FindFormat> listFormats = new List<FindFormat>();

		/// <summary>
		/// Maps each input directory (full path, no trailing backslash) to its own
		/// Dictionary&lt;string, string&gt; of settings, stored as object and cast back in Run.
		/// </summary>
		protected Dictionary<string, object> listWorkingDirectories = new Dictionary<string, object>();
		InputConvert ic = new InputConvert();
		InputWhile iw = new InputWhile();

		public string pathOut = "";
		public string pathSettings = "";
		public string pathTemplates = "";
		public string nameInclude = "";
		public string pathOutPin = "";
		public bool bLoadExtDoc = true;
		string SearchPattern = "*.xml";

		protected Dictionary<string, object> listActions = new Dictionary<string, object>();
		/// <summary>
		/// Keyed by full input file path; each entry keeps the loaded XmlDocument for the dynamic
		/// path so the after-processing action can see every source.
		/// </summary>
		protected Dictionary<string, ServiceInterfaces.XmlFileData> listDocs = new Dictionary<string,ServiceInterfaces.XmlFileData>();
		protected ServiceInterfaces.IAdditionalActions addActions = null;

		int WarningLevel = 0;

		public ServiceInterfaces.InputFileLoadAction inputFileActionD = ServiceInterfaces.InputFileLoadAction.None;

		/// <summary>
		/// Global settings from the ini document; Run copies it per directory, and directory values
		/// override these.
		/// </summary>
		protected Dictionary<string, string> listSettings = new Dictionary<string, string>();
		protected bool bUnionInputFiles = false;
		protected string uid = "";
		protected string uidParent = "";
		#region IDataProcessing Members
		public event ServiceInterfaces.EventSetText onEventSetText;
		public event ServiceInterfaces.EventSetProgress onEventSetProgress;
		public event ServiceInterfaces.EventBreakService onEventBreakService;

		/// <summary>
		/// Returns 0 on success; on any exception returns 9020 and puts the first error message
		/// into errMessage. The order matters: the add-in must be loaded before InitActions, which
		/// rejects named actions without it, and InitPathsList passes the filled listActions on to
		/// InputWhile.Init.
		/// </summary>
		public uint Init(XmlDocument docIni, out string errMessage)
		{
			errMessage = "";
			uint ret = 0;
			try
			{
				if (docIni == null || docIni.DocumentElement == null)
                    throw new Exception("Не заданы настройки.");
                // listWorkingDirectories is not cleared here; InitWorkingDirectories clears it
                // itself.
                listFormats.Clear();
				listActions.Clear();
				listSettings.Clear();

				#region операции дополнительной обработки
				InitAdditionalActions(docIni);
				InitActions(docIni);
				#endregion операции дополнительной обработки

				#region Paths
				InitWorkingDirectories(docIni);
				InitPathsList(docIni);
				#endregion paths

				#region format
				FindFormat f = null;
				XmlNodeList nodes = null;

				nodes = docIni.DocumentElement.SelectNodes("Settings/ProcessingFormats/Format");
				foreach (XmlNode node in nodes)
				{
					// Each format is built with the current bLoadExtDoc flag and configured from
					// its own Format node.
					f = new FindFormat(bLoadExtDoc);
					f.Init(node);
					listFormats.Add(f);
				}
				// At least one format is required, because Run rejects every file that no format
				// accepts.
				if (listFormats.Count <= 0)
                    throw new Exception("Не найдены форматы обработки");
                #endregion
            }
            catch (Exception exc)
			{
				if (errMessage.Length <= 0)
					errMessage = exc.Message;
				if (ret == 0)
					ret = 9020;
			}
			return ret;
		}
		/// <summary>
		/// Returns 0 on success, or 9008 when an exception escapes the per-file handling, for
		/// example when no working directories are set or the user breaks between files. Errors in
		/// single files are only logged and counted. The summary line at the end reports how many
		/// files were processed and how many failed.
		/// </summary>
		public uint Run(Dictionary<string, object> listParameters, XmlDocument docSettings, out string errMessage)
		{
			errMessage = "";
			uint ret = 0;
			try
			{
				if (listWorkingDirectories.Keys.Count <= 0)
                    throw new Exception("Не заданы каталоги для обработки.");
                listDocs.Clear();

				XmlDocument doc = new XmlDocument();
				StreamWriter sw = null;
				StreamWriter swPin = null;
				string fileOut = "";
				string filePin = "";
				string[] files;
				int count = 0;
				int errCount = 0;
				bool bNoErr = false;

				int i = 0;
				FindFormat ff = null;
				// pOut keeps the global output path so that a per-directory PathOut override can
				// be undone after each file.
				string pOut = pathOut;
				// True only until the first non-dynamic file of a directory has been handled; it
				// is reset for every directory.
				bool bDeleteOutputData = true;
				string spin = "";

				XmlFileData fd = null;
				bool returnToCall = false;
				Dictionary<string, string> listSettingsWorkingDirectory = null;
				string pat = "";
				bUnionInputFiles = false;
				// The comparison ignores case, so "true" and "True" both switch on union mode.
				if (listSettings.ContainsKey("UnionInputFiles") && listSettings["UnionInputFiles"].ToUpper() == "TRUE")
					bUnionInputFiles = true;
				ServiceInterfaces.InputFileLoadAction localInputFileAction = inputFileActionD;
				bool bExitError = true;
				// Errors stop further processing by default; only an explicit "false" lets the
				// batch go on after a failed dynamic file.
				if (listSettings.ContainsKey("ExitError") && listSettings["ExitError"].ToUpper() == "FALSE")
					bExitError = false;
				// Stamped once per run in the invariant culture and copied into every directory's
				// merged settings.
				listSettings["DPA_RUNDATETIME"] = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);

				try
				{
					foreach (string path in listWorkingDirectories.Keys)
					{
						// Directory values override global ones: with global SearchPattern "*.xml"
						// and directory SearchPattern "*.txt", the merged value is "*.txt".
						listSettingsWorkingDirectory = SetCommonSettings(listSettings, (Dictionary<string, string>)listWorkingDirectories[path]);
						// Both settings loaders always store SearchPattern in listSettings, so
						// this key is present in every merged dictionary.
						pat = listSettingsWorkingDirectory["SearchPattern"];
						// Writes the effective global flag as "True" or "False" over whatever the
						// directory said.
						listSettingsWorkingDirectory["UnionInputFiles"] = bUnionInputFiles.ToString();

						// Pumps the Windows Forms message queue so the UI stays responsive and a
						// break request can reach onEventBreakService during long batches.
						System.Windows.Forms.Application.DoEvents();

						files = Directory.GetFiles(path, pat);
						bDeleteOutputData = true;
						foreach (string s in files)
						{
							System.Windows.Forms.Application.DoEvents();
							// This check is outside the per-file try, so a break here leaves both
							// loops and ends Run with error code 9008.
							if (onEventBreakService != null && onEventBreakService(this))
                                throw new Exception("Прервано пользователем!");

							returnToCall = false;
							pOut = pathOut;
							try
							{
								#region once
								// FileNameIn holds the full path and FileIn the bare name: for
								// C:\in\card01.xml they are "C:\in\card01.xml" and "card01".
								listSettingsWorkingDirectory["FileNameIn"] = s;
								listSettingsWorkingDirectory["FileIn"] = Path.GetFileNameWithoutExtension(s);
								ff = null;

								sw = null;
								swPin = null;
								fileOut = "";
								filePin = "";
								bNoErr = false;

								SetLog("-----------------------------------------------------------------------------", "", null);
								SetLog("Обработка файла " + s, "");

								// file settings
								if (listActions.ContainsKey(DPA_BEFOREOPENROOT))
									RunAction(DPA_BEFOREOPENROOT, s, (XmlNode)listActions[DPA_BEFOREOPENROOT], null);
								// The same XmlDocument instance is reloaded for every file.
								doc.Load(s);
								System.Windows.Forms.Application.DoEvents();
								// ищем формат файла
								for (i = 0; i < listFormats.Count; i++)
								{
									// A format that throws while testing the document counts as no
									// match, and the search goes on to the next format.
									try
									{
										if (listFormats[i].SetFindData(doc, listSettingsWorkingDirectory, ic))
										{
											ff = listFormats[i];
											break;
										}
									}
									catch (Exception)
									{
									}
								}

                                if (ff == null)
                                    throw new Exception("Неизвестный формат данных.");
                                // Per-directory output paths replace the fields only for this
                                // file; the finally block restores pathOut from pOut. With the
                                // Settings/Common layout, this is also how the global PathOut
                                // reaches the pathOut field.
                                if (listSettingsWorkingDirectory.ContainsKey("PathOut"))
									pathOut = (string)listSettingsWorkingDirectory["PathOut"];
								if (listSettingsWorkingDirectory.ContainsKey("PathOutPin"))
									pathOutPin = (string)listSettingsWorkingDirectory["PathOutPin"];

								// Starts from the global InputFileAction and takes the directory's
								// value only if it names a member of InputFileLoadAction.
								localInputFileAction = inputFileActionD;
								if (listSettingsWorkingDirectory.ContainsKey("InputFileAction"))
								{
									try
									{
										localInputFileAction = (ServiceInterfaces.InputFileLoadAction)Enum.Parse(typeof(ServiceInterfaces.InputFileLoadAction), (string)listSettingsWorkingDirectory["InputFileAction"]);
									}
									catch
									{
                                        throw new Exception("Неизвестное значение для InputFileAction : " + (string)listSettingsWorkingDirectory["InputFileAction"]);
                                    }
								}
								if (listActions.ContainsKey(DPA_BEFOREPROCESS))
								{
									RunAction(DPA_BEFOREPROCESS, s, (XmlNode)listActions[DPA_BEFOREPROCESS], ff);
								}

								System.Windows.Forms.Application.DoEvents();
								// This break check is inside the per-file try, so it is logged as
								// a failure of the current file and the loop goes on to the check
								// at the start of the next file.
								if (onEventBreakService != null && onEventBreakService(this))
                                    throw new Exception("Прервано пользователем!");
                                #endregion
                                #region NO UNION
                                // Non-dynamic formats go through InputConvert and end with
                                // continue. Dynamic formats fall through to the InputWhile section
                                // below.
                                if (!ff.IsDynamicSettings())
								{
									// not dynamic
									bExitError = true;
									// pat now holds the settings file name; the directory's file
									// list was already read, so reusing the variable does not
									// change which files are enumerated.
									pat = ff.GetFileSettings(out spin);
									SetLog(">>> Файл настроек : " + pat, "", Color.DarkSlateBlue);
									
									// bDeleteOutputData is true only for the first non-dynamic
									// file of each directory and is cleared right after.
									ic.ParseSettings(pat, pathSettings, listSettingsWorkingDirectory, bDeleteOutputData);
									bDeleteOutputData = false;
									
									fileOut = ic.GetNameFileOut(pathOut, s, doc, ff.NamespaceManager);
									// An empty pin name means no pin writer is opened, and swPin
									// stays null.
									filePin = ic.GetNameFilePin(pathOutPin, fileOut);

									// Output files are written in the Windows-1251 code page and
									// overwrite any existing file of the same name.
									sw = new StreamWriter(fileOut, false, System.Text.Encoding.GetEncoding("Windows-1251"));
									if (filePin.Length > 0)
										swPin = new StreamWriter(filePin, false, System.Text.Encoding.GetEncoding("Windows-1251"));
									try
									{
										// Removing before adding makes sure the handler is
										// attached only once, because removing a handler that is
										// not attached does nothing.
										ic.onSetLog -= new ServiceInterfaces.EventSetLog(pi_onSetLog);
										ic.onSetLog += new ServiceInterfaces.EventSetLog(pi_onSetLog);

										ic.ParseXml(doc, sw, swPin, ff, addActions); // parent node and out data
                                        if (sw != null)
										{
											// The writers are closed and set to null here, so the
											// finally block of the file loop does not close them
											// again.
											sw.Flush();
											sw.Close();
											SetLog("Файл " + fileOut + " записан.", "");
										}
										sw = null;
										if (swPin != null)
										{
											swPin.Flush();
											swPin.Close();
											SetLog("Файл " + filePin + " записан.", "");
										}
										swPin = null;

										// Setting bNoErr before continue keeps the finally block
										// from deleting the files just written.
										bNoErr = true;

										// continue skips the union section, but the enclosing
										// finally blocks still run, which unhooks the log handler,
										// counts the file and applies the input-file action.
										continue;
									}
									finally
									{
										ic.onSetLog -= new ServiceInterfaces.EventSetLog(pi_onSetLog);
									}
								}
								#endregion
								#region UNION
								returnToCall = false;

								try
								{
									// The per-file InputFileAction is given to the InputConvert
									// instance before the dynamic path runs.
									ic.inputFileAction = localInputFileAction;

									iw.onSetLog -= new ServiceInterfaces.EventSetLog(pi_onSetLog);
									iw.onSetLog += new ServiceInterfaces.EventSetLog(pi_onSetLog);
									iw.onEventBreakService += new ServiceInterfaces.EventBreakService(iw_onEventBreakService);
									try
									{
										// dynamic
										iw.ParseXml(ref doc, ff, addActions, s, pathSettings, pathOut, pathOutPin, out returnToCall);
										bNoErr = true;
                                    }
                                    catch (Exception exc)
									{
										// With ExitError in force the exception goes to the outer
										// per-file catch; otherwise the error is counted and
										// logged here, and processing of this file continues.
										if (bExitError)
											throw exc;
										bNoErr = false;
										errCount++;
										SetLog("", exc.Message);
									}
									// Only the first document seen for a given path is recorded.
									if (!listDocs.ContainsKey(s))
									{
										fd = new ServiceInterfaces.XmlFileData();
										fd.doc = doc;
										fd.fileName = s;
										listDocs[s] = fd;
									}

									// Without union mode, the after-processing action runs after
									// each dynamic file unless InputWhile reported returnToCall.
									// It receives all documents collected so far through
									// listParameters.
									if (!bUnionInputFiles && !returnToCall)
									{
										listParameters[DPA_SOURCEXMLFILES] = listDocs;
										if (listActions.ContainsKey(DPA_AFTERPROCESS))
											iw.RunAction(DPA_AFTERPROCESS, s, (XmlNode)listActions[DPA_AFTERPROCESS], listParameters);
									}
								}
								finally
								{
									iw.onSetLog -= new ServiceInterfaces.EventSetLog(pi_onSetLog);
								}
								#endregion
							}
							catch (Exception exc)
							{
								// Per-file errors are not rethrown, so the loop moves on to the
								// next file; with ExitError in force an extra line only marks the
								// log.
								bNoErr = false;
								errCount++;
								SetLog("", exc.Message, Color.Red);
								if (bExitError)
									SetLog("", "!!!!!!!!!!! Процесс прерван.", Color.Red);
							}
							finally
							{
								pathOut = pOut;
								// count includes failed files; the summary line relies on this.
								count++;

								if (sw != null)
									sw.Close();
								sw = null;

								if (swPin != null)
									swPin.Close();
								swPin = null;

								// On failure any partial outputs are removed. When a file failed
								// before its outputs were named, fileOut or filePin is empty, and
								// File.Delete then throws, which is swallowed here.
								if (!bNoErr)
								{
									// delete output files
									try
									{
										File.Delete(fileOut);
									}
									catch
									{
									}
									try
									{
										File.Delete(filePin);
									}
									catch
									{
									}
								}
								try
								{
									// Without union mode each input file is handled right away,
									// and the second argument tells whether it failed; in union
									// mode this is postponed to the final block.
									if (!bUnionInputFiles)
										ic.EndPersoFileAction(s, !bNoErr);
								}
								catch (Exception exc)
								{
									SetLog("", exc.Message);
								}
							}
						}
					}
				}
				finally
				{
					// True when there were no errors, or when errors were tolerated because
					// ExitError was false.
					bool bErrAll = errCount <= 0 || !bExitError;
					try
					{
						iw.SetEnd(bErrAll);
						if (bUnionInputFiles)
						{
							try
							{
								// The batch-wide after-processing action runs only if at least one
								// file was processed and errors are either absent or tolerated.
								if (count > 0 && (errCount <= 0 || !bExitError))
								{
									if (listActions.ContainsKey(DPA_AFTERPROCESS))
									{
										try
										{
											iw.onSetLog -= new ServiceInterfaces.EventSetLog(pi_onSetLog);
											iw.onSetLog += new ServiceInterfaces.EventSetLog(pi_onSetLog);

											iw.RunAction(DPA_AFTERPROCESS, "", (XmlNode)listActions[DPA_AFTERPROCESS], listParameters);
										}
										catch (Exception exc)
										{
											// A failing batch action marks every input as failed
											// before the exception propagates to the outer catch.
											bErrAll = false;
											throw exc;
										}
										finally
										{
											iw.onSetLog -= new ServiceInterfaces.EventSetLog(pi_onSetLog);
										}
									}
								}
							}
							finally
							{
								// Even when errors were tolerated, the inputs count as successful
								// only if no file failed: with errCount 2 and ExitError false,
								// bErrAll becomes false and every collected file is finalized as
								// failed.
								if (bErrAll)
									bErrAll = errCount <= 0;
								// Only files collected in listDocs, which are the ones that
								// reached the dynamic path, get the global InputFileAction here.
								foreach (ServiceInterfaces.XmlFileData fdd in listDocs.Values)
								{
									ServiceInterfaces.CommonFunctions.EndPersoFileAction(inputFileActionD, fdd.fileName, !bErrAll, false);
								}
							}
						}
					}
					finally
					{
						iw.SetEnd(false);
					}
				}

				// The collected documents are returned to the caller; when there are none, a stale
				// entry from an earlier run is removed.
				if (listDocs.Count > 0)
					listParameters[DPA_SOURCEXMLFILES] = listDocs;
				else if (listParameters.ContainsKey(DPA_SOURCEXMLFILES))
					listParameters.Remove(DPA_SOURCEXMLFILES);
				SetLog("Обработано " + count + " файлов, из них с ошибками " + errCount, "");
			}
			catch (Exception exc)
			{
				if (errMessage.Length <= 0)
					errMessage = exc.Message;
				if (ret == 0)
					ret = 9008;
			}
			return ret;
		}
		/// <summary>
		/// Passes InputWhile's break query through to the host; with no subscriber, processing is
		/// never interrupted.
		/// </summary>
		bool iw_onEventBreakService(object info)
		{
			if (onEventBreakService != null)
				return onEventBreakService(info);
			return false;
		}
		/// <summary>
		/// Forwards log lines from InputConvert and InputWhile under channel id 1.
		/// </summary>
		void pi_onSetLog(string text, string textError, object color)
		{
			if (onEventSetText != null)
				onEventSetText(1, text, textError, color);
		}
		/// <summary>
		/// Unlike pi_onSetLog, this keeps the channel id that the add-in supplies.
		/// </summary>
		void ps_onEventSetText(int id, string text, string textError, object color)
		{
			if (onEventSetText != null)
				onEventSetText(id, text, textError, color);
		}
		/// <summary>
		/// Returns the first configured format's findPath, or an empty string when Init has loaded
		/// no formats.
		/// </summary>
		public string GetCurrentFindPath()
		{
			if (listFormats.Count > 0)
				return listFormats[0].findPath;
			return "";
		}
		/// <summary>
		/// Asks the add-in first through its "EditSettings" action. A result of 0 with an object
		/// uses that object, and 1 means the add-in declines, so null is returned with no error.
		/// Any other result falls back to the built-in EditSettings, which is bound to the first
		/// format's external SettingsPath node. Exceptions return null with the message set.
		/// </summary>
		public ServiceInterfaces.IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage)
		{
			errMessage = "";
			try
			{
				if (addActions != null)
				{
					object opar = null;
					uint ret = addActions.Run("EditSettings", "", null, parentNode, ic, listFormats, out opar, out errMessage);
					if (ret == 0 && opar != null)
						return (ServiceInterfaces.IMultiEditSettings)opar;
					else if (ret == 1)
					{
						errMessage = "";
						return null;
					}
				}

				XmlNode nodeSettingsPath = parentNode.SelectSingleNode("Settings/ProcessingFormats/Format/ExternalFile/SettingsPath");

				return new EditSettings(parentNode, nodeSettingsPath);
			}
			catch (Exception exc)
			{
				errMessage = exc.Message;
			}
			return null;
		}
		#endregion //IDataProcessing Members
		/// <summary>
		/// With no subscriber to onEventSetText the message is dropped.
		/// </summary>
		private void SetLog(string text, string textError)
		{
			if (onEventSetText != null)
				onEventSetText(1, text, textError, null);
		}
		private void SetLog(string text, string textError, object color)
		{
			if (onEventSetText != null)
				onEventSetText(1, text, textError, color);
		}
		/// <summary>
		/// Reads the flat Settings/... layout, used when there is no Settings/Common node. Each
		/// path is trimmed, has one trailing backslash removed, is made absolute against the
		/// executing assembly's folder, and gets a trailing backslash again. Example: "Out\"
		/// becomes "Out", then "&lt;assembly folder&gt;\Out", the directory is created, and the
		/// result is "&lt;assembly folder&gt;\Out\".
		/// </summary>
		void InitPaths(XmlDocument docIni)
		{
			XmlNode node = null;
			WarningLevel = 0;
			listSettings["WarningLevel"] = "0";
			node = docIni.DocumentElement.SelectSingleNode("Settings/WarningLevel");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				try
				{
					// A WarningLevel that does not parse is ignored, leaving the level 0 and the
					// stored setting "0".
					WarningLevel = int.Parse(node.InnerText.Trim());
					listSettings["WarningLevel"] = node.InnerText.Trim();
				}
				catch
				{
				}
			}
			node = docIni.DocumentElement.SelectSingleNode("Settings/PathOut");
			// The empty case is rejected before the last character is indexed, so the
			// trailing-backslash check cannot run on an empty string.
			if (node == null || node.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан каталог для выходных файлов");
            pathOut = node.InnerText.Trim();
			if (pathOut[pathOut.Length - 1] == '\\')
				pathOut = pathOut.Remove(pathOut.Length - 1);
			if (!Path.IsPathRooted(pathOut))
				pathOut = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + pathOut;
			Directory.CreateDirectory(pathOut);
			pathOut += @"\";
			listSettings["PathOut"] = pathOut;

			node = docIni.DocumentElement.SelectSingleNode("Settings/PathSettings");
			if (node == null || node.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан каталог файлов настроек.");
            pathSettings = node.InnerText.Trim();
			if (pathSettings[pathSettings.Length - 1] == '\\')
				pathSettings = pathSettings.Remove(pathSettings.Length - 1);
			if (!Path.IsPathRooted(pathSettings))
				pathSettings = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + pathSettings;
			// Unlike the output folders, the settings folder is never created; it must already
			// exist.
			if (!Directory.Exists(pathSettings))
                throw new Exception("Не найден каталог файлов настроек.");
            pathSettings += @"\";
			listSettings["PathSettings"] = pathSettings;

			SearchPattern = "*.xml";
			node = docIni.DocumentElement.SelectSingleNode("Settings/SearchPattern");
			if (node != null && node.InnerText.Trim().Length > 0)
				SearchPattern = node.InnerText.Trim();
			listSettings["SearchPattern"] = SearchPattern;

			pathTemplates = "";
			node = docIni.DocumentElement.SelectSingleNode("Settings/PathTemplates");
			// Templates, include file and pin folder are optional; when absent, they are stored as
			// empty strings.
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				pathTemplates = node.InnerText.Trim();
				if (pathTemplates[pathTemplates.Length - 1] == '\\')
					pathTemplates = pathTemplates.Remove(pathTemplates.Length - 1);
				if (!Path.IsPathRooted(pathTemplates))
					pathTemplates = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + pathTemplates;
				if (!Directory.Exists(pathTemplates))
                    throw new Exception("Не найден каталог файлов шаблонов.");
                pathTemplates += @"\";
			}
			listSettings["PathTemplates"] = pathTemplates;

			nameInclude = "";
			node = docIni.DocumentElement.SelectSingleNode("Settings/IncludeFile");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				nameInclude = node.InnerText.Trim();
				if (!Path.IsPathRooted(nameInclude))
					nameInclude = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + nameInclude;
				if (!File.Exists(nameInclude))
                    throw new Exception("Не найден включаемый файл : " + nameInclude);
            }
			listSettings["IncludeFile"] = nameInclude;


			pathOutPin = "";
			node = docIni.DocumentElement.SelectSingleNode("Settings/PathOutPin");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				pathOutPin = node.InnerText.Trim();
				if (pathOutPin[pathOutPin.Length - 1] == '\\')
					pathOutPin = pathOutPin.Remove(pathOutPin.Length - 1);
				if (!Path.IsPathRooted(pathOutPin))
					pathOutPin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + pathOutPin;
				Directory.CreateDirectory(pathOutPin);
				pathOutPin += @"\";
			}
			listSettings["PathOutPin"] = pathOutPin;



			string inputFileActionText = "None";
			node = docIni.DocumentElement.SelectSingleNode("Settings/InputFileAction");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				inputFileActionText = node.InnerText.Trim();
			}
			inputFileActionD = ServiceInterfaces.InputFileLoadAction.None;
			try
			{
				// Enum.Parse matches names case-sensitively here, so the text must match an
				// InputFileLoadAction member exactly.
				inputFileActionD = (ServiceInterfaces.InputFileLoadAction)Enum.Parse(typeof(ServiceInterfaces.InputFileLoadAction), inputFileActionText);
			}
			catch
			{
                throw new Exception("Неизвестное значение для InputFileAction : " + inputFileActionText);
            }
			listSettings["InputFileAction"] = inputFileActionText;





			bUnionInputFiles = false;
			node = docIni.DocumentElement.SelectSingleNode("Settings/UnionInputFiles");
			if (node != null && node.InnerText.Trim().ToUpper() == "TRUE")
				bUnionInputFiles = true;
			listSettings["UnionInputFiles"] = bUnionInputFiles.ToString();


			// Both InputConvert and InputWhile are initialized only after all settings have been
			// read, so they receive the final values.
			ic.Init(nameInclude, pathTemplates, WarningLevel, listSettings);
			iw.Init(nameInclude, pathTemplates, WarningLevel, bUnionInputFiles, inputFileActionD, listActions);
		}
		/// <summary>
		/// Applies the same trim, backslash and rooting normalization as InitPaths, creates the
		/// folder, and returns it with a trailing backslash. It throws when the node is missing or
		/// empty, and callers use that to treat a folder as required or optional.
		/// </summary>
		string InitPath(XmlDocument docIni, string xpath, string text)
		{
			XmlNode node = null;
			string s = "";

			node = docIni.DocumentElement.SelectSingleNode(xpath);
			if (node == null || node.InnerText.Trim().Length <= 0)
                throw new Exception(@"Не задан каталог " + text);
            s = node.InnerText.Trim();
			if (s[s.Length - 1] == '\\')
				s = s.Remove(s.Length - 1);
			if (!Path.IsPathRooted(s))
				s = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + s;
			Directory.CreateDirectory(s);
			s += @"\";
			return s;
		}

		/// <summary>
		/// Reads the Settings/Common layout, or falls back to InitPaths when there is no Common
		/// node. Unlike InitPaths, it leaves the pathOut field alone and only stores PathOut in
		/// listSettings. It also creates the settings folder instead of requiring it to exist.
		/// </summary>
		void InitPathsList(XmlDocument docSettings)
		{
			#region Paths
			XmlNode node = null;
			XmlNode nodeList = null;
			string s2 = "";

			nodeList = docSettings.DocumentElement.SelectSingleNode("Settings/Common");
			if (nodeList == null)
			{
				InitPaths(docSettings);
				return;
			}

			WarningLevel = 0;
			listSettings["WarningLevel"] = "0";
			node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/WarningLevel");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				try
				{
					WarningLevel = int.Parse(node.InnerText.Trim());
					listSettings["WarningLevel"] = node.InnerText.Trim();
				}
				catch
				{
				}
			}

			s2 = InitPath(docSettings, "Settings/Common/PathOut", "выходных файлов");
			listSettings["PathOut"] = s2;
			s2 = InitPath(docSettings, "Settings/Common/PathSettings", "файлов настроек");
			listSettings["PathSettings"] = s2;
			pathSettings = s2;
			s2 = "*.xml";
			node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/SearchPattern");
			if (node != null && node.InnerText.Trim().Length > 0)
				s2 = node.InnerText.Trim();
			listSettings["SearchPattern"] = s2;

			pathTemplates = "";
			s2 = "";
			try
			{
				// PathTemplates is optional here: a missing node leaves pathTemplates empty.
				pathTemplates = InitPath(docSettings, "Settings/Common/PathTemplates", "файлов шаблонов");
			}
			catch
			{
			}
			listSettings["PathTemplates"] = pathTemplates;

			nameInclude = "";
			s2 = "";
			node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/IncludeFile");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				s2 = node.InnerText.Trim();
				if (!Path.IsPathRooted(s2))
					s2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + s2;
				if (!File.Exists(s2))
                    throw new Exception("Не найден включаемый файл : " + s2);
                nameInclude = s2;
			}
			listSettings["IncludeFile"] = nameInclude;


			pathOutPin = "";
			s2 = "";
			try
			{
				// PathOutPin is optional in the same way.
				pathOutPin = InitPath(docSettings, "Settings/Common/PathOutPin", "файлов PIN");
			}
			catch
			{
			}
			listSettings["PathOutPin"] = pathOutPin;


			s2 = "None";
			node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/InputFileAction");
			if (node != null && node.InnerText.Trim().Length > 0)
			{
				s2 = node.InnerText.Trim();
			}
			inputFileActionD = ServiceInterfaces.InputFileLoadAction.None;
			try
			{
				inputFileActionD = (ServiceInterfaces.InputFileLoadAction)Enum.Parse(typeof(ServiceInterfaces.InputFileLoadAction), s2);
			}
			catch
			{
                throw new Exception("Неизвестное значение для InputFileAction : " + s2);
            }
			listSettings["InputFileAction"] = s2;



			s2 = "false";
			bUnionInputFiles = false;
			node = docSettings.DocumentElement.SelectSingleNode("Settings/Common/UnionInputFiles");
			if (node != null && node.InnerText.Trim().Length > 0)
				s2 = node.InnerText.Trim();
			if (s2.ToUpper() == "TRUE")
				bUnionInputFiles = true;
			// The raw text is stored, not the normalized "True" or "False"; Run compares it
			// without regard to case.
			listSettings["UnionInputFiles"] = s2;



			// Any other Common child not already set is copied as a global setting. Names starting
			// with "PATH" (in any case) are made absolute but not created, and no trailing
			// backslash is added.
			foreach (XmlNode n in nodeList.ChildNodes)
			{
				if (n.NodeType == XmlNodeType.Element)
				{
					if (!listSettings.ContainsKey(n.Name))
					{
						s2 = n.InnerText.Trim();
						if (n.Name.ToUpper().StartsWith("PATH"))
						{
							if (s2[s2.Length - 1] == '\\')
								s2 = s2.Remove(s2.Length - 1);
							if (!Path.IsPathRooted(s2))
								s2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + s2;
						}
						listSettings[n.Name] = s2;
					}
				}
			}

			ic.Init(nameInclude, pathTemplates, WarningLevel, listSettings);
			iw.Init(nameInclude, pathTemplates, WarningLevel, bUnionInputFiles, inputFileActionD, listActions);
			#endregion paths
		}
		/// <summary>
		/// Builds listWorkingDirectories from Settings/WorkingDirectories/Dir. Every child element
		/// must be non-empty, and each Dir needs a Path element that names an existing directory.
		/// Duplicate child names in a Dir, or two Dirs with the same resolved Path, throw with the
		/// dictionary's message wrapped.
		/// </summary>
		void InitWorkingDirectories(XmlDocument docSettings)
		{
			string pathIn = "";
			string s = "";
			XmlNodeList nodesDir = null;
			Dictionary<string, string> listSettingsWorkingDirectory = null;
			#region Working directories
			pathIn = "";

			listWorkingDirectories.Clear();
			nodesDir = docSettings.DocumentElement.SelectNodes("Settings/WorkingDirectories/Dir");
			foreach (XmlNode node in nodesDir)
			{
				pathIn = "";
				listSettingsWorkingDirectory = new Dictionary<string, string>();
				foreach (XmlNode n in node.ChildNodes)
				{
					s = "";
					if (n.NodeType == XmlNodeType.Element)
					{
						if (n.InnerText.Trim().Length <= 0)
                            throw new Exception("Не задано значение элемента '" + n.Name + "' в настройках.");
                        s = n.InnerText.Trim();

						if (n.Name.ToUpper().StartsWith("PATH"))
						{
							if (s[s.Length - 1] == '\\')
								s = s.Remove(s.Length - 1);
							if (!Path.IsPathRooted(s))
								s = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + s;
							// The input folder keeps no trailing backslash and is not created.
							// Other PATH* folders are created and end in a backslash, which is the
							// form the output paths expect in Run.
							if (n.Name == "Path")
								pathIn = s;
							else
							{
								Directory.CreateDirectory(s);
								s += @"\";
							}
						}
						try
						{
							listSettingsWorkingDirectory.Add(n.Name, s);
						}
						catch (Exception exc)
						{
                            throw new Exception("Значения для каталога : " + exc.Message);
                        }
                    }
				}

				if (pathIn.Length <= 0)
                    throw new Exception("Не найден элемент 'Path' в настройках.");
                if (!Directory.Exists(pathIn))
                    throw new Exception("Не найден путь к каталогу входных файлов : '" + pathIn + "'");

                try
				{
					listWorkingDirectories.Add(pathIn, listSettingsWorkingDirectory);
				}
				catch (Exception exc)
				{
                    throw new Exception("Список каталогов : " + exc.Message);
                }
            }
			#endregion
		}
		/// <summary>
		/// Builds listWorkingDirectories in an older shape: Path is kept out of the per-directory
		/// dictionary, and only PathOut is normalized and created.
		/// </summary>
		void InitWorkingDirectories_Old(XmlDocument docIni)
		{
			string path = "";
			XmlNodeList nodesDir = null;
			Dictionary<string, string> listSettingsWorkingDirectory = null;

			path = "";

			listWorkingDirectories.Clear();
			nodesDir = docIni.DocumentElement.SelectNodes("Settings/WorkingDirectories/Dir");
			foreach (XmlNode node in nodesDir)
			{
				path = "";
				listSettingsWorkingDirectory = new Dictionary<string, string>();
				foreach (XmlNode n in node.ChildNodes)
				{
					if (n.NodeType == XmlNodeType.Element)
					{
						if (n.InnerText.Trim().Length <= 0)
                            throw new Exception("Не задано значение элемента '" + n.Name + "' в настройках.");
                        if (n.Name == "Path")
							path = n.InnerText.Trim();
						else
						{
							try
							{
								listSettingsWorkingDirectory.Add(n.Name, n.InnerText.Trim());
							}
							catch (Exception exc)
							{
                                throw new Exception("Значения для каталога : " + exc.Message);
                            }
                        }
					}
				}

				if (path.Length <= 0)
                    throw new Exception("Не найден элемент 'Path' в настройках.");
                if (path[path.Length - 1] == '\\')
					path = path.Remove(path.Length - 1);
				if (!Path.IsPathRooted(path))
					path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + path;
				if (!Directory.Exists(path))
                    throw new Exception("Не найден путь к каталогу входных файлов : '" + path + "'");
                try
				{
					listWorkingDirectories.Add(path, listSettingsWorkingDirectory);
				}
				catch (Exception exc)
				{
                    throw new Exception("Список каталогов : " + exc.Message);
                }

                if (listSettingsWorkingDirectory.ContainsKey("PathOut"))
				{
					path = (string)listSettingsWorkingDirectory["PathOut"];
					if (path[path.Length - 1] == '\\')
						path = path.Remove(path.Length - 1);
					if (!Path.IsPathRooted(path))
						path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + path;
					Directory.CreateDirectory(path);
					path += @"\";
					listSettingsWorkingDirectory["PathOut"] = path;
				}
			}
		}

		/// <summary>
		/// Loads the add-in only when Settings/AdditionalActions/Dll is non-empty; then Class is
		/// required, and the loaded object must implement IAdditionalActions.
		/// </summary>
		void InitAdditionalActions(XmlDocument docIni)
		{
			#region операции дополнительной обработки
			XmlNode nodeAddAction = null;

			nodeAddAction = docIni.DocumentElement.SelectSingleNode("Settings/AdditionalActions/Dll");
			if (nodeAddAction != null && nodeAddAction.InnerText.Trim().Length > 0)
			{
				string sAAFile = nodeAddAction.InnerText.Trim();
				nodeAddAction = docIni.DocumentElement.SelectSingleNode("Settings/AdditionalActions/Class");
				if (nodeAddAction == null || nodeAddAction.InnerText.Trim().Length <= 0)
                    throw new Exception("Не задан класс дополнительных действий.");

                object objAA = CommonFunctions.LoadDll(sAAFile, nodeAddAction.InnerText.Trim());
				addActions = objAA as ServiceInterfaces.IAdditionalActions;
				if (addActions == null)
                    throw new Exception("Невозможно создать объект IAdditionalActions");
            }
			#endregion операции дополнительной обработки
		}
		void InitActions(XmlDocument docIni)
		{
			#region операции дополнительной обработки
			XmlNodeList nodeActions = null;

			nodeActions = docIni.DocumentElement.SelectNodes("Settings/Actions/Action");
			foreach (XmlNode n in nodeActions)
			{
				// Only actions with a non-blank Name attribute are kept, keyed by the trimmed,
				// upper-cased name. Two actions with the same name make Add throw, and Init then
				// fails.
				if (n.Attributes["Name"] != null && n.Attributes["Name"].Value != null && n.Attributes["Name"].Value.Trim().Length > 0)
					listActions.Add(n.Attributes["Name"].Value.Trim().ToUpper(), n);
			}
			// Named actions can only run through the add-in, so declaring them without it is
			// rejected.
			if (listActions.Count > 0 && addActions == null)
                throw new Exception("Объект IAdditionalActions не загружен.");
            #endregion операции дополнительной обработки
        }
		/// <summary>
		/// Runs one named action through the add-in. Text events from the add-in are forwarded only
		/// during the call and are unhooked even if it throws. A return value of 0 yields the
		/// add-in's result, 1 yields an empty string, and any other value throws with the add-in's
		/// error message.
		/// </summary>
		object RunAction(string action, string sdata, XmlNode nc, FindFormat ff)
		{
			if (addActions == null)
                throw new Exception("Не задан модуль дополнительной обработки");
            string errMessage = "";
			object ret = null;
			ServiceInterfaces.IAdditionalActionsEvents aaEvents = addActions as ServiceInterfaces.IAdditionalActionsEvents;
			uint call = 0;
			try
			{
				if (aaEvents != null)
				{
					aaEvents.onEventSetText -= new ServiceInterfaces.EventSetText(ps_onEventSetText);
					aaEvents.onEventSetText += new ServiceInterfaces.EventSetText(ps_onEventSetText);
				}
				call = addActions.Run(action, sdata, nc, null, ic, ff, out ret, out errMessage);
			}
			finally
			{
				if (aaEvents != null)
				{
					aaEvents.onEventSetText -= new ServiceInterfaces.EventSetText(ps_onEventSetText);
				}
			}
			if (call == 0)
			{
				return ret;
			}
			else if (call == 1)
				return "";

            throw new Exception(errMessage);
        }
		#region Functions

		/// <summary>
		/// Returns a new dictionary and leaves both inputs unchanged. Keys in lD override keys in
		/// lS: with lS {PathOut=A, SearchPattern=*.xml} and lD {PathOut=B}, the result is
		/// {PathOut=B, SearchPattern=*.xml}.
		/// </summary>
		public static Dictionary<string, string> SetCommonSettings(Dictionary<string, string> lS, Dictionary<string, string> lD)
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			foreach (string s in lS.Keys)
				ret[s] = lS[s];
			foreach (string s in lD.Keys)
				ret[s] = lD[s];
			return ret;
		}
		#endregion Functions
	}
}
