/*
 * Turns text records into XML documents, following a settings XML file. A record is either one
 * whole line (a string) or the fields of a line already split (a string array). SetInitData
 * supplies the option dictionary and the settings file name, and ParseSettings must run next: it
 * loads the settings, the output template, the namespace prefixes, the record paths and the
 * section patterns that every later call reads. For each input, GetDocSource picks the source XML
 * document and the record number, and GetNameFileOut picks or creates the output document.
 * ParseHeader fills the header once per output document, and ParseRecord adds one record node and
 * writes every field into it. ParseField works out each field's value, calling itself for
 * composite fields and sharing currentParent, countError and the template tag lists along the way.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using System.Security.Cryptography;

using ServiceInterfaces;

namespace DP_TXTXMLConverter
{
	/// <summary>
	/// Класс для конвертирования текстовых данных в XML
	/// </summary>
	public class TXTConvert
	{
		#region Fields (public)

		/// <summary>
		/// Holds the address and port read from one Server node of the settings; ParseSettings
		/// fills only ip and port, so name keeps its empty default in the messages built there.
		/// </summary>
		public class ServerData {
			public string name = "";
			public string ip = "";
			public int port;

			public ServerData() {}
		}
		#endregion

		#region Fields (protected)
		/// <summary>
		/// Module called by ParseAction for fields that carry an Action attribute; while it is
		/// null, any such field throws.
		/// </summary>
		protected IAdditionalActions addActions = null;
		
		/// <summary>
		/// Supplies the values for Find nodes through GetExternalData.
		/// </summary>
		protected TXTFormat ff = null;

		protected string			keyValues = "";
		protected string			fileSettings = "";

		/// <summary>
		/// Option dictionary given to SetInitData. The code reads PathSettings, PathXMLTemplates,
		/// FileOut, PathOut, SourceXml, XmlError, XmlRemoveEmpty and NumberRecord from it, and
		/// GetDocSource writes NumberRecord back into it for ParseRecord to read.
		/// </summary>
		protected Dictionary<string, string> listCDF = null;
		
		/// <summary>
		/// The parsed settings document; null means not loaded yet, and it is set back to null when
		/// ParseSettings fails, so the next call loads it again.
		/// </summary>
		protected XmlDocument		docSet = null;

		/// <summary>
		/// Raised once for each field that fails in ParseField, each failed child of a composite
		/// field and each template check that fails.
		/// </summary>
		private int				countError = 0;

		/// <summary>
		/// Upper limit for a template's warning level: a larger WarningLevel attribute on a
		/// Template node is lowered to this value.
		/// </summary>
		private int WarningLevel;
		private bool bTemplates = true;
		/// <summary>
		/// Templates looked up by the text of a field's Template node; a name that is not in this
		/// dictionary makes the field throw.
		/// </summary>
		private Dictionary<string, EmvTemplate> listTemplates = new Dictionary<string, EmvTemplate>();

		/// <summary>
		/// Built over docSet's name table from the settings' Namespace entries. It serves every
		/// XPath select on the settings, source and output documents, and it is handed to each new
		/// output XmlFileData.
		/// </summary>
		protected XmlNamespaceManager nsmgr = null;
		/// <summary>
		/// Output template loaded from FileSettings/XMLTemplate; each new output file that does not
		/// yet exist on disk starts as a clone of it.
		/// </summary>
		protected XmlDocument docOut = null;
		protected List<string> listSourceXmlPath = null;
		/// <summary>
		/// Text of each non-empty child of Keys/PEK, keyed as "PEK/" plus the child's element name;
		/// two children with the same name make Dictionary.Add throw.
		/// </summary>
		protected Dictionary<string, string> listSettingsKeys = new Dictionary<string, string>();

		protected List<ServerData> listServers = new List<ServerData>();

		/// <summary>
		/// Maps a section name to an XPath pattern in which "#" is replaced by the second half of a
		/// Path or PathOut value. For example, section "Card" with pattern "Data/Card/#" turns Path
		/// "Card/PAN" into "Data/Card/PAN".
		/// </summary>
		protected Dictionary<string, string> listSections = new Dictionary<string, string>();

		/// <summary>
		/// Source record node cached by GetCurrentParent for the current record; ParseHeader and
		/// ParseRecord clear it, so each record looks it up again.
		/// </summary>
		protected XmlNode currentParent = null;
		
#endregion

		#region Properties (protected)
		
		/// <summary>
		/// Parsed from FileSettings/InputFileAction; the code here only stores it.
		/// </summary>
		protected InputFileLoadAction inputFileAction = InputFileLoadAction.ToHis;
		
		/// <summary>
		/// Default place of a source value: the attribute named xmlAttrName when the type is
		/// Attribute, otherwise the node's text. A field's Type and Name attributes override this.
		/// </summary>
		protected XmlNodeType xmlDataType = XmlNodeType.Attribute;
		protected string xmlAttrName = "";

		/// <summary>
		/// Same defaults for the output side, overridden per field by the TypeOut and NameOut
		/// attributes.
		/// </summary>
		protected XmlNodeType xmlDataTypeOut = XmlNodeType.Attribute;
		protected string xmlAttrNameOut = "";

		/// <summary>
		/// xpathParent is the source record path, indexed by the record number in GetCurrentParent;
		/// xpathParentOut is the output record path used by CreateRecord and CreateRecordNoNumber.
		/// </summary>
		protected string					xpathParent = "";
		protected string					xpathParentOut = "";
#endregion

		#region Construct
		/// <summary>
		/// Конструктор
		/// </summary>
		public TXTConvert()
		{
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		public TXTConvert(TXTFormat ff, IAdditionalActions addActions)
		{
			this.ff = ff;
			this.addActions = addActions;
		}
		#endregion

		#region Events
		/// <summary>
		/// Событие установки лога
		/// </summary>
		public event EventSetLog				onSetLog;
		#endregion

		#region Methods (public)
		/// <summary>
		/// Задаем данные для преобразования
		/// </summary>
		public void SetInitData( Dictionary<string, string> listCDF, string keyValues, string fileSettings)
		{
			// ParseSettings reads listCDF and fileSettings, so this call must come first.
			this.listCDF = listCDF;
			this.keyValues = keyValues;
			this.fileSettings = fileSettings;
		}

		private void SetLog(string text, string textError, object color)
		{
			// With no subscriber the messages are dropped and nothing is raised.
			if (onSetLog != null)
				onSetLog(text, textError, color);
		}

		public void SetAddSettings(List<string> listSourceXmlPath)
		{
			this.listSourceXmlPath = listSourceXmlPath;
			SetLog(">>> Файл настроек : " + fileSettings, "", Color.DarkSlateBlue);
		}

		public void ParseSettings(bool bReload)
		{
			// Without bReload, settings that are already loaded are kept and nothing is read
			// again.
			if (!bReload && docSet != null)
				return;

			string path = "";
			string f = "";

			// The settings file is looked for first as PathSettings plus the file name, joined
			// with no separator (so "C:\cfg\" and "conv.xml" give "C:\cfg\conv.xml"). Next comes
			// the name as given, relative to the current directory, and last the name next to the
			// executing assembly if it is not rooted.
			f = fileSettings;
			if (listCDF.ContainsKey("PathSettings"))
				path = listCDF["PathSettings"];

			if (path != null && path.Length > 0)
				f = path + fileSettings;

			if (!File.Exists(f))
			{
				f = fileSettings;
				if (!File.Exists(f))
				{
					if (!Path.IsPathRooted(fileSettings))
						f = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fileSettings;

					if (!File.Exists(f))
						throw new Exception("Файл не найден : " + fileSettings);
				}
			}

			try
			{
				docSet = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while the file
				// loads.
				docSet.XmlResolver = null;
				docSet.Load(f);

				XmlNode nf = null;
				XmlNodeList listNodesF;

				// Cleared so that when there is no XMLTemplate node, docOut keeps its previous
				// value.
				f = "";

				nf = docSet.DocumentElement.SelectSingleNode("FileSettings/XMLTemplate");
				if (nf != null && nf.InnerText.Trim().Length > 0)
				{
					f = nf.InnerText.Trim();
					path = "";
					if (listCDF.ContainsKey("PathXMLTemplates"))
						path = listCDF["PathXMLTemplates"];
					// CreatePath creates the PathXMLTemplates directory as a side effect and puts
					// the assembly directory in front of a relative path.
					f = CreatePath(path, f, "");
				}

				if (f.Length > 0)
				{
					if (!File.Exists(f))
						throw new Exception("Файл XML шаблона не найден : " + f);
					docOut = new XmlDocument();
					docOut.XmlResolver = null;
					docOut.Load(f);
				}

				// Namespace entries without a Uri are skipped; a Uri without a Prefix throws,
				// which aborts the whole load.
				nsmgr = new XmlNamespaceManager(docSet.NameTable);
				listNodesF = docSet.DocumentElement.SelectNodes("XPathSettings/Namespace");
				foreach (XmlNode nnsp in listNodesF)
				{
					nf = nnsp.SelectSingleNode("Uri");
					if (nf != null && nf.InnerText.Trim().Length > 0)
					{
						f = nf.InnerText.Trim();
						nf = nnsp.SelectSingleNode("Prefix");
						if (nf == null || nf.InnerText.Trim().Length <= 0)
							throw new Exception("Не задан префикс");
						nsmgr.AddNamespace(nf.InnerText.Trim(), f);
					}
				}

				// Both record paths are required; XPathParentOut is checked separately and gives
				// the same message when it is missing.
				nf = docSet.DocumentElement.SelectSingleNode("XPathSettings/XPathParent");
				if (nf == null || nf.InnerText.Trim().Length <= 0)
					throw new Exception("Не задан путь к элементам данных" );
				xpathParent = nf.InnerText.Trim();

				nf = docSet.DocumentElement.SelectSingleNode("XPathSettings/XPathParentOut");
				if (nf == null || nf.InnerText.Trim().Length <= 0)
					throw new Exception("Не задан путь к элементам данных" );
				xpathParentOut = nf.InnerText.Trim();

				// Cleared before filling so that a reload does not hit duplicate keys.
				listSettingsKeys.Clear();
				nf = docSet.DocumentElement.SelectSingleNode("Keys/PEK");
				if (nf != null)
				{
					foreach (XmlNode nc in nf.ChildNodes)
					{
						if (nc.InnerText.Trim().Length > 0)
							listSettingsKeys.Add("PEK/" + nc.Name, nc.InnerText.Trim());
					}
				}

				// Each Server node needs an Adress and a Port that parses as an integer; a missing
				// or bad value throws and discards the loaded settings.
				listServers.Clear();
				ServerData server = null;
				listNodesF = docSet.DocumentElement.SelectNodes("Server");
				foreach (XmlNode nServer in listNodesF)
				{
					server = new ServerData();
					nf = nServer.SelectSingleNode("Adress");
					if (nf == null || nf.InnerText.Trim().Length <= 0)
						throw new Exception("Не задан ip адрес сервера '" + server.name + "'");
					server.ip = nf.InnerText.Trim();

					nf = nServer.SelectSingleNode("Port");
					if (nf == null || nf.InnerText.Trim().Length <= 0)
						throw new Exception("Не задан порт сервера '" + server.name + "'");
					try
					{
						server.port = Int32.Parse(nf.InnerText.Trim());
					}
					catch (Exception e)
					{
						throw new Exception("Неверно задан порт сервера '" + server.name + "'");
					}

					listServers.Add(server);

				}

				f = "None";
				nf = docSet.DocumentElement.SelectSingleNode("FileSettings/InputFileAction");
				if (nf == null || nf.InnerText.Trim().Length <= 0)
					throw new Exception("Не заданы действия со входными файлами после обработки.");
				f = nf.InnerText.Trim();
				inputFileAction = InputFileLoadAction.ToHis;
				try
				{
					// Enum.Parse is case-sensitive and also accepts a numeric string, so "ToHis"
					// or its numeric value works, while "tohis" throws.
					inputFileAction = (InputFileLoadAction)Enum.Parse(typeof(InputFileLoadAction), f);
				}
				catch (Exception e)
				{
					throw new Exception("Неизвестное значение для InputFileAction : " + f);
				}

				// A repeated section name makes Dictionary.Add throw.
				listSections.Clear();
				listNodesF = docSet.DocumentElement.SelectNodes("XPathSettings/Section");
				foreach (XmlNode nSection in listNodesF)
				{
					nf = nSection.SelectSingleNode("Name");
					if (nf == null || nf.InnerText.Trim().Length <= 0)
						throw new Exception("Не задано наименование секции.");
					path = nf.InnerText.Trim();

					nf = nSection.SelectSingleNode("XPath");
					if (nf == null || nf.InnerText.Trim().Length <= 0)
						throw new Exception("Не задан путь к секции '" + path + "'" );
					listSections.Add(path, nf.InnerText.Trim());
				}

				f = "Attribute";
				nf = docSet.DocumentElement.SelectSingleNode("XPathSettings/DataValue/Type");
				if (nf == null || nf.InnerText.Trim().Length <= 0)
					throw new Exception("Не задан тип данных." );
				f = nf.InnerText.Trim();
				xmlDataType = XmlNodeType.Attribute;

				try
				{
					// Takes an XmlNodeType name such as Attribute, Element or Text; an attribute
					// name is required only for Attribute.
					xmlDataType = (XmlNodeType)Enum.Parse(typeof(XmlNodeType), f);
				}
				catch (Exception e)
				{
					throw new Exception("Неизвестное значение для XmlDataType : " + f);
				}

				if (xmlDataType == XmlNodeType.Attribute)
				{
					nf = docSet.DocumentElement.SelectSingleNode("XPathSettings/DataValue/Name");
					if (nf == null || nf.InnerText.Trim().Length <= 0)
						throw new Exception("Не задано наименование атрибута.");
					xmlAttrName = nf.InnerText.Trim();
				}

				f = "Attribute";
				nf = docSet.DocumentElement.SelectSingleNode("XPathSettings/DataValueOut/Type");
				if (nf == null || nf.InnerText.Trim().Length <= 0)
					throw new Exception("Не задан тип данных." );		

				f = nf.InnerText.Trim();
				xmlDataTypeOut = XmlNodeType.Attribute;

				try
				{
					xmlDataTypeOut = (XmlNodeType)Enum.Parse(typeof(XmlNodeType), f);
				}
				catch (Exception e)
				{
					throw new Exception("Неизвестное значение для XmlDataType : " + f);
				}

				if (xmlDataTypeOut == XmlNodeType.Attribute)
				{
					nf = docSet.DocumentElement.SelectSingleNode("XPathSettings/DataValueOut/Name");
					if (nf == null || nf.InnerText.Trim().Length <= 0)
						throw new Exception("Не задано наименование атрибута.");
					xmlAttrNameOut = nf.InnerText.Trim();
				}


			}
			catch (Exception ex)
			{
				// Any failure sets docSet back to null, so the next ParseSettings call loads again
				// whatever bReload is.
				docSet = null;
				throw ex;
			}

		}

		/// <summary>
		/// Builds a full path from the directory sP and the file name sF, falling back to sFS for
		/// whichever part is empty. For example, sP "out" and sF "a.xml" give "&lt;assembly
		/// dir&gt;\out\a.xml" and create that directory. sP "" and sF "" return "" even when sFS is
		/// set.
		/// </summary>
		private string CreatePath(string sP, string sF, string sFS)
		{
			string path = "";
			string pathIn = sP;
			string fj = sF;

			if (sP.Length <= 0 && sF.Length <= 0)
				return "";

			if (pathIn.Length > 0)
			{
				if (pathIn[pathIn.Length - 1] == '\\')
					pathIn = pathIn.Remove(pathIn.Length - 1);
				if (!Path.IsPathRooted(pathIn))
					pathIn = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + pathIn;

				Directory.CreateDirectory(pathIn);
				pathIn += "\\";
			}
			else
			{
				// Path.GetDirectoryName gives "" for a bare file name, so the result is then
				// relative to the current directory.
				pathIn = sFS.Length > 0 ? Path.GetDirectoryName(sFS) : "";
				if (!string.IsNullOrEmpty(pathIn) && pathIn[pathIn.Length - 1] != '\\')
					pathIn += "\\";
			}

			if (fj.Length <= 0)
			{
				fj = Path.GetFileName(sFS);
			}

			path = pathIn + fj;
			return path;
		}

		/// <summary>
		/// Public entry point: starts the field with no inherited template and no tag list.
		/// </summary>
		public string ParseField(object data, XmlNode nf, XmlFileData fdXml, ref string outStr)
		{
			return ParseField(data, nf, fdXml, null, null, ref outStr);
		}

		/// <summary>
		/// Works out one field's value in this order: name, Action, Template, Required, value
		/// source, Action call, substring, encoding, then TLV, DGI or Length prefix, and last
		/// padding. outStr is passed on to ParseAction and ParsePadding; for a composite child it
		/// holds the parent's result built so far.
		/// </summary>
		private string ParseField(object data, XmlNode nf, XmlFileData fdXml, EmvTemplate parentTemplate, Dictionary<string, EmvTemplate.TagDescription> parentListTags, ref string outStr)
		{
			string result = "";
			string sdata = "";
			string name = "";

			XmlNode nc = null;
			XmlNodeList listNodes = null;
			bool bRequired = true;

			EmvTemplate emvTemplate = null;
			Dictionary<string, EmvTemplate.TagDescription> emvListTags = null;
			bool bWarningLevel = false;

			string action = "";
			XmlAttribute attribute = null;
			byte[] b = null;
			try
			{
				nc = nf.SelectSingleNode("Name");
				if (nc == null || nc.InnerText.Trim().Length <= 0)
					throw new Exception("Не задано наименование поля в настройках");
				name = nc.InnerText.Trim();


				attribute = nf.Attributes["Action"];
				if (attribute != null && attribute.Value.Trim().Length > 0)
					action = attribute.Value.Trim();

				// A template is used only when bTemplates is set. A new tag dictionary collects
				// the TLV tags of this field and of its children. A WarningLevel attribute that
				// does not parse is ignored, and bWarningLevel marks this level as the one that
				// runs CheckList in finally.
				nc = nf.SelectSingleNode("Template");
				if (bTemplates && nc != null && nc.InnerText.Length > 0)
				{
					sdata = nc.InnerText.Trim();
					if (!listTemplates.ContainsKey(sdata))
						throw new Exception("Не найден темплейт '" + sdata + "' для поля '" + name + "'");

					emvTemplate = listTemplates[sdata];

					emvListTags = new Dictionary<string, EmvTemplate.TagDescription>();

					emvTemplate.WarningLevel = WarningLevel;
					attribute = nc.Attributes["WarningLevel"];
					if (attribute != null && attribute.Value.Trim().Length > 0)
					{
						try
						{
							emvTemplate.WarningLevel = Int32.Parse(attribute.Value.Trim());
							if (emvTemplate.WarningLevel > WarningLevel)
								emvTemplate.WarningLevel = WarningLevel;
						}
						catch
						{
						}
					}
					bWarningLevel = true;

					SetLog("(Шаблон : " + emvTemplate.TemplateName + ")", "", Color.DarkOliveGreen);
				}
				sdata = "";

				// Child fields inherit the parent's template and tag dictionary, so their TLV tags
				// go into the parent's list.
				if (emvTemplate == null)
				{
					emvTemplate = parentTemplate;
					emvListTags = parentListTags;
				}


				// Required defaults to true; only the text "false", in any letter case, turns it
				// off.
				nc = nf.SelectSingleNode("Required");
				if (nc != null && nc.InnerText.Trim().Length > 0)
				{
					if (nc.InnerText.Trim().ToUpper() == "FALSE")
						bRequired = false;
				}

				// A Value node wins even when it is empty; GetConstValue turns the literal
				// two-character sequences \r and \n into control characters.
				nc = nf.SelectSingleNode("Value");
				if (nc != null)
				{
					sdata = GetConstValue(nf, nc, name);
				}
				else
				{
					nc = nf.SelectSingleNode("Find");
					if (nc != null && nc.InnerText.Trim().Length > 0)
					{
						try
						{
							sdata = GetExternalData(nc, null);
						}
						catch (Exception e)
						{
							throw new Exception("Не найден элемент данных для поля '" + name + "' : " + e.Message);
						}
					}
					else
					{
						// Составное поле
						sdata = "";
						// Composite field: the children's results are joined in order. A child
						// that throws is logged and counted, adds nothing, and the loop goes on.
						listNodes = nf.SelectNodes("Field");
						if (listNodes.Count > 0)
						{
							foreach (XmlNode nCombo in listNodes)
							{
								result = "";
								try
								{
									result = ParseField(data, nCombo, fdXml, emvTemplate, emvListTags, ref sdata);
								}
								catch (Exception e)
								{
									SetLog("", "Поле '" + name + "' : " + e.Message, null);
									++countError;
								}

								sdata += result;
							}
						}
						else
						{
							nc = nf;
							try
							{
								// Fallback chain: first the plain Position, Index or XPath, then
								// the "A"-prefixed versions (APosition, AIndex, AXPath), then the
								// constant in AValue. If all fail and the field is required, the
								// first exception is thrown again. nc ends up as the source XML
								// node found, or null.
								nc = GetValue("", data, nf, bRequired, name, fdXml, out sdata);
							}
							catch (Exception e)
							{
								try
								{
									nc = GetValue("A", data, nf, bRequired, name, fdXml, out sdata);
								}
								catch (Exception e1)
								{
									nc = nf.SelectSingleNode("AValue");
									if (nc != null && nc.InnerText.Length > 0)
									{
										sdata = nc.InnerText.Trim();
									}
									else
									{
										if (bRequired)
											throw e;
										sdata = "";
									}
								}
							}
						}
					}
				}

				// The Action runs before the substring and encoding steps, so those work on its
				// output.
				if (action.Length > 0)
					sdata = ParseAction(action, sdata, nc, nf, name, ref outStr);

				sdata = CommonFunctions.ParseSubStr(nf, name, bRequired, sdata);

				result = "";
				// With EncodingOut="BYTES", sdata is read as hex and decoded to text in the named
				// encoding. Otherwise the text is encoded and turned into hex: with ASCII, "AB"
				// becomes the hex of the bytes 0x41 0x42.
				attribute = nf.Attributes["Encoding"];
				if (attribute != null && attribute.Value.Trim().Length > 0)
				{
					result = attribute.Value.Trim();
					attribute = nf.Attributes["EncodingOut"];
					if (attribute != null && attribute.Value.Trim().ToUpper() == "BYTES")
					{
						b = CommonFunctions.HexStringToByteArray(sdata);
						sdata = System.Text.Encoding.GetEncoding(result).GetString(b);
					}
					else
					{
						b = System.Text.Encoding.GetEncoding(result).GetBytes(sdata);
						sdata = CommonFunctions.ByteArrayToHexString(b);
					}
				}

				result = sdata;

				EmvTemplate.TagDescription tagDesc = null;
				// TLV: an odd-length value gets a "0" in front ("123" becomes "0123"). The
				// optional Length is counted in bytes: Length 3 pads "0123" to "000123", and
				// Length 2 cuts "AABBCCDD" to its last four digits "CCDD". A Length that does not
				// parse is ignored.
				nc = nf.SelectSingleNode("TLV");
				if (nc != null && nc.InnerText.Trim().Length > 0)
				{
					string Tag = nc.InnerText.Trim();
					CommonFunctions.CheckHex(Tag, name);

					// если нечетное количество, то добавляем 0 в начало
					if (result.Length % 2 != 0)
					{
						result = "0" + result;
						sdata = "0" + sdata;
					}
					result = result.ToUpper();

					attribute = nc.Attributes["Length"];
					if (attribute != null && attribute.Value != null && attribute.Value.Trim().Length > 0)
					{
						try
						{
							int Length = Int32.Parse(attribute.Value.Trim());
							Length = Length * 2;
							if (result.Length < Length)
								result = result.PadLeft(Length, '0');
							else if (result.Length > Length)
								result = result.Substring(result.Length - Length);
						}
						catch
						{
						}
					}

					// The finished tag is stored in the template's tag list, replacing an earlier
					// entry with the same tag, and checked at once; the list as a whole is checked
					// in finally.
					if (emvTemplate != null)
					{
						tagDesc = new EmvTemplate.TagDescription();
						tagDesc.Tag = Tag;
						tagDesc.LenInt = result.Length / 2;
						tagDesc.Value = result;
						emvListTags[Tag] = tagDesc;
						emvTemplate.CheckTag(tagDesc);
					}


					// The value is prefixed with the tag and its byte length; the length counts
					// bytes, which is half the number of hex digits.
					result = Tag + CommonFunctions.ConvertLengthToTlvFormat(result.Length / 2) + result;
				}
				else
				{
					// A DGI prefix is used only when there is no TLV node, and a Length node only
					// when there is neither.
					nc = nf.SelectSingleNode("DGI");
					if (nc != null && nc.InnerText.Trim().Length > 0)
					{
						string Dgi = nc.InnerText.Trim();
						CommonFunctions.CheckHex(Dgi, name);
						result = Dgi + CommonFunctions.ConvertLengthToDgiFormat(result.Length / 2) + result;
					}
					else
					{
						nc = nf.SelectSingleNode("Length");
						if (nc != null)
							result = CommonFunctions.ParseLength(nc, null, nf, result.Length, name) + result;
					}
				}

				// Padding comes last, so it applies to the value with its tag or length prefix
				// already in front.
				CommonFunctions.ParsePadding(nf, name, ref result, ref outStr);
			}
			catch (Exception e)
			{
				// The error is counted and thrown again with the field name in front, so errors
				// from nested fields carry a chain of names.
				countError++;
				throw new Exception("Поле '" + name + "' : " + e.Message);
			}
			finally
			{
				// Runs even after a failure. The handler is removed before it is added so that it
				// is attached only once, and removed again afterwards so that the template stops
				// logging through this object.
				if (bWarningLevel && emvTemplate != null)
				{
					try
					{
						emvTemplate.onSetLog -= new EventSetLog(SetLog);
						emvTemplate.onSetLog += new EventSetLog(SetLog);
						if (!emvTemplate.CheckList(emvListTags))
							countError++;
					}
					finally
					{
						emvTemplate.onSetLog -= new EventSetLog(SetLog);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The "" or "A" prefix selects which group of settings nodes is read. When the field has
		/// an XPath or Path, the value comes from the source XML, and any failure there is
		/// swallowed and falls through to the text data. A string record is read by position; any
		/// other record is cast to string[] and read by index.
		/// </summary>
		public XmlNode GetValue(string prefix, object o, XmlNode nf, bool bRequired, string name, XmlFileData fdXml, out string str)
		{
			try
			{
				if (IsXmlValue(prefix, nf))
				{
					if (fdXml == null || fdXml.doc == null || fdXml.doc.DocumentElement == null)
						throw new Exception("Не задан Xml document" + (fdXml != null ? " : " + fdXml.fileName : ""));
					return GetXMLValue(prefix, o, null, nf, bRequired, name, fdXml, out str);
				}
			}
			catch
			{
			}

			if (o is string)
				return GetPositionValue(prefix, (string)o, nf, bRequired, name, fdXml, out str);
			else
				return GetIndexValue( prefix, (string[])o, nf, bRequired, name, fdXml, out str);
		}

		/// <summary>
		/// Обрезка значения по атрибутам IsTrim, TrimStart, TrimEnd
		/// </summary>
		public string GetTrimValue(XmlNode node, string s)
		{
			// IsTrim="false" returns the value as it is. A TrimStart or TrimEnd attribute with
			// characters strips only those characters, and with an empty value strips white space.
			// When neither attribute is present, both ends are trimmed: TrimStart="0" on "00012 "
			// gives "12 ", keeping the trailing space.
			string str = s;
			bool bTrimSet = false;

			if (node.Attributes["IsTrim"] != null && node.Attributes["IsTrim"].Value.Trim().ToUpper() == "FALSE")
				return s;

			if (node.Attributes["TrimStart"] != null)
			{
				bTrimSet = true;
				if (node.Attributes["TrimStart"].Value.Length > 0)
					str = str.TrimStart(node.Attributes["TrimStart"].Value.ToCharArray());
				else
					str = str.TrimStart();
			}

			if (node.Attributes["TrimEnd"] != null)
			{
				bTrimSet = true;
				if (node.Attributes["TrimEnd"].Value.Length > 0)
					str = str.TrimEnd(node.Attributes["TrimEnd"].Value.ToCharArray());
				else
					str = str.TrimEnd();
			}

			if (!bTrimSet)
				str = s.Trim();

			return str;
		}

		/// <summary>
		/// Finds the source node relative to nc, or else to the current record parent, and returns
		/// it. The node is found by XPath, or by a two-part "Section/name" Path that is expanded
		/// through listSections. A missing node or a blank attribute gives "" when the field is
		/// optional and throws when it is required.
		/// </summary>
		public XmlNode GetXMLValue(string prefix, object o, XmlNode nc, XmlNode nf, bool bRequired, string name, XmlFileData fdXml, out string str)
		{

			XmlNode nd = null;
			XmlAttribute attr = null;
			string[] arrData = null;

			str = "";

			XmlNode ndParent = nc;

			if (nc == null)
				ndParent = GetCurrentParent(o, nf, fdXml, name);

			nd = nf.SelectSingleNode(prefix + "XPath", nsmgr);
			if (nd == null || nd.InnerText.Trim().Length <= 0)
			{
				nd = nf.SelectSingleNode(prefix + "Path", nsmgr);
				if (nd == null || nd.InnerText.Trim().Length <= 0)
					throw new Exception("Не задан путь к данным для поля '" + name + "'" );
				// The Path must split into exactly two parts, so "Card/PAN" is accepted and
				// "A/B/C" throws.
				arrData = nd.InnerText.Trim().Split('/');
				if (arrData.Length != 2)
					throw new Exception("Неверно задан путь к данным для поля '" + name + "'" );
				if (!listSections.ContainsKey(arrData[0]))
					throw new Exception("Не определен путь к данным для поля '" + name + "'" );
				nd = ndParent.SelectSingleNode(listSections[arrData[0]].Replace("#", arrData[1]), nsmgr);
			}
			else
			{
				nd = ndParent.SelectSingleNode(nd.InnerText.Trim(), nsmgr);
			}

			if (nd == null)
			{
				if (!bRequired)
				{
					str = "";
				}
				else
				{
					throw new Exception("Не найден элемент данных для поля '" + name + "'");
				}
			}

			string xAttrName = xmlAttrName;
			XmlNodeType elemType = xmlDataType;

			// A Type attribute on the field overrides the global data type; Enum.TryParse here is
			// case-sensitive.
			attr = nf.Attributes["Type"];
			if (attr != null && attr.Value.Trim().Length > 0)
			{
				if (!Enum.TryParse(attr.Value.Trim(), out elemType))
					throw new Exception("Неверное значение типа для элемента '" + name + "'");

				if (elemType == XmlNodeType.Attribute)
				{
					attr = nf.Attributes["Name"];
					if (attr == null || attr.Value.Trim().Length <= 0)
						throw new Exception("Не задано наименование атрибута для элемента '" + name + "'");
					xAttrName = attr.Value.Trim();
				}
			}

			if (nd != null)
			{
				if (elemType == XmlNodeType.Attribute)
				{
					if (nd.Attributes[xAttrName] == null || nd.Attributes[xAttrName].Value.Trim().Length <= 0)
					{
						if (!bRequired)
						{
							str = "";
						}
						else
						{
							throw new Exception("Не найдены данные для поля '" + name + "'");
						}
					}
					else
					{
						str = nd.Attributes[xAttrName].Value.Trim();
					}
				}
				else
				{
					str = nd.InnerText.Trim();
				}
			}
			return nd;
		}

		/// <summary>
		/// Uses the same lookup as GetXMLValue, without evaluating it, to decide whether a field
		/// reads from XML.
		/// </summary>
		protected bool IsXmlValue(string prefix, XmlNode nf)
		{
			XmlNode nd = null;

			nd = nf.SelectSingleNode(prefix + "XPath", nsmgr);
			if (nd == null || nd.InnerText.Trim().Length <= 0)
			{
				nd = nf.SelectSingleNode(prefix + "Path", nsmgr);
				if (nd == null || nd.InnerText.Trim().Length <= 0)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Index is a zero-based position in the split record, and the trimming attributes are read
		/// from the Index node itself. For example, split ["a"," b ","c"] with Index 1 gives "b".
		/// The returned node is null because no XML is involved.
		/// </summary>
		public XmlNode GetIndexValue(string prefix, string[] split, XmlNode nf, bool bRequired, string name, XmlFileData fdXml, out string outStr)
		{
			XmlNode nd = null;
			outStr = "";

			XmlNode nIndex = null;
			string str = "";
			int index = 0;

			nIndex = nf.SelectSingleNode(prefix + "Index");
			if (nIndex == null || nIndex.InnerText.Trim().Length <= 0)
				throw new Exception("Не задан индекс данных для поля '" + name + "'");
			try
			{
				index = Int32.Parse(nIndex.InnerText.Trim());
			}
			catch
			{
				throw new Exception("Неверно задан индекс данных для поля '" + name + "'");
			}
			if (index < 0)
				throw new Exception("Неверно задан индекс данных для поля '" + name + "'");

			if (index >= split.Length)
				throw new Exception("Индекс данных для поля '" + name + "' больше длины данных.");

			str = GetTrimValue(nIndex, split[index]);
			if (str.Length <= 0)
			{
				if (bRequired)
					throw new Exception("Не заданы данные для поля '" + name + "'");
			}

			outStr = str;
			return nd;
		}

		public XmlNode GetPositionValue(string prefix, string line, XmlNode nf, bool bRequired, string name, XmlFileData fdXml, out string outStr)
		{
			XmlNode nd = null;
			outStr = "";

			XmlNode nPosition = null;
			string str = "";
			int index = 0;

			try
			{
				nPosition = nf.SelectSingleNode(prefix + "Position");
				if (nPosition == null || nPosition.InnerText.Trim().Length <= 0)
					throw new Exception("Не задана позиция данных для поля '" + name + "'");
				// The start is either the Index attribute or the point just after the first
				// occurrence of StrStart. In "ID=123;X", StrStart "ID=" gives start 3.
				if (nPosition.Attributes["Index"] == null || nPosition.Attributes["Index"].Value.Trim().Length <= 0)
				{
					if (nPosition.Attributes["StrStart"] == null || nPosition.Attributes["StrStart"].Value.Length <= 0)
						throw new Exception("Не задан атрибут 'Index' или атрибут 'StrStart' для поля '" + name + "'" );
					str = nPosition.Attributes["StrStart"].Value;
					index = line.IndexOf(str);
					if (index < 0)
						throw new Exception("Не найдена строка '" + str + "' для поля '" + name + "'");
					index += str.Length;
				}
				else
				{
					try
					{
						index = Int32.Parse(nPosition.Attributes["Index"].Value.Trim());
					}
					catch
					{
						throw new Exception("Неверно задан индекс данных для поля '" + name + "'");
					}
				}
				if (index < 0)
					throw new Exception("Неверно задан индекс данных для поля '" + name + "'");

				if (index >= line.Length)
					throw new Exception("Индекс данных для поля '" + name + "' больше длины данных.");

				str = GetPositionValue(line, index, nPosition, true, name);
			}
			catch (Exception e)
			{
				// For an optional field, any failure yields null with outStr left at "".
				if (!bRequired)
					return null;
				throw e;
			}

			outStr = str;
			return nd;
		}

		private string GetAttributeString(XmlNode node, string nameA, bool bRequired, bool IsTrim, string name)
		{
			if (node.Attributes[nameA] == null || node.Attributes[nameA].Value.Length <= 0)
			{
				if (bRequired)
					throw new Exception("Не задан атрибут '" + nameA + "' для поля '" + name + "'");
				return "";
			}

			if (!IsTrim)
				return node.Attributes[nameA].Value;

			return node.Attributes[nameA].Value.Trim();
		}

		private int GetAttributeInt(XmlNode node, string nameA, bool bRequired, string name)
		{
			string str = GetAttributeString(node, nameA, bRequired, true, name);
			int n = 0;
			try
			{
				n = Int32.Parse(str);
			}
			catch
			{
				throw new Exception("Неверно заданы данные атрибута '" + nameA + "' для поля '" + name + "'");
			}
			return n;
		}

		/// <summary>
		/// Reads a value from the line at idx, with its length chosen by TypeLen. STRING ends at
		/// the next StrEnd: from start 3 in "ID=123;X", StrEnd ";" gives "123". CONST uses the
		/// Length attribute. INT reads Length digits holding the decimal length, so Length 2 over
		/// "05HELLO" gives "HELLO". HEX works the same way with hex digits.
		/// </summary>
		public string GetPositionValue(string line, int idx, XmlNode node, bool bRequired, string name)
		{
			string str = "";
			int Length = 0;
			int n = 0;
			byte[] Data = null;
			byte[] TagData = null;
			int Tag_End_pos = 0;
			int Tag = 0;

			if (node.Attributes["TypeLen"] == null || node.Attributes["TypeLen"].Value.Trim().Length <= 0)
				throw new Exception("Не задан атрибут 'TypeLen' для поля '" + name + "'");
			switch (node.Attributes["TypeLen"].Value.Trim().ToUpper())
			{
				case "STRING":
					str = GetAttributeString(node, "StrEnd", true, false, name );
					n = line.IndexOf(str, idx);
					if (n < 0)
						throw new Exception("Не найдена строка '" + str + "' для поля '" + name + "'");
					break;
				case "CONST":
					Length = GetAttributeInt(node, "Length", true, name);
					break;

				case "INT":
					Length = GetAttributeInt(node, "Length", true, name);
					str = line.Substring(idx, Length);
					idx += Length;
					if (!Int32.TryParse(str, out Length))
						throw new Exception("Неверно заданы данные атрибута 'Length' для поля '" + name + "'");
					break;
				case "HEX":
					Length = GetAttributeInt(node, "Length", true, name);
					str = line.Substring(idx, Length);
					idx += Length;
					try
					{
						Length = (Int32)CommonFunctions.ByteArrayToUint(CommonFunctions.HexStringToByteArray(str));
					}
					catch
					{
						throw new Exception("Неверно заданы данные атрибута 'Length' для поля '" + name + "'");
					}
					break;
				case "TLV":
					Data = CommonFunctions.HexStringToByteArray(line.Substring(idx, 4));
					CommonFunctions.TLV_GetTag(Data, 0, 2, out Tag_End_pos, out Tag, out TagData);
					break;
				default:
					throw new Exception("Неизвестный тип длины : " + node.Attributes["TypeLen"].Value.Trim());
				case "TLVV":
					break;
			}
			// For STRING the length is the distance from the start to the end marker, which is
			// found only at or after idx.
			if (node.Attributes["TypeLen"].Value.Trim().ToUpper() == "STRING")
				Length = n - idx;

			// A length of zero throws. A negative length, which an INT or HEX prefix can produce,
			// takes the rest of the line.
			if (Length == 0)
				throw new Exception("Неверно задана длина данных для поля '" + name + "'");
			if (idx + Length > line.Length)
				throw new Exception("Длина данных для поля '" + name + "' больше общей длины данных.");

			if (Length > 0)
				str = line.Substring(idx, Length);
			else
				str = line.Substring(idx);
			str = GetTrimValue(node, str);
			if (str.Length <= 0)
			{
				if (bRequired)
					throw new Exception("Не заданы данные для поля '" + name + "'");
			}

			return str;
		}

		public string GetKeyValue(string line, XmlNode nf, bool bRequired, string name)
		{
			return "";
		}

		public string GetConstValue(XmlNode nf, XmlNode node, string name)
		{
			// The text is taken untrimmed, so spaces inside a Value node are kept.
			string str = node.InnerText;
			str = str.Replace("\\r", "\r");
			str = str.Replace("\\n", "\n");

			return str;
		}

		public string GetExternalData(XmlNode nf, XmlNode nc)
		{
			// Delegates to ff with the trimmed text of the Find node and the option dictionary.
			return ff.GetExternalData(nf.InnerText.Trim(), listCDF);
			
		}

		private string ParseAction(string action, string sdata, XmlNode nc, XmlNode nf, string name, ref string outStr)
		{
			if (addActions == null)
				throw new Exception("Не задан модуль дополнительной обработки");

			string outDesc = "";
			object outData = null;

			// A return of 0 gives outData as a string, 1 gives an empty value, and any other code
			// throws with outDesc as the message.
			uint ret = addActions.Run(action, sdata, nc, nf, this, ff, out outData, out outDesc);
			if (ret == 0)
				return (string)outData;
			else if (ret == 1)
				return "";
			throw new Exception(outDesc);
		}

		/// <summary>
		/// Works out the output file and returns its cached document. The name comes from the
		/// FileNameOut fields joined together, or else from the input name with ".xml"; FileOut
		/// overrides both, and PathOut is put in front. For example, "C:\in\cards.txt" with PathOut
		/// "out" gives "&lt;assembly dir&gt;\out\cards.xml".
		/// </summary>
		public XmlFileData GetNameFileOut(string fileIn, object oData, Dictionary<string, XmlFileData> listDocs, XmlFileData fdXml )
		{
			XmlFileData fd = null;
			string sdata = "";
			string outStr = "";
			string fileOut = "";

			int i = 0;
			
			XmlNodeList nlF = null;


			nlF = docSet.DocumentElement.SelectNodes("FileNameOut/Fields/Field");
			if (nlF.Count <= 0)
			{
				fileOut = Path.GetFileNameWithoutExtension(fileIn) + ".xml";
			}
			else
			{
				for (i = 0; i < nlF.Count; i++)
				{
					sdata = ParseField(oData, nlF[i], fdXml, ref outStr);
					fileOut += sdata;
				}
			}

			if (listCDF.ContainsKey("FileOut"))
				fileOut = listCDF["FileOut"];

			if (fileOut.Length <= 0)
				throw new Exception("Не задано имя выходного файла");

			string fileOutPath = "";
			if (listCDF.ContainsKey("PathOut"))
			{
				fileOutPath = listCDF["PathOut"];
			}

			fileOut = CreatePath(fileOutPath, fileOut, Path.GetFileNameWithoutExtension(fileIn) + ".xml");
			
			// Documents are cached by full path, so records for the same file go into one
			// document. A file already on disk is loaded and added to; otherwise the template is
			// cloned.
			if (!listDocs.ContainsKey(fileOut))
			{
				fd = new XmlFileData();
				fd.fileName = fileOut;
				if (File.Exists(fileOut))
				{
					fd.doc.XmlResolver = null;
					fd.doc.Load(fileOut);
				}
				else
				{
					fd.doc = (XmlDocument)docOut.Clone();
				}
				fd.nsmgr = nsmgr;
				fd.xpathParent = xpathParentOut;
				listDocs[fileOut] = fd;
			}
			
			fd = listDocs[fileOut];

			return fd;
		}

		protected string GetFilename(string name, List<string> listSXP)
		{
			string fileName = "";
			string strPath = "";
			int i = 0;


            // A name that exists as given, relative to the current directory, is returned
            // unchanged; otherwise each listed directory is tried, with relative ones resolved
            // against the assembly directory.
            if (File.Exists(name)) // name, relative current directory or path
				return name;

            if (listSXP == null)
				return "";

			// search in alternate directory
			strPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			for (i = 0; i < listSXP.Count; i++)
			{
				fileName = listSXP[i];
				if (!Path.IsPathRooted(fileName))
					fileName = strPath + "\\" + fileName;
				if (fileName[fileName.Length - 1] != '\\')
					fileName += "\\";
				fileName += Path.GetFileName(name);
				if (File.Exists(fileName))
					break;
			}

			// Only a loop that ends without break leaves i equal to Count, which means no
			// directory had the file.
			if (i == listSXP.Count)
				fileName = "";

			return fileName;
		}

		/// <summary>
		/// Resolves the name as GetFilename does and loads the file, throwing when it is found
		/// nowhere.
		/// </summary>
		protected XmlFileData LoadXmlFile(string name, List<string> listSXP)
		{
			string fileName = name;
			XmlFileData fd = new XmlFileData();

			if (!File.Exists(name))
			{
				fileName = GetFilename(name, listSXP);
			}

			if (fileName.Length <= 0)
				throw new Exception("Файл '" + name + "' не найден." );

			fd.fileName = fileName;
			fd.doc.XmlResolver = null;
			fd.doc.Load(fd.fileName);

			return fd;
		}

		/// <summary>
		/// Picks the source XML document in two steps: first the one named by the SourceXml option,
		/// then the one whose name is built from the SourceXml fields, which replaces the first
		/// when found. A document that fails to load gives null instead of throwing. fdXml is null
		/// here, so these fields fall back to reading the text record.
		/// </summary>
		public XmlFileData GetDocSource(string fileIn, object oData, Dictionary<string, XmlFileData> listSourceDocs, List<string> listSXP)
		{
			string fileName = "";

			string sdata = "";
			string outStr = "";

			XmlFileData fd = null;
			int i = 0;
			XmlNodeList nlF = null;

			// get last source doc
			if (listCDF.ContainsKey("SourceXml"))
			{
				if (!listSourceDocs.ContainsKey(listCDF["SourceXml"]))
				{
					fileName = GetFilename(listCDF["SourceXml"], listSXP);
					if (fileName.Length > 0)
					{
						try
						{
							fd = new XmlFileData();
							fd.fileName = fileName;
							fd.doc.XmlResolver = null;
							fd.doc.Load(fd.fileName);
							listSourceDocs[fd.fileName] = fd;
						}
						catch (Exception)
						{
							fd = null;
						}
					}
				}
				else
				{
					fd = listSourceDocs[listCDF["SourceXml"]];
				}
			}

			fileName = "";
			sdata = "";

			nlF = docSet.DocumentElement.SelectNodes("SourceXml/Fields/Field");
			for (i = 0; i < nlF.Count; i++)
			{
				sdata = ParseField(oData, nlF[i], null, ref outStr);
				fileName += sdata;
			}

			if (fileName.Length > 0)
			{
				if (!File.Exists(fileName))
				{
					fileName = GetFilename(fileName, listSXP);
				}

				if (fileName.Length > 0)
				{
					if (!listSourceDocs.ContainsKey(fileName))
					{
						try
						{
							if (fd == null || fd.fileName != fileName)
							{
								fd = new XmlFileData();
								fd.fileName = fileName;
								fd.doc.XmlResolver = null;
								fd.doc.Load(fd.fileName);
								listSourceDocs[fd.fileName] = fd;
							}
						}
						catch (Exception)
						{
							fd = null;
						}
					}
					else
					{
						fd = listSourceDocs[fileName];
					}
				}
			}

			fileName = "";

			// The NumberRecord fields are joined into a record number that ParseRecord reads from
			// listCDF; when they give nothing, the previous value stays in place.
			nlF = docSet.DocumentElement.SelectNodes("NumberRecord/Fields/Field");
			for (i = 0; i < nlF.Count; i++)
			{
				sdata = ParseField(oData, nlF[i], null, ref outStr);
				fileName += sdata;
			}
			if (fileName.Length > 0)
				listCDF["NumberRecord"] = fileName;
			return fd;
		}

		/// <summary>
		/// Record number 0, or Dynamic="false" on the field, uses the document element. Otherwise
		/// the record is found once through the 1-based XPath index and cached: xpathParent
		/// "Records/Record" with count 3 selects "Records/Record[3]".
		/// </summary>
		protected XmlNode GetCurrentParent(object o, XmlNode nf, XmlFileData fdXml, string name)
		{
			XmlNode node = null;
			if (fdXml.count == 0 ||
				(nf.Attributes["Dynamic"] != null && nf.Attributes["Dynamic"].Value.ToUpper() == "FALSE"))
			{
				node = fdXml.doc.DocumentElement;
				return node;
			}

			if (currentParent != null)
				return currentParent;

			node = fdXml.doc.DocumentElement.SelectSingleNode(xpathParent + "[" + fdXml.count + "]", nsmgr);
			currentParent = node;
			return node;
		}

		/// <summary>
		/// The header is written once per output document; IsLoadedHeader stops later calls.
		/// Setting count to 0 makes the header's XML fields read relative to the source document
		/// element.
		/// </summary>
		public void ParseHeader(XmlFileData fd, XmlFileData fdXml, object oData)
		{
			currentParent = null;

			if (fd.IsLoadedHeader)
				return;

			if (fdXml != null)
				fdXml.count = 0;

			string sdata = "";
			string outStr = "";
			int i = 0;
			XmlNodeList nlF = null;

			nlF = docSet.DocumentElement.SelectNodes("Header/Fields/Field");
			for (i = 0; i < nlF.Count; i++)
			{
				sdata = ParseField(oData, nlF[i], fdXml, ref outStr);
				ParseXmlOutput(fd, nlF[i], fd.doc.DocumentElement, sdata);
			}
			fd.IsLoadedHeader = true;
		}

		/// <summary>
		/// Works out the output path (XPathOut, or PathOut expanded through listSections) and the
		/// output type, then writes the value. Errors are thrown again with the field name in
		/// front.
		/// </summary>
		protected void ParseXmlOutput(XmlFileData fd, XmlNode nf, XmlNode parentOut, string data)
		{
			string name;

			XmlNode nc = null;

			XmlAttribute attr = null;
			string[] arr = null;

			string outPath = "";

			nc = nf.SelectSingleNode("Name");
			if (nc == null || nc.InnerText.Trim().Length <= 0)
			{
				throw new Exception("Не задано наименование поля в настройках");
			}
			name = nc.InnerText.Trim();

			try
			{
				nc = nf.SelectSingleNode("XPathOut", nsmgr);
				if (nc == null || nc.InnerText.Trim().Length <= 0)
				{
					nc = nf.SelectSingleNode("PathOut", nsmgr);
					if (nc == null || nc.InnerText.Trim().Length <= 0)
						throw new Exception("Не задан путь к данным");
					arr = nc.InnerText.Trim().Split('/');
					if (arr.Length != 2)
						throw new Exception("Неверно задан путь к данным");
					if (!listSections.ContainsKey(arr[0]))
						throw new Exception("Не определен путь к данным");
					outPath = listSections[arr[0]].Replace("#", arr[1]).Trim();
				}
				else
				{
					outPath = nc.InnerText.Trim();
				}

				string xAttrName = xmlAttrNameOut;
				XmlNodeType elemType = xmlDataTypeOut;

				attr = nf.Attributes["TypeOut"];
				if (attr != null && attr.Value.Trim().Length > 0)
				{
					// With TypeOut set, the attribute name has to come from NameOut; the global
					// output attribute name is not used.
					xAttrName = "";
					if (!Enum.TryParse(attr.Value.Trim(), out elemType))
						throw new Exception("Неверное значение типа");

					if (elemType == XmlNodeType.Attribute)
					{
						attr = nf.Attributes["NameOut"];
						if (attr == null || attr.Value.Trim().Length <= 0)
							throw new Exception("Не задано наименование атрибута");
						xAttrName = attr.Value.Trim();
					}
				}

				SetXmlOutput(parentOut, outPath, elemType, xAttrName, data);
			}
			catch (Exception e)
			{
				throw new Exception("Поле '" + name + "' : " + e.Message);
			}
		}

		/// <summary>
		/// Finds the target under pNode and, if it is missing, creates it by path. When the path's
		/// last name, without its prefix, equals pNode's own name, pNode itself is the target. Text
		/// and Element types replace the node's whole content; any other type sets or creates the
		/// attribute nameAttr.
		/// </summary>
		protected void SetXmlOutput(XmlNode pNode, string xpath, XmlNodeType ntype, string nameAttr, string data)
		{
			if (pNode == null)
				throw new Exception("Не задан родительский элемент для записи" );

			XmlNode node = null;

			node = pNode.SelectSingleNode(xpath, nsmgr);

			string nodeName = xpath;
			int idx = xpath.IndexOf(':');
			if (idx >= 0)
				nodeName = xpath.Substring(idx+1);
			if (node == null && pNode.Name == nodeName)
				node = pNode;

			if (node == null)
				node = CreateNodeFromXPath(pNode, xpath);

			if (ntype == XmlNodeType.Text || ntype == XmlNodeType.Element)
			{
				node.InnerText = data;
				return;
			}

			if (node.Attributes[nameAttr] == null)
			{
				XmlAttribute attr = node.OwnerDocument.CreateAttribute(nameAttr);
				node.Attributes.Append(attr);
			}
			node.Attributes[nameAttr].Value = data;
		}

		/// <summary>
		/// Walks the path one step at a time, appending each step that is not found under the
		/// previous node, and returns the last node created; when every step already exists, it
		/// throws.
		/// </summary>
		protected XmlNode CreateElement(XmlNode pNode, string xpath, string nameAttr, string data)
		{
			XmlNode node = null;
			XmlNode nodeNew = null;
			
			XmlNode nodeP = pNode;
			string[] arr = null;
			string name = "";
			int idx = -1;
			IDictionary<string,string> ns = null;

			ns = nsmgr.GetNamespacesInScope(XmlNamespaceScope.All);

			arr = xpath.Split('/');
			foreach (string s in arr)
			{
				node = nodeP.SelectSingleNode(s, nsmgr);
				if (node == null)
				{
					name = s;
					idx = s.IndexOf(':');
					if (idx > 0)
					{
						node = nodeP.OwnerDocument.CreateElement(name.Substring(3), ns["gp"]);
					}
					else
					{
						node = nodeP.OwnerDocument.CreateElement(name);
					}

					nodeP.AppendChild(node);

					nodeNew = node;
				}
				nodeP = node;
					
			}
			if (nodeNew == null)
				throw new Exception("Не удалось создать путь '" + xpath + "'" );

			return nodeNew;
		}

		/// <summary>
		/// Reads s as an XML fragment with nsmgr's prefixes in scope and writes each node's type
		/// and name to the console.
		/// </summary>
		private void ParseContext(string s)
		{
			XmlParserContext context = new XmlParserContext(null, nsmgr, null, XmlSpace.None);
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;

			XmlReader reader = XmlReader.Create(new StringReader(s), settings, context);

			while (reader.Read())
			{
				Console.WriteLine("NodeType: {0} NodeName: {1}", reader.NodeType, reader.Name); 
			}
	   }

		protected XmlNode CreateNodeFromXPath(XmlNode elem, string xpath)
		{
			Regex re = new Regex(@"/+([\p{L}\d\.\-\:_]+)(\[@([\p{L}\d\.\-\:_]+)='([^']*)'\])?(\[([0-9]+)\])?|/@([\p{L}\d\.\-_]+)");

			xpath = xpath.Replace("\"", "'");
			string path = xpath;

			if (path[0] != '/')
				path = "/" + path;


			Match m = re.Match(path);
			if (path[0] == '/')
				path = path.Substring(1);
			
			IDictionary<string,string> ns = nsmgr.GetNamespacesInScope(XmlNamespaceScope.All);

			XmlNode node = elem;
			StringBuilder cpath = new StringBuilder();
			string xpath1 = "";
			string p = "";
			string n = "";
			string v = "";
			string p1 = "";
			string n1 = "";
			string n2 = "";

			int idx;

			while (m.Success)
			{
				xpath1 = m.Groups[0].Value;
				p = m.Groups[1].Value;
				n = m.Groups[3].Value;
				v = m.Groups[4].Value;
				n2 = m.Groups[7].Value;

				p1 = "";
				n1 = "";

				idx = p.IndexOf(':');
				if (idx >= 0)
				{
					p1 = p.Substring(0, idx);
					n1 = p.Substring(idx + 1);
				}
				else
					n1 = p;

				// cpath collects the steps matched so far, so each step is looked up as the full
				// path from elem. For "Card[@type='main']/PAN" this creates Card with type="main"
				// and then appends PAN inside it.
				xpath1 = cpath.Append(xpath1).ToString();
				if (xpath1[0] == '/')
					xpath1 = xpath1.Substring(1);
				XmlNode node1 = elem.SelectSingleNode(xpath1, nsmgr);
				if (node1 == null)
				{
					if (n2.Length > 0)
					{
						((XmlElement)node).SetAttribute(n2, "");
						node1 = elem.SelectSingleNode(xpath1, nsmgr);
					}
					else if (n1.Length > 0)
					{
						XmlElement newElem = null;
						// A prefixed step gets the namespace declared for that prefix in the
						// settings; a prefix that was not declared makes the dictionary lookup
						// throw.
						if (p1.Length > 0)
							newElem = elem.OwnerDocument.CreateElement(n1, ns[p1]);

						else
							newElem = elem.OwnerDocument.CreateElement(n1);
						if (n.Length > 0)
							newElem.SetAttribute(n, v);
						node.AppendChild(newElem);
						node1 = newElem;
					}
					else
						throw new FormatException("The given xPath is not supported " + xpath1);
				}
				node = node1;
				m = m.NextMatch();
			}
			// The whole path must resolve after the steps are created, otherwise a FormatException
			// is thrown.
			if (elem.SelectSingleNode(path, nsmgr) == null)
				throw new FormatException("The given xPath cannot be created " + xpath);

			return node;
		}

		private void SetAttribute(XmlNode node, string nameAttr, string data)
		{
			if (node.Attributes[nameAttr] == null)
			{
				XmlAttribute attr = node.OwnerDocument.CreateAttribute(nameAttr);
				node.Attributes.Append(attr);
			}
			node.Attributes[nameAttr].Value = data;
		}

		/// <summary>
		/// Used when there is no record number. The first time, it creates the record path; later,
		/// it appends to the first record's parent a shallow copy of the first record, which keeps
		/// the element and its attributes but no children.
		/// </summary>
		private XmlNode CreateRecordNoNumber( XmlFileData fd, object oData)
		{
			XmlNode w = null;

			XmlNode pn = fd.doc.DocumentElement.SelectSingleNode(xpathParentOut, nsmgr);
			if (pn == null)
			{
				w = CreateNodeFromXPath(fd.doc.DocumentElement, xpathParentOut);
			}
			else
			{
				w = fd.doc.ImportNode(pn, false);
				pn.ParentNode.AppendChild(w);
			}

			return w;
		}

		/// <summary>
		/// With a record number, the count-th record (1-based) is used, and missing records are
		/// appended as shallow copies of the first. For example, with 2 records and count 5, three
		/// copies are appended and the fifth is returned.
		/// </summary>
		private XmlNode CreateRecord( XmlFileData fd, object oData)
		{
			if (fd.count <= 0)
				return CreateRecordNoNumber(fd, oData);

			XmlNode w = null;
			XmlNode wc = null;

			XmlNodeList xList = null;

			xList = fd.doc.DocumentElement.SelectNodes(xpathParentOut, nsmgr);
			if (xList.Count <= 0)
			{
				wc = CreateNodeFromXPath(fd.doc.DocumentElement, xpathParentOut);
				xList = fd.doc.DocumentElement.SelectNodes(xpathParentOut, nsmgr);
			}

			if (xList.Count <= 0)
				throw new Exception("Ошибка при поиске записи");

			bool bAppendClone = true;
			if (listCDF.ContainsKey("XmlError"))
			{
				if (listCDF["XmlError"].ToUpper() == "FALSE")
					bAppendClone = false;
			}

			bool bRemoveEmptyByClone = true;
			if (listCDF.ContainsKey("XmlRemoveEmpty"))
			{
				if (listCDF["XmlRemoveEmpty"].ToUpper() == "FALSE")
					bRemoveEmptyByClone = false;
			}

			// When the target record already has children and neither XmlError nor XmlRemoveEmpty
			// is "FALSE", an empty copy of the first record is inserted before it and used
			// instead, so the existing record is left as it is.
			if (fd.count <= xList.Count)
			{
				w = xList[fd.count - 1];

				if (bAppendClone)
				{
					if (bRemoveEmptyByClone)
					{
						if (w.HasChildNodes)
						{
							wc = fd.doc.ImportNode(xList[0], false);
							w = xList[0].ParentNode.InsertBefore(wc, w);
						}
					}
				}
			}
			else
			{
				for (int i = xList.Count; i < fd.count; i++)
				{
					w = fd.doc.ImportNode(xList[0], false);
					xList[0].ParentNode.AppendChild(w);
				}
			}

			return w;
		}

		/// <summary>
		/// Resets the cached parent and the record numbers, then takes a positive NumberRecord from
		/// the options for both the output and the source document. GetDocSource should run before
		/// this so that the number is current. Each Fields/Field is then parsed and written into
		/// the new record node.
		/// </summary>
		public void ParseRecord( XmlFileData fd, XmlFileData fdXml, object oData )
		{
			// по умолчанию нет номера записи
			currentParent = null;

			fd.count = 0;
			if (fdXml != null)
				fdXml.count = 0;
			int val = 0;
			if (listCDF.ContainsKey("NumberRecord"))
			{
				val = 0;
				if (Int32.TryParse(listCDF["NumberRecord"], out val))
				{
					if (val > 0)
					{
						fd.count = val;
						if (fdXml != null)
							fdXml.count = val;
					}
				}
			}

			XmlNode w = CreateRecord(fd, oData);

			string sdata = "";
			string outStr = "";
			int i = 0;
			XmlNodeList nlF = null;

			nlF = docSet.DocumentElement.SelectNodes("Fields/Field");
			for (i = 0; i < nlF.Count; i++)
			{
				sdata = ParseField(oData, nlF[i], fdXml, ref outStr);
				ParseXmlOutput(fd, nlF[i], w, sdata);
			}
		}

		public void ParseInputString(string fileIn, object oData, Dictionary<string, XmlFileData> listDocs, Dictionary<string, XmlFileData> listSourceDocs )
		{
		}

		#endregion
	}
}
