/*
 * Reads card data from XML input files and prints each card through the ralveMex printer
 * interface, filling a job.xml template plus image files for every card. Init loads the XML
 * settings once: the folders, namespaces, printer configuration, field templates and optional chip
 * setup. Run must follow a successful Init; it scans PathIn and passes each file through ParseIn
 * and SetData. SetData loops over the card nodes, and PrintFields, ParseField and PrintData fill,
 * copy and print each card. Cards that fail are copied into docErr, a partial copy of the input
 * saved under PathFailedCards. When a card fails, the host is given a message, and the operator's
 * reply comes back through SetCustomCommand into the lock-guarded Command property.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Reflection;
using ServiceInterfaces;
using RalveMex;
using Beeping;

namespace DP_MIVOVIAPrint
{
	/// <summary>
	/// Implements both the processing-service and the custom-command interfaces, so one instance
	/// runs the print loop and also answers the host's dialog and toolbar calls; the two sides meet
	/// only through the Command property.
	/// </summary>
	public class MIVOVIAPrint : ServiceInterfaces.IDataProcessing, ServiceInterfaces.ICustomCommand
	{
		/// <summary>
		/// Field kinds parsed from a field's Type element with Enum.Parse: Text writes a value into
		/// job.xml or the chip argument list, File also copies a named file into the job folder.
		/// </summary>
		public enum TypeField
		{
			Text = 1,
			File
		}
		
		/// <summary>
		/// Parsed from ChipSetup/ChipProtocol; any value other than None turns on the chip step in
		/// PrintData, and the member name itself (for example "T1") is what gets passed to
		/// MoveToProtocol.
		/// </summary>
		public enum Chip_Protocol
		{
			T0,
			T1,
			RFID,
			None = -1
		}

		/// <summary>
		/// Kept from Init because SetData and PrintFields re-read the field lists from it for every
		/// card.
		/// </summary>
		private System.Xml.XmlDocument docSettings;
		/// <summary>
		/// Resolves prefixes in xpathParent for the input file and for the rebuilt failed-cards
		/// document; it is not passed to the per-field XPathIn queries.
		/// </summary>
		private System.Xml.XmlNamespaceManager nsmgr;
		/// <summary>
		/// Gates Run: processing happens only after an Init call has passed every settings check.
		/// </summary>
		private bool IsSuccessInit;

		MIVOVIAInterface ralveMex = new MIVOVIAInterface();
		private string PathIn = "";
		private string PathImages = "";
		private string PathJob = "";
		private string SearchPattern = "*.xml";
		private string PathFailedCards = "";
		
		/// <summary>
		/// Job name returned by the printer configuration; it names the subfolder of PathJob where
		/// job.xml and the copied images live.
		/// </summary>
		private string nameJob = "";
		/// <summary>
		/// Template file that is loaded, filled and saved again for every card, so it always holds
		/// the values of the last card handled.
		/// </summary>
		private string fileJob = "";
		
		private string EndString = "";
		private string delimiter = "";
		
		/// <summary>
		/// XPath, relative to the input's root element, that selects the card nodes; its steps
		/// before the last also define the skeleton of the failed-cards document.
		/// </summary>
		private string xpathParent = "";
		/// <summary>
		/// Path inside docErr under which failed cards are appended; empty means they go straight
		/// under the root element.
		/// </summary>
		private string xpathErr = "";
		
		/// <summary>
		/// When false, templates are still filled and files still copied and checked, but no
		/// printer call is made.
		/// </summary>
		private bool IsPrint = true;
		private InputFileLoadAction inputFileAction = InputFileLoadAction.Delete;
		
		private string prefix = "";
		
		/// <summary>
		/// Last command delivered by the host; SetData reads it after an error or a printed card
		/// and resets it to IDNOOP.
		/// </summary>
		private int command = (int)CustomCommand.IDNOOP;

		// Поток подачи звукового сигнала
		private Beeping.ThreadBeep threadBeep = new ThreadBeep();
		// Признак наличия звукового сигнала об ошибках
		private bool IsBeepErrorPrinter = true;
		
		private object objLock = new Object();
		
		Chip_Protocol chipProtocol = Chip_Protocol.None;
		string chipApplication = "";
		string chipWorkingDir = "";
		
		/// <summary>
		/// Every read and write goes through objLock, so a value stored by SetCustomCommand and the
		/// read-and-reset in SetData's retry loop are seen consistently.
		/// </summary>
		private int Command 
		{
			get 
			{
				lock (objLock)
					return command;
			}
			set
			{
				lock (objLock)
					command = value;
			}
		}
		
		// Событие для вывода сообщения в поле протоколирования
		public event EventSetText onEventSetText;
		// Событие для установки прогресса выполнения текущего действия (0 .. 100%);
		public event EventSetProgress  onEventSetProgress;
		// Событие, генерируемое сервисом, если необходимо прервать работу остального сервиса
		public event EventBreakService  onEventBreakService;
		
		/// <summary>
		/// Rebuilt for each input file by CreateFailedXml; ImportFailedCard adds cards to it and
		/// saves it to disk after each addition.
		/// </summary>
		private System.Xml.XmlDocument docErr;
		
		/// <summary>
		/// Reads the settings in a fixed order and stops at the first problem; the catch turns any
		/// exception into SETTINGS_ERROR with its message, and fields assigned before the failure
		/// keep their new values.
		/// </summary>
		public uint Init(XmlDocument docSettings, out string errMessage)
		{
			errMessage = "";
			uint errCode = (uint)ServiceErrors.NO_ERRORS;
			
			string uri = "";
			
			IsSuccessInit = false;
			
			try
			{
				if(docSettings == null || docSettings.DocumentElement == null) throw new Exception("Не заданы настройки.");
				
				this.docSettings = docSettings;
				
				XmlNode node = null;
				
				#region PathIn
				// The input folder is required; a trailing backslash is removed so later joins
				// with "\\" give one separator, and relative paths are resolved against the
				// assembly's folder rather than the current directory, e.g. "In\" becomes
				// "<assembly folder>\In".
				node = docSettings.DocumentElement.SelectSingleNode("Settings/PathIn");
				if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не задан путь к входным файлам.");
				
				PathIn = node.InnerText.Trim();
				if(PathIn[PathIn.Length - 1] == '\\') PathIn = PathIn.Remove(PathIn.Length - 1);
				
				if(!Path.IsPathRooted(PathIn))
					PathIn = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + PathIn;
				
				if(!Directory.Exists(PathIn)) throw new Exception("Не найден каталог входных файлов.");
				#endregion
				
				#region PathJob
				node = docSettings.DocumentElement.SelectSingleNode("Settings/PathJob");
				if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не задан путь к файлам шаблона.");
				
				PathJob = node.InnerText.Trim();
				if(PathJob[PathJob.Length - 1] == '\\') PathJob = PathJob.Remove(PathJob.Length - 1);
				
				if(!Path.IsPathRooted(PathJob))
					PathJob = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + PathJob;
				
				if(!Directory.Exists(PathJob)) throw new Exception("Не найден путь к файлам шаблона : '" + PathJob + "'");
				#endregion
				
				#region Namespaces
				// Each Namespace entry with a non-empty Uri must also have a Prefix, and entries
				// with an empty Uri are skipped; prefix ends up holding the last registered prefix
				// followed by a colon.
				nsmgr = new XmlNamespaceManager(docSettings.NameTable);
				
				prefix = "";
				XmlNodeList nList = null;
				
				nList = docSettings.DocumentElement.SelectNodes("Settings/Template/Namespaces/Namespace");
				foreach(XmlNode n in nList)
				{
					node = n.SelectSingleNode("Uri");
					if(node != null && node.InnerText.Trim().Length > 0)
					{
						uri = node.InnerText.Trim();
						node = n.SelectSingleNode("Prefix");
						if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не задан префикс");
					
						nsmgr.AddNamespace(node.InnerText.Trim(), uri);
						
						prefix = node.InnerText.Trim();
						prefix = uri.Length > 0 ? prefix +":" : "";
					}
				}
				#endregion
				
				#region PathFailedCards
				// Same normalisation as PathIn; the folder must already exist because
				// SaveFailedXml writes into it without creating it.
				node = docSettings.DocumentElement.SelectSingleNode("Settings/PathFailedCards");
				if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не задан путь к файлам шаблона.");
				
				PathFailedCards = node.InnerText.Trim();
				if(PathFailedCards[PathFailedCards.Length - 1] == '\\') PathFailedCards = PathFailedCards.Remove(PathFailedCards.Length - 1);
				
				if(!Path.IsPathRooted(PathFailedCards))
					PathFailedCards = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + PathFailedCards;
				
				if(!Directory.Exists(PathFailedCards)) throw new Exception("Не найден путь к файлам шаблона : '" + PathFailedCards + "'");
				#endregion
				
				delimiter = "";
				
				EndString = "";
				node = docSettings.DocumentElement.SelectSingleNode("Settings/EndString");
				if(node != null && node.InnerText.Trim().Length > 0) EndString = node.InnerText.Trim();
				
				IsPrint = true;
				// Printing is turned off only by the text "false" in any letter case; a missing
				// element or any other text leaves it on.
				node = docSettings.DocumentElement.SelectSingleNode("Settings/Print");
				if(node != null && node.InnerText.Trim().ToLower() == "false") IsPrint = false;
				
				#region Признак - выводить при ошибках звук
				IsBeepErrorPrinter = true;
				node = docSettings.DocumentElement.SelectSingleNode("Settings/Beep");
				// Same rule as Print: only "false" turns the error beep off.
				if(node != null && node.InnerText.Trim().ToLower() == "false") IsBeepErrorPrinter = false;
				#endregion

				#region InputFileAction
				// Required; the text must be a member name of InputFileLoadAction (Enum.Parse is
				// case-sensitive here), otherwise the parse error becomes a settings error.
				string inputFileActionText = "None";
				node = docSettings.DocumentElement.SelectSingleNode("Settings/InputFileAction");
				if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не заданы действия со входными файлами после обработки.");
				
				inputFileActionText = node.InnerText.Trim();
				inputFileAction = InputFileLoadAction.Delete;
				
				try
				{
					inputFileAction = (InputFileLoadAction)Enum.Parse(typeof(InputFileLoadAction), inputFileActionText);
				}
				catch
				{
					throw new Exception("Неизвестное значение для InputFileAction : " + inputFileActionText);
				}
				#endregion
				
				#region Printer
				// The printer node is handed to ralveMex.SetConfig, and the job name it yields
				// must have a folder holding job.xml, e.g. PathJob "C:\Jobs" with job "Card" needs
				// "C:\Jobs\Card\job.xml".
				node = docSettings.DocumentElement.SelectSingleNode("Settings/Printer");
				if(node == null) throw new Exception("Не найдены настройки принтера");
				
				ralveMex.SetConfig(node, "");
				
				nameJob = ralveMex.GetJob();
				
				fileJob = PathJob + "\\" + nameJob + "\\job.xml";
				if(!File.Exists(fileJob)) throw new Exception("Не найден файл : '" + fileJob + "'");
				#endregion

				#region Template
				node = docSettings.DocumentElement.SelectSingleNode("Settings/Template/XPathParent");
				if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не задан путь к элементам данных");
				xpathParent = node.InnerText.Trim();
				
				// Optional file mask for Directory.GetFiles; it falls back to "*.xml".
				SearchPattern = "*.xml";
				node = docSettings.DocumentElement.SelectSingleNode("Settings/SearchPattern");
				if(node != null && node.InnerText.Trim().Length > 0) SearchPattern = node.InnerText.Trim();
				#endregion
				
				#region ChipSetup
				// A missing or empty ChipProtocol leaves chipProtocol unchanged; a protocol other
				// than None requires Application, while WorkingDir is optional and loses any
				// trailing backslash.
				string chipP = "None";
				node = docSettings.DocumentElement.SelectSingleNode("Settings/Template/ChipSetup/ChipProtocol");
				if(node != null && node.InnerText.Trim().Length > 0)
				{
					chipP = node.InnerText.Trim();
					chipProtocol = Chip_Protocol.None;
					try
					{
						chipProtocol = (Chip_Protocol)Enum.Parse(typeof(Chip_Protocol), chipP);
					}
					catch
					{
						throw new Exception("Неизвестное значение для ChipProtocol : " + chipP);
					}
					
					if(chipProtocol != Chip_Protocol.None)
					{
						node = docSettings.DocumentElement.SelectSingleNode("Settings/Template/ChipSetup/Application");
						if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Не задано приложение для персонализации");
						chipApplication = node.InnerText.Trim();
						chipWorkingDir = "";
						
						node = docSettings.DocumentElement.SelectSingleNode("Settings/Template/ChipSetup/WorkingDir");
						if(node != null && node.InnerText.Trim().Length > 0) 
						{
							chipWorkingDir = node.InnerText.Trim();
							if(chipWorkingDir[chipWorkingDir.Length - 1] == '\\') chipWorkingDir = chipWorkingDir.Remove(chipWorkingDir.Length - 1);
						}
					}
				}
				#endregion

				// Set only after every check above has passed.
				IsSuccessInit = true;
			}
			catch(Exception ex)
			{
				if(errMessage.Length <= 0) errMessage = ex.Message;
				if(errCode == (uint)ServiceErrors.NO_ERRORS) errCode = (uint)ServiceErrors.SETTINGS_ERROR;
				
				IsSuccessInit = false;
			}
			
			return errCode;
		}
		// запуск сервиса
		public uint Run(Dictionary<string,object> listParameters, XmlDocument docSettings, out string errMessage)
		{
			errMessage = "";
			uint errCode = (uint)ServiceErrors.NO_ERRORS;
			
			if(!IsSuccessInit)
			{
				return Init(docSettings, out errMessage);
			}

			// Enables the Pause button for the duration of the run; the finally block disables it
			// again under the same key, which must match the button Name set in GetCustomButtons.
			Dictionary<string,string> enabledButtons = new Dictionary<string, string>();
			
			try
			{
				enabledButtons["MIVOVIAPrint.Pause"] = "Enabled:true";
				if(onEventEnabledButtons != null)
					onEventEnabledButtons(enabledButtons);
				
				// The file list is a snapshot, so files that arrive during the run wait for the
				// next Run call.
				string[] files = Directory.GetFiles(PathIn, SearchPattern);
				
				bool isSuccessFile = false;
				int countFiles = 0;
				int countError = 0;
				// Each file gets its own connect, readiness wait and ParseIn; a failure is logged
				// and counted and the loop moves on, except for the abort message, which is
				// rethrown to end the whole run.
				foreach(string file in files)
				{
					if(onEventSetText != null) onEventSetText(1, "Обработка файла " + file, "", null);
					
					isSuccessFile = false;
					try
					{
						try
						{
							if(IsPrint)
							{
								if(!ralveMex.Connect(out errMessage))
								{
									if(errMessage.Length <= 0) errMessage = "Соединение не установлено.";
									else errMessage = "Соединение с принтером : "+ errMessage;
									
									throw new Exception(errMessage);
								}
								
								if(!ralveMex.WaitForPrinterReady(out errMessage))
								{
									errMessage = "Ожидание готовности принтера : "+ errMessage;
									throw new Exception(errMessage);
								}
							}
							
							ParseIn(file);
							
							isSuccessFile = true;
						}
						catch(Exception ex)
						{
							isSuccessFile = false;
							
							countError++;
							
							if(onEventSetText != null) onEventSetText(1, "", ex.Message, null);
							
							// Compared by exact text with the message SetData throws when the
							// operator chooses to abort; only this exception leaves the per-file
							// loop.
							if(ex.Message == "Прервано пользователем.") throw;
						}
					}
					finally
					{
						// Runs after success, failure and abort alike; EndPersoFileAction receives
						// !isSuccessFile as its error flag, and the printer is disconnected after
						// every file so the next file connects afresh.
						countFiles++;
						
						// 12.05.2017 - Перенесено из обработки карт
						try
						{
							CommonFunctions.EndPersoFileAction(inputFileAction, file, !isSuccessFile, false);
						}
						catch(Exception ex) 
						{
							if(onEventSetText != null) onEventSetText(1, "", ex.Message, null);
						}
						
						try
						{
							ralveMex.Disconnect();
						}
						catch {}
					}
				}
				
				if(onEventSetText != null)
					onEventSetText(1, "Обработано " + countFiles + " файлов, из них с ошибками " + countError, "", null);
			}
			catch(Exception ex)
			{
				// Reached on abort or when the directory scan fails; the printer is told to abort,
				// any error from that is ignored, and the result is PROCESSING_ERROR.
				try
				{
					string errMivovia = "";
					ralveMex.Abort(out errMivovia);
				}
				catch {}
				
				if(errMessage.Length <= 0) errMessage = ex.Message;
				if(errCode == (uint)ServiceErrors.NO_ERRORS)
					errCode = (uint)ServiceErrors.PROCESSING_ERROR;
			}
			finally
			{
				// A failing final Disconnect is appended to the message and sets
				// END_PROCESSING_ERROR only if no earlier error code was set.
				try
				{
					enabledButtons["MIVOVIAPrint.Pause"] = "Enabled:false";
					if(onEventEnabledButtons != null)
						onEventEnabledButtons(enabledButtons);
				}
				catch {}
				
				try
				{
					ralveMex.Disconnect();
				}
				catch(Exception ex)
				{
					if(errMessage.Length > 0)
						errMessage += " Disconnect : ";
					
					errMessage += ex.Message;
					
					if(errCode == (uint)ServiceErrors.NO_ERRORS)
						errCode = (uint)ServiceErrors.END_PROCESSING_ERROR;
				}
			}
			return errCode;
		}
		
		// 05.12.2014 Формирование xml для настроек из файла сервиса
		public IMultiEditSettings GetEditSettings(XmlNode parentNode, out string errMessage)
		{
			errMessage = "";
			return null;
		}
		
		/// <summary>
		/// Load errors, for example malformed XML, propagate to Run's per-file catch and mark the
		/// file as failed.
		/// </summary>
		private void ParseIn(string file)
		{
			XmlDocument docIn = new XmlDocument();
			
			docIn.Load(file);
			
			SetData(docIn, file);
		}
		
		/// <summary>
		/// Expects at least 16 values in a fixed order: entries 0 to 12 go to job.xml elements
		/// n1..OMS, 13 and 14 are image file names, and 15 holds both magstripe tracks; a missing
		/// template element ends in a NullReferenceException.
		/// </summary>
		private void SetGraphics(string file, string[] split)
		{
			XmlDocument docJob = new XmlDocument();
			
			docJob.Load(fileJob);
			
			string Track = "";
			XmlNode node = null;
			
			node = docJob.DocumentElement.SelectSingleNode("n1");
			node.InnerText = split[0];
			
			node = docJob.DocumentElement.SelectSingleNode("n2");
			node.InnerText = split[1];
			
			node = docJob.DocumentElement.SelectSingleNode("n3");
			node.InnerText = split[2];
			
			node = docJob.DocumentElement.SelectSingleNode("n4");
			node.InnerText = split[3];
		
			node = docJob.DocumentElement.SelectSingleNode("FAM");
			node.InnerText = split[4];
			
			node = docJob.DocumentElement.SelectSingleNode("NAME");
			node.InnerText = split[5];
			
			node = docJob.DocumentElement.SelectSingleNode("FATHER");
			node.InnerText = split[6];
			
			node = docJob.DocumentElement.SelectSingleNode("SEX");
			node.InnerText = split[7];
			
			node = docJob.DocumentElement.SelectSingleNode("BIRTH");
			node.InnerText = split[8];
			
			node = docJob.DocumentElement.SelectSingleNode("EXP");
			node.InnerText = split[9];
			
			node = docJob.DocumentElement.SelectSingleNode("PAN");
			node.InnerText = split[10];
			
			node = docJob.DocumentElement.SelectSingleNode("SNILS");
			node.InnerText = split[11];
			
			node = docJob.DocumentElement.SelectSingleNode("OMS");
			node.InnerText = split[12];
			
			node = docJob.DocumentElement.SelectSingleNode("PHOTO");
			node.InnerText = "Photo" + Path.GetExtension(split[13]);
			
			node = docJob.DocumentElement.SelectSingleNode("SIGN");
			node.InnerText = "Sign" + Path.GetExtension(split[14]);
			
			// magstripe
			node = docJob.DocumentElement.SelectSingleNode("Magstripe/T1");
			// Track parsing example: "%BABC^X?;1234=5?" drops '%' and the following character,
			// giving "ABC^X?;1234=5?"; the text before "?;" becomes T1 ("ABC^X"), and the rest
			// minus its final '?' becomes T2 ("1234=5").
			if(split[15][0] != '%') 
			    throw new Exception("Неверный формат магнитной полосы.");
			Track = split[15].Substring(1);
			Track = Track.Substring(1);
			int n = Track.IndexOf("?;");
			if(n < 0) 
			    throw new Exception("Неверный формат магнитной полосы.");
			node.InnerText = Track.Substring(0, n);
			
			Track = Track.Substring(n + 2);
			if(Track[Track.Length - 1] != '?')
			    throw new Exception("Неверный формат магнитной полосы.");
			Track = Track.Remove(Track.Length - 1);
			
			node = docJob.DocumentElement.SelectSingleNode("Magstripe/T2");
			node.InnerText = Track;

			// The template is saved before the images are copied, so the file check below sees the
			// updated job.xml.
			docJob.Save(fileJob);
			
			// Images are looked up in a folder named after the input file beside it, e.g.
			// "C:\In\batch1.xml" gives "C:\In\batch1".
			PathImages = Path.GetDirectoryName(file) + "\\" + Path.GetFileNameWithoutExtension(file);
			if(!Path.IsPathRooted(PathImages)) PathImages = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
				+ "\\" + PathImages;
			
			string elPath = PathImages + "\\" + split[13];
			// Copies are renamed to Photo/Sign with the source extension and overwrite those of
			// the previous card, matching the names written into job.xml.
			File.Copy(elPath, PathJob + "\\" + nameJob + "\\Photo" + Path.GetExtension(split[13]), true);
			
			elPath = PathImages + "\\" + split[14];
			File.Copy(elPath, PathJob + "\\" + nameJob + "\\Sign" + Path.GetExtension(split[14]), true);
			
			foreach(string e in new string[] {PathJob + "\\" + nameJob + "\\job.xml",
			                                  PathJob + "\\" + nameJob + "\\Photo" + Path.GetExtension(split[13]),
			                                  PathJob + "\\" + nameJob + "\\Sign" + Path.GetExtension(split[14])})
			{
				if(!File.Exists(e)) throw new Exception("Не найден файл '" + e + "'");
			}
			
			string errMessage = "";
			if(IsPrint)
			{
				// Load, print and wait must all succeed in order; the first failure throws with
				// the printer's message.
				if(!ralveMex.LoadFile(nameJob, new string[] { PathJob + "\\" + nameJob + "\\job.xml",
				                                  PathJob + "\\" + nameJob + "\\Photo" + Path.GetExtension(split[13]),
				                                  PathJob + "\\" + nameJob + "\\Sign" + Path.GetExtension(split[14])
				                                 }, out errMessage))
					throw new Exception(errMessage);

				if(!ralveMex.PrintCard(nameJob, out errMessage))
					throw new Exception(errMessage);
				if(!ralveMex.WaitForPrinterReady(out errMessage))
					throw new Exception(errMessage);
			}
			
			if(onEventSetText != null)
				onEventSetText(1, "Карта '" + split[0] + split[1] + split[2] + "' напечатана.", "", null);
		}
		
		/// <summary>
		/// Builds docErr as an empty copy of the input's outer structure: top-level nodes are
		/// copied without children, then each xpathParent step except the last is found in the
		/// input and copied shallowly, one level below the previous one. Example: "Job/Cards/Card"
		/// copies Job and Cards and leaves xpathErr = "Job/Cards". A step missing from the input
		/// throws, and because SetData does not catch this, the whole file fails before any card is
		/// printed.
		/// </summary>
		private void CreateFailedXml(XmlDocument docI)
		{
			try
			{
				docErr = new XmlDocument();
				
				XmlNode newNode = null;
				
				// Объявление (при наличии во входном файле)
				foreach(XmlNode node in docI.ChildNodes)
				{
					newNode = docErr.ImportNode(node, false);
					docErr.AppendChild(newNode);
				}
				
				xpathErr = "";
				
				// Корневой элемент
				XmlNode nP = docErr.DocumentElement;
				
				#region той же структуры, что и в исходном файле
				XmlNode xnP = null;
				XmlNode nC = docI.DocumentElement; 
				string[] split = xpathParent.Split('/');				
				for(int l = 0; l < split.Length - 1; l++)
				{
					xnP = nC.SelectSingleNode(split[l], nsmgr);
					if(xnP == null) throw new Exception("Не найден элемент '" + split[l] + "' во входном файле.");
					
					newNode = docErr.ImportNode(xnP, false);
					nP.AppendChild(newNode);
					
					nC = xnP;
					nP = newNode;
					
					if(xpathErr.Length > 0) xpathErr += @"/";
					xpathErr += split[l];
				}
				#endregion
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		
		// Сортировка по возрастанию индексов
		private static int CompareIndexLog(IndexLog n1, IndexLog n2)
		{
			if(n1.index < n2.index) return -1;
			else return 1;
		}
		
		/// <summary>
		/// Adds a deep copy of the card under xpathErr and saves the whole document at once, so the
		/// file on disk holds every failed card so far even if processing stops later.
		/// </summary>
		private void ImportFailedCard(XmlDocument docI, XmlNode nc, string file)
		{
			if(docErr == null || docErr.DocumentElement == null)
				throw new Exception("Не создан документ для ошибочных карт.");
			
			XmlNode newNode = docErr.ImportNode(nc, true);
			
			XmlNode nP = xpathErr.Length > 0 ? docErr.DocumentElement.SelectSingleNode(xpathErr, nsmgr) : docErr.DocumentElement;
			nP.AppendChild(newNode);
			
			SaveFailedXml(file);
		}
		
		private void SaveFailedXml(string file)
		{
			// The failed-cards file takes the input file's name, so a later input with the same
			// name overwrites it.
			string fileErr = PathFailedCards + "\\" + Path.GetFileName(file);
			
			docErr.Save(fileErr);
		}
		
#region MIVOVIAPrint
		/// <summary>
		/// Processes every card node of one input file and keeps counts for the final summary.
		/// knownErrorCount holds the total number of cards so that, on abort, the cards never
		/// reached can be counted. Throws after the summary if any card ended with a real error,
		/// which makes Run treat the whole file as failed.
		/// </summary>
		private void SetData(XmlDocument docI, string file)
		{
			int countCards = 0;
			int countError = 0;
			int countPrinted = 0;
			int countNotError = 0;
			int countNotAdded = 0;
			
			int knownErrorCount = 0;
			int savedComm = (int)CustomCommand.IDNOOP;
			
			bool IsAddFailedXml = false;
			bool IsAbort = false;
			
			Dictionary<string,string> info = new Dictionary<string, string>();
			
			try
			{
				// docErr is cleared first so that ImportFailedCard can never append to the
				// document built for a previous file.
				docErr = null;
				CreateFailedXml(docI);
				
				string param = "";
				
				XmlNodeList xFields = null;
				
				xFields = docSettings.DocumentElement.SelectNodes("Settings/Template/Fields/Field");
				if(xFields.Count <= 0) throw new Exception("Не найдены описания полей");
				
				XmlNodeList nodes = docI.DocumentElement.SelectNodes(xpathParent, nsmgr);
				if(onEventSetText != null) onEventSetText(1, "Всего карт в файле : " + nodes.Count, "", Color.DarkSlateGray);
				
				knownErrorCount = nodes.Count;
				foreach(XmlNode n in nodes)
				{
					// Once the operator chooses command 3, every remaining card is copied into the
					// failed-cards file without printing; countNotError counts those copies and
					// countNotAdded counts copies that failed.
					if(IsAddFailedXml)
					{
						try
						{
							ImportFailedCard(docI, n, file);// запись в отдельный файл ошибочных карт
							countNotError++;
						
							if(onEventSetText != null) onEventSetText(1, "Карта №" + (countCards + 1) 
							                                          + " добавлена в новое задание.", "", null);
						}
						catch(Exception ex)
						{
							if(onEventSetText != null) onEventSetText(1, "", "Карта №" + (countCards + 1) 
							                                          + " (добавление) : " + ex.Message, null);
							
							countNotAdded++;
						}
						finally {countCards++;}
						continue;
					}

					try
					{
						try
						{
							// A retry runs PrintFields again, which reloads job.xml and rebuilds
							// the field values, files and log indexes from scratch.
							savedComm = (int)CustomCommand.IDNOOP;
							while(true)
							{
								try
								{
									param = "";
							
									// 24.04.2017 - Вынес обработку полей, т.к. при повторной попытке приходится по-новой
									//              формировать индексы
									param = PrintFields(xFields, n, countCards);
									
									countPrinted++;
									
									if(onEventSetText != null) 
										onEventSetText(1, "Карта '" + param + "' напечатана.", "", null);
									
									// The Pause button's command is checked only after a card has
									// printed; the "Пауза" exception brings up the operator
									// dialog, but that card already counts as printed.
									if(Command == (int)CustomCommand.EVENT_COMMAND_5) throw new Exception("Пауза");
									
									break;
								}
								catch(Exception ex)
								{
									// Command is read as soon as the event returns, so the
									// operator's choice must already be stored through
									// SetCustomCommand by then.
									if(onEventCustomCommand != null)
									{
										info.Clear();
										info["CLASS"]      = "DP_MIVOVIAPrint.MIVOVIAPrint";
										info["MSG"]        = ex.Message;
										info["ICONBITMAP"] = "";
								
										onEventCustomCommand(info);
									}

									// The command is read and then reset, so an old choice cannot
									// steer the next error.
									savedComm = Command;
									Command = (int)CustomCommand.IDNOOP;
							
									// Command 1 after a pause moves on to the next card, while
									// after a real error it loops and prints the card again.
									// Command 2 skips only a pause; after a real error it falls
									// through and counts as an error. Command 3 fails this card
									// and diverts the rest, command 4 aborts, and any other value
									// counts as an error.
									if(savedComm == (int)CustomCommand.EVENT_COMMAND_1)
									{
										// Повторить (after a pause the card is already printed)
										if(ex.Message.ToUpper() == "ПАУЗА") break;
									}
									else if(savedComm == (int)CustomCommand.EVENT_COMMAND_2 && ex.Message.ToUpper() == "ПАУЗА")
									{
										// Игнорировать
										break;
									}
									else if(savedComm == (int)CustomCommand.EVENT_COMMAND_3)
									{
										// Добавить ошибочные карты в новое задание
										IsAddFailedXml = true;
										throw ex;
									}
									else if(savedComm == (int)CustomCommand.EVENT_COMMAND_4)
									{
										// Прервать
										IsAbort = true;
										throw ex;
									}
									else
									{
										// Собственно ошибка
										throw ex;
									}
								}
							}
						}
						catch(Exception exc)
						{
							// Pause exceptions are neither counted as errors nor copied to the
							// failed file, because the card was printed.
							if(exc.Message.ToUpper() != "ПАУЗА") countError++;
							
							if(onEventSetText != null) onEventSetText(1, "", "---" + exc.Message, null);
							
							
							// The abort exception is thrown inside this try on purpose: the catch
							// below logs it and rethrows it, along with any failure to save the
							// failed card, which ends SetData at this card.
							try
							{
								// 24.04.2017 - Если карта напечатана до паузы, то добавлять ее в список ошибочных
								if(exc.Message.ToUpper() != "ПАУЗА")
									ImportFailedCard(docI, n, file);		// запись в отдельный файл ошибочных карт
								
								if(IsAbort) 
									throw new Exception("Прервано пользователем.");
							}
							catch(Exception e)
							{
								if(onEventSetText != null) onEventSetText(1, "", e.Message, null);
								
								throw e;
							}
						}
					}
					finally {countCards++;}
				}
			}
			finally
			{
				// The summary runs in finally, so it is also written after an abort or a
				// failed-cards save error. On abort, cards not reached are total minus processed:
				// with 10 cards and an abort on card 4, 6 are reported as not added.
				if(onEventSetText != null)
				{
					onEventSetText(1, "=====", "", Color.DarkSlateGray);
					
					onEventSetText(1, "Всего карт обработано : " + countCards, "", Color.DarkSlateGray);
					onEventSetText(1, "Обработано успешно : " + countPrinted, "", Color.DarkSlateGray);
					onEventSetText(1, "Обработано с ошибками (добавлено в новое задание) : " + countError, "", Color.DarkSlateGray);
					if(countNotError > 0)
						onEventSetText(1, "Добавлено в новое задание без обработки : " + countNotError, "", Color.DarkSlateGray);

					if(IsAbort) 
						countNotAdded = knownErrorCount - countCards;
					if(countNotAdded > 0)
						onEventSetText(1, "Не добавлено в новое задание : " + countNotAdded, "", Color.DarkMagenta);
				}
			}
			
			// Paused-but-printed cards do not make the file fail; only real card errors do.
			if(countError > 0) throw new Exception("===== Файл "+ file +" обработан с ошибками.");
			
			if(onEventSetText != null) onEventSetText(1, "===== Файл "+ file +" обработан успешно.", "", Color.Green);
		}
		
		/// <summary>
		/// Fills job.xml from the template fields and saves it, then gathers chip arguments from
		/// the ChipSetup fields, whose null job node sends their values into param instead. File
		/// names from both lists build up in listFiles, and the IndexLog entries build up the log
		/// text returned. An enabled chip protocol with no chip arguments stops the card before
		/// anything is sent to the printer.
		/// </summary>
		private string PrintFields(XmlNodeList xFields, XmlNode n, int count)
		{
			if(onEventSetText != null) onEventSetText(1, "Карта №" + (count + 1), "", null);
			
			XmlDocument docJob = new XmlDocument();
			docJob.Load(fileJob);
			
			List<IndexLog> listLog = new List<IndexLog>();
			List<string> listFiles = new List<string>();
			string param = "";
			
			for(int i = 0; i < xFields.Count; i++)
				ParseField(xFields[i], n, docJob.DocumentElement, listFiles, listLog, ref param);
			
			docJob.Save(fileJob);
			
			param = "";
			XmlNodeList xFieldsChip = null;
			
			xFieldsChip = docSettings.DocumentElement.SelectNodes("Settings/Template/ChipSetup/Fields/Field");
			for(int l = 0; l < xFieldsChip.Count; l++)
				ParseField(xFieldsChip[l], n, null, listFiles, listLog, ref param);
			
			if(chipProtocol != Chip_Protocol.None && param.Length <= 0)
				throw new Exception("Не заданы параметры для персонализации чипа");
			
			string cardText = "";
			
			cardText = GetCardText(listLog);
			
			PrintData(listFiles, param);
			
			return cardText;
		}
		
		/// <summary>
		/// Fills the given job document from the fields without saving it or printing; the file and
		/// log lists stay local.
		/// </summary>
		private void ParseFields(XmlDocument docJob, XmlNodeList xFields, XmlNode n, int count)
		{
			List<IndexLog> listLog = new List<IndexLog>();
			List<string> listFiles = new List<string>();
			
			string param = "";
			
			for(int i = 0; i < xFields.Count; i++)
				ParseField(xFields[i], n, docJob.DocumentElement, listFiles, listLog, ref param);
		}
		
		/// <summary>
		/// Joins the logged values in index order with single spaces, e.g. entries (2,"B") and
		/// (0,"A") give "A B".
		/// </summary>
		private string GetCardText(List<IndexLog> listLog)
		{
			string cardText = "";
			
			listLog.Sort(CompareIndexLog);
			for(int l = 0; l < listLog.Count; l++)
			{
				if(cardText.Length > 0) cardText += " ";
				cardText += listLog[l];
			}
			
			return cardText;
		}
		
		// Подготовка значения для передачи в командной строке в кавычках
		private static string EscapeArgument(string value)
		{
			string result = value.Replace("\"", "");
			int end = result.Length;
			while(end > 0 && result[end - 1] == '\\') end--;
			return result + new string('\\', result.Length - end);
		}
		
		/// <summary>
		/// Resolves one field's value and sends it to a job.xml element (nJ given) or to the quoted
		/// chip argument string (nJ null). Any error is rethrown with the field name in front.
		/// </summary>
		private void ParseField(XmlNode nF, XmlNode nI, XmlNode nJ, List<string> listFiles, List<IndexLog> listLog, ref string param)
		{
			XmlNode node = null;
			
			node = nF.SelectSingleNode("Name");
			if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("Настройки : не найдено наименование поля.");
			
			string fieldName = node.InnerText.Trim();
			
			XmlNode nIn = null;
			XmlNode nOut = null;
			
			TypeField type = TypeField.Text;
			string errType = "";
			
			try
			{
				// Значение по умолчанию (Value)
				string val = "";
				// Данные для печати
				string dataField = "";
				string pathImg = "";
			
				node = nF.SelectSingleNode("Type");
				if(node == null || node.InnerText.Trim().Length <= 0)
					throw new Exception("не задан элемент 'Type'");

				errType = node.InnerText.Trim();
				type = TypeField.Text;
				try
				{
					type = (TypeField)Enum.Parse(typeof(TypeField), errType);
				}
				catch
				{
					throw new Exception("Неизвестное значение для элемента 'Type' : " + errType);
				}
				
				node = nF.SelectSingleNode("Value");
				// Value is not trimmed, so a whitespace-only Value still counts as a fixed value
				// for a Text field.
				if(node != null && node.InnerText.Length > 0)
					val = node.InnerText;
				
				// Исключено ограничение на ожидание файлов данных для типа поля Text 01.06.2017
				if(type == TypeField.Text && val.Length > 0) // только если есть значение в элементе Value
				{
					dataField = val;
				}
				else
				{
					// Для типа File и заполненного Value - с него начинается имя файла
					if(type == TypeField.File && val.Trim().Length <= 0) throw new Exception("Для поля типа 'File' должен быть задан элемент 'Value'");
					dataField = val;
				
					node = nF.SelectSingleNode("XPathIn");
					if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("не задан элемент 'XPathIn'");
					string xpathIn = node.InnerText.Trim();
				
					XmlAttribute attrNode;
					string attrName = "";
				
					XmlNodeType theNodeType = XmlNodeType.Text;
					// XPathIn's Type attribute selects Text (the default) or Attribute, which also
					// needs Name; any other XmlNodeType name is rejected.
					attrNode = node.Attributes["Type"];
					if(attrNode != null && attrNode.Value.Trim().Length > 0)
					{
						if(!Enum.TryParse<XmlNodeType>(attrNode.Value.Trim(), out theNodeType))
							throw new Exception("Неверное значение типа для элемента 'XPathIn'");
					
						if(theNodeType == XmlNodeType.Attribute)
						{
							attrNode = node.Attributes["Name"];
							if(attrNode == null || attrNode.Value.Trim().Length <= 0)
								throw new Exception("Не задано наименование атрибута для элемента 'XPathIn'");
						
							attrName = attrNode.Value.Trim();
						}
						else if(theNodeType != XmlNodeType.Text)
							throw new Exception("Неверное значение типа для элемента 'XPathIn'");
					}
				
					// Возможность пропустить ('позаимствовать' следующую) карту, если отсутствуют данные для обязательного поля
					// По умолчанию - true
					bool IsRequired = true;
					attrNode = node.Attributes["Required"];
					if(attrNode != null && attrNode.Value.Trim().ToUpper() == "FALSE") IsRequired = false;
				
					// Evaluated against the card node without the namespace manager, so XPathIn
					// must not use prefixes.
					nIn = nI.SelectSingleNode(xpathIn);
					// When a field that is not required has no input node, val keeps Value: a File
					// field falls back to Value as the source name, and a Text field falls through
					// to the " " placeholder below.
					if(nIn == null)
					{
						if(IsRequired) throw new Exception("Не найдены входные данные.");
					}
					else
					{
						if(theNodeType == XmlNodeType.Text)
							val = nIn.InnerText;
						else
						{
							attrNode = nIn.Attributes[attrName];
							if(attrNode == null) throw new Exception("Не найдены входные данные.");
						
							val = attrNode.Value;
						}
					}
				
					// An optional field with an empty result gets a single space rather than an
					// empty string.
					if(val.Length <= 0)
					{
						if(IsRequired) throw new Exception("Не найдены входные данные.");
						val = " ";
					}
					if(type == TypeField.Text) dataField = val;
				}
				
				if(nJ != null)
				{
					node = nF.SelectSingleNode("XPathOut");
					if(node == null || node.InnerText.Trim().Length <= 0) throw new Exception("не задан элемент 'XPathOut'");
					string xpathOut = node.InnerText.Trim();
				
					nOut = nJ.SelectSingleNode(xpathOut);
					if(nOut == null) throw new Exception("Не найден элемент '" + xpathOut + "' в job.xml.");
				
					nOut.InnerText = dataField;
				}
				else
				{
					if(param.Length > 0) param += " ";
					param += "\"";
					param += EscapeArgument(dataField);
					param += "\"";
				}
				
				// Source lookup order for val "img\p1.jpg" with input "batch1.xml":
				// PathIn\img\p1.jpg, then PathIn\batch1\p1.jpg (the name comes from the card's
				// BaseURI, set when the file was loaded), then PathIn\p1.jpg.
				if(type == TypeField.File)
				{
					// Если изображения хранятся в текущем каталоге
					pathImg = val.Trim();
					if(!Path.IsPathRooted(pathImg))
						pathImg = PathIn + "\\" + pathImg;
					
					// Если изображения хранятся в каталоге вместе с xml-документом
					// BaseUrl содержит path-путь к файлу
					if(!File.Exists(pathImg))
						pathImg = PathIn + "\\" + Path.GetFileNameWithoutExtension(nI.BaseURI)
							+ "\\" + Path.GetFileName(pathImg);
					
					// Если файла все еще нет, значит положили в каталог, откуда обычно берут работают
					if(!File.Exists(pathImg))
						pathImg = PathIn + "\\" + Path.GetFileName(pathImg);
					
					if(!File.Exists(pathImg)) throw new Exception("Файл '" + pathImg + "' не найден.");
				
					// The copy takes the name from Value, overwriting the previous card's file,
					// and that same name is what job.xml refers to.
					File.Copy(pathImg, PathJob + "\\" + nameJob + "\\" + dataField, true);
					
					listFiles.Add(dataField);
				}
				
				// Only a non-negative integer IndexLog adds an entry; for File fields the logged
				// text is the job file name, not the source path.
				node = nF.SelectSingleNode("IndexLog");
				if(node != null && node.InnerText.Trim().Length > 0)
				{
					int i = -1;
					if(int.TryParse(node.InnerText.Trim(), out i) && i >= 0)
						listLog.Add(new IndexLog(i, dataField));
				}
			}
			catch(Exception ex)
			{
				throw new Exception("Поле '" + fieldName + "' : " + ex.Message);
			}
		}
		
		/// <summary>
		/// Sends job.xml first and then the copied files in the order they were added; every file
		/// must exist even when printing is off.
		/// </summary>
		private void PrintData(List<string> listFiles, string param)
		{
			string[] files = new string[listFiles.Count + 1];
			files[0] = PathJob + "\\" + nameJob + "\\job.xml";
			for(int i = 0; i < listFiles.Count; i++)
				files[i + 1] = PathJob + "\\" + nameJob + "\\" + listFiles[i];
			
			foreach(string f in files)
			{
				if(!File.Exists(f)) throw new Exception("Не найден файл '" + f + "'");
			}
			
			string errMessage = "";
			
			if(IsPrint)
			{
				if(!ralveMex.LoadFile(nameJob, files, out errMessage)) throw new Exception(errMessage);
				
				// The chip step runs between loading and printing: move to the protocol position,
				// run the chip application, then eject. Example: WorkingDir "C:\chip", Application
				// "perso.exe" and param "\"12\" \"ab\"" give the command C:\chip\perso.exe "12"
				// "ab".
				if(chipProtocol != Chip_Protocol.None)
				{
					// Перемещение на позицию персонализации
					if(!ralveMex.MoveToProtocol(chipProtocol.ToString(), out errMessage)) throw new Exception(errMessage);
					
					string wDir = chipWorkingDir;
					// When WorkingDir is not set, a fixed folder followed by the job name is used
					// as the working directory.
					if(wDir.Length <= 0) wDir = @"d:\ftp\Jobs\" + nameJob;
					
					string cmd = wDir + "\\" + chipApplication + " " + param;

					if(!ralveMex.RunExtProcess(cmd, wDir, out errMessage)) throw new Exception(errMessage);
					
					if(!ralveMex.Eject(out errMessage)) throw new Exception(errMessage);
				}

				if(!ralveMex.PrintCard(nameJob, out errMessage))
					throw new Exception(errMessage);
				if(!ralveMex.WaitForPrinterReady(out errMessage))
					throw new Exception(errMessage);
			}
		}
#endregion

#region MIVOVIAPrint_EB
		/// <summary>
		/// Processes a fixed input layout: cards at Job/Cards/Card under the root, with values
		/// taken from Variable elements under WSData nodes chosen by WSName. Each card reloads the
		/// template, fills the tracks, fixed elements and photo, then prints through PrintData2.
		/// There is no retry or operator prompt here: a failed card is logged, counted and copied
		/// to the failed file, and a failure to copy ends the file.
		/// </summary>
		private void SetData2(XmlDocument docI, string file)
		{
			string Serial = "";
			
			string node_name = "";
			
			XmlNode node = null;
			XmlNode nj = null;
			
			int countCards = 0;
			int countError = 0;
			
			try
			{
				XmlDocument docJob = new XmlDocument();
				
				docErr = null;
				CreateFailedXml(docI);
				
				XmlNodeList xCards = docI.DocumentElement.SelectNodes("Job/Cards/Card");
				foreach(XmlNode n in xCards)
				{
					docJob.Load(fileJob);
					
					try
					{
						if(onEventSetText != null) onEventSetText(1, "Карта №" + (countCards + 1), "", null);
						
						node = n.SelectSingleNode("WSData[@WSName='MKW_HoptSchuler']/Variable[@Name='Track1']");
						if(node == null || node.InnerText.Trim().Length <= 0)
							throw new Exception("Не найдены данные для элемента 'Track1'");
						
						nj = docJob.DocumentElement.SelectSingleNode("Magstripe/T1");
						if(nj == null) throw new Exception("Не найден элемент 'Track1'");
						
						nj.InnerText = node.InnerText.Trim();
						
						node = n.SelectSingleNode("WSData[@WSName='MKW_HoptSchuler']/Variable[@Name='Track2']");
						if(node == null || node.InnerText.Trim().Length <= 0)
							throw new Exception("Не найдены данные для элемента 'Track2'");
						
						nj = docJob.DocumentElement.SelectSingleNode("Magstripe/T2");
						if(nj == null) throw new Exception("Не найден элемент 'Track2'");
						
						nj.InnerText = node.InnerText.Trim();
						
						SetElement2(docJob, n, "IName", false);
						SetElement2(docJob, n, "FName", false);
						SetElement2(docJob, n, "OName", true);
						SetElement2(docJob, n, "Barcode", false);
						// The Serial value is also used as the card's text in the printed-card log
						// line.
						Serial = SetElement2(docJob, n, "Serial", false);
						SetElement2(docJob, n, "Date", false);
						SetElement2(docJob, n, "EmRegCode", false);
						SetElement2(docJob, n, "AddInfo1", true);
						SetElement2(docJob, n, "AddInfo2", true);
						SetElement2(docJob, n, "AddInfo3", true);
				
						// Файл изображения берется из входного файла - ссылка на него
						node_name = "Photo";
						node = n.SelectSingleNode("WSData[@WSName='Laser_Rofin']/Variable[@Name='" + node_name + "']");
						if(node == null || node.InnerText.Trim().Length <= 0)
							throw new Exception("Не найдены данные для элемента '" + node_name + "'");
						nj = docJob.DocumentElement.SelectSingleNode(node_name);
						if(nj == null) throw new Exception("Не найден элемент '" + node_name + "'");
						string photoPath = node.InnerText.Trim();
						nj.InnerText = "Photo" + Path.GetExtension(photoPath);
				
						docJob.Save(fileJob);
				
						// Если изображения хранятся в текущем каталоге
						if(!Path.IsPathRooted(photoPath))
							photoPath = PathIn + "\\" + photoPath;
						
						// Если не найден - пробуем искать в каталоге IN
						if(!File.Exists(photoPath))
							photoPath = PathIn + "\\" + Path.GetFileName(photoPath);
						
						if(!File.Exists(photoPath)) throw new Exception("Файл '" + photoPath + "' не найден.");
						
						File.Copy(photoPath, PathJob + "\\" + nameJob + "\\Photo" 
						          + Path.GetExtension(photoPath), true);
				
						PrintData2(photoPath, Serial);
					}
					catch(Exception ex)
					{
						countError++;
						
						if(onEventSetText != null) onEventSetText(1, "", "---" + ex.Message, null);
						
						try
						{
							ImportFailedCard(docI, n, file);		// запись в отдельный файл ошибочных карт
						}
						catch(Exception e)
						{
							if(onEventSetText != null) onEventSetText(1, "", e.Message, null);
							
							throw e;
						}
					}
					finally {countCards++;}
				}
			}
			finally
			{
				if(onEventSetText != null)
					onEventSetText(1, "Обработано " + countCards + " карт, из них с ошибками " + countError, "", null);
			}
			
			if(countError > 0) throw new Exception("===== Файл "+ file +" обработан с ошибками.");
			
			if(onEventSetText != null) onEventSetText(1, "===== Файл "+ file +" обработан успешно.", "", Color.Green);
		}
		
		/// <summary>
		/// The job element must exist; a missing or empty source value throws unless IsNull, in
		/// which case a single space is written. Returns the text actually written.
		/// </summary>
		private string SetElement2(XmlDocument docJob, XmlNode n, string name, bool IsNull)
		{
			XmlNode node = null;
			XmlNode nj = null;
			
			nj = docJob.DocumentElement.SelectSingleNode(name);
			if(nj == null) throw new Exception("Не найден элемент '" + name + "'");
			
			node = n.SelectSingleNode("WSData[@WSName='Laser_Rofin']/Variable[@Name='" + name + "']");
			// The first else binds to the inner if(!IsNull) and the second to the outer check, so
			// a present value is always trimmed and written.
			if(node == null || node.InnerText.Trim().Length <= 0)
				if(!IsNull) throw new Exception("Не найдены данные для элемента '" + name + "'");
				else nj.InnerText = " ";
			else
				nj.InnerText = node.InnerText.Trim();
			
			return nj.InnerText;
		}
		
		/// <summary>
		/// Only the extension of the photo path parameter is used, to build the job-folder name
		/// Photo&lt;ext&gt;.
		/// </summary>
		private void PrintData2(string PathImages, string cardText)
		{
			string errMessage = "";
			
			foreach(string e in new string[] {PathJob + "\\" + nameJob + "\\job.xml",
				PathJob + "\\" + nameJob + "\\Photo" + Path.GetExtension(PathImages)})
			{
				if(!File.Exists(e)) throw new Exception("Не найден файл '" + e + "'");
			}

			if(IsPrint)
			{
				if(!ralveMex.LoadFile(nameJob, new string[] { PathJob + "\\" + nameJob + "\\job.xml",
				                                  PathJob + "\\" + nameJob + "\\Photo" + Path.GetExtension(PathImages)
				                                 }, out errMessage))
					throw new Exception(errMessage);

				if(!ralveMex.PrintCard(nameJob, out errMessage))
					throw new Exception(errMessage);
				if(!ralveMex.WaitForPrinterReady(out errMessage))
					throw new Exception(errMessage);
			}
			
			if(onEventSetText != null)
				onEventSetText(1, "Карта '" + cardText + "' напечатана.", "", null);
		}
#endregion ====================================================
		/// <summary>
		/// Starts the beep if enabled, shows the message modally and stops the beep once the dialog
		/// closes. Then it maps the form's choice by offset: frm.command 1 yields EVENT_COMMAND_1
		/// and each higher value the next enum value. info must be a
		/// Dictionary&lt;string,string&gt; with an "MSG" key, as SetData builds it.
		/// </summary>
		public int GetCustomCommand(object parentWindow, object info)
		{
			// Запуск звукового сигнала
			if(IsBeepErrorPrinter)
				threadBeep.Start();
			
			Dictionary<string, string> passToDialog = (Dictionary<string, string>)info;
			FormInfo frm = new FormInfo();
			frm.textInfo = passToDialog["MSG"];
			frm.ShowDialog((IWin32Window)parentWindow);
			
			// Останов звукового сигнала
			if(threadBeep.IsStarted())
			{
				threadBeep.Stop();
				threadBeep.Join();
			}
			
			return (int)CustomCommand.EVENT_COMMAND_1 - 1 + frm.command;
		}
		
		/// <summary>
		/// Stores the command that SetData checks after a printed card or an error; the value is
		/// read and cleared under the same lock.
		/// </summary>
		public void SetCustomCommand(int comm)
		{
			Command = comm;
		}

		// Дополнительные кнопки для панели инструментов
		public void GetCustomButtons(List<object> listButtons)
		{
			// The button starts disabled; Run enables it through onEventEnabledButtons using the
			// same Name, and its Tag holds EVENT_COMMAND_5, the value SetData checks after each
			// printed card.
			ToolStripButton btnPause = new ToolStripButton("Пауза");
			btnPause.Name = "MIVOVIAPrint.Pause";
			btnPause.Tag = (int)CustomCommand.EVENT_COMMAND_5;
			btnPause.Image = Properties.Resources.pause_24;
			btnPause.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
			btnPause.ImageScaling = ToolStripItemImageScaling.None;
			btnPause.Enabled = false;
			
			listButtons.Add(btnPause);
		}

		public event ServiceInterfaces.EventCustomCommand onEventCustomCommand;
		
		public event ServiceInterfaces.EventEnabledButtons onEventEnabledButtons;
		
		/// <summary>
		/// Pairs a log position with a field value; ToString returns only the text so GetCardText
		/// can concatenate entries directly.
		/// </summary>
		private class IndexLog
		{
			public int index = 0;
			public string text = "";
			public IndexLog(int idx, string str)
			{
				index = idx;
				text = str;
			}
			
			public override string ToString()
			{
				return text;
			}
		}
	}
}
