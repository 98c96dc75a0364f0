/*
 * Turns the records of an input XML document into delimited text lines, following one rules file.
 * Init stores the include file, the template directory and the warning level. ParseSettings then
 * loads and merges the rules document into docSet, which every other method reads, so it must run
 * before them. Each output line is built by ParseLine from ParseField calls, one per Field
 * element. ParseField recurses into nested Field elements and passes the enclosing template and
 * its tag list down, so a template check covers every tag built beneath it. Per-record mode also
 * registers RESPONSE files in the static InputWhile.ParseData.listFilesRsp, which is shared by all
 * converters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml;
using ServiceInterfaces;

namespace LorroDex
{
    /// <summary>
    /// Converter rules of one rules file: reads the file (FileSettings, XPathSettings, Server,
    /// Templates, FileNameOut, Fields, FieldsPin, FieldsExLog, FileNameRsp, Response) and turns the
    /// records of an input XML document into output lines. Static mode calls ParseXml for a whole
    /// document; per-record mode (InputWhile) calls SetNamesOutFiles once and ParseRecord for each
    /// record.
    /// </summary>
    public class InputConvert
    {
        #region реквизиты
        /// <summary>
        /// Set by the constructor or by ParseXml. It supplies listKV for KeyValue fields and the
        /// lookup for Find fields. When it is null, KeyValue fields read listKeyValues instead, and
        /// Find fields throw.
        /// </summary>
        private FindFormat findFormat = null;
        /// <summary>
        /// Run for every field that has an Action attribute. When it is null, any such field is a
        /// critical error (see ParseAction).
        /// </summary>
        protected IAdditionalActions addActions = null;
        // The format handed to the field Actions (FindFormat, or a line converter's own format).
        protected object actionFormat = null;
        // The key values of the last ParseSettings, for KeyValue fields when there is no FindFormat.
        protected Dictionary<string, string> listKeyValues = new Dictionary<string, string>();

        /// <summary>
        /// The rules document loaded by ParseSettings, with the include file's sections merged in.
        /// Every other method selects its sections from its DocumentElement.
        /// </summary>
        protected XmlDocument docSet = null;
        /// <summary>
        /// The full path of the loaded rules file. It is passed to ParseTemplate for templates that
        /// are not resolved against pathTemplates.
        /// </summary>
        private string fileSettings = "";
        private string nameInclude = "";
        private string pathTemplates = "";
        /// <summary>
        /// Copied into every template that ParseSettings loads.
        /// </summary>
        private int WarningLevel = 0;
        /// <summary>
        /// Keyed by the element name under Templates, not by the template file. A field's Template
        /// value therefore names that element.
        /// </summary>
        private Dictionary<string, EmvTemplate> listTemplates = new Dictionary<string, EmvTemplate>();

        /// <summary>
        /// The record selector that ParseXml requires. It is reset on each ParseSettings, so a
        /// rules file without XPathParent leaves it empty.
        /// </summary>
        private string xpathParent = "";
        /// <summary>
        /// Text by default. Attribute makes GetData read the attribute xmlAttrName from element
        /// nodes instead of their text.
        /// </summary>
        private XmlNodeType xmlDataType = XmlNodeType.Text;
        private string xmlAttrName = "";

        /// <summary>
        /// Created once, on the first ParseSettings, and then added to by every later rules file,
        /// so prefixes build up across files. FindFormat.SetFindData and SetDynamicData overwrite
        /// it with their own manager.
        /// </summary>
        public XmlNamespaceManager nsmgr;
        public string delimiter = "";
        /// <summary>
        /// Keyed by server name, so a later Server with the same name replaces the earlier one.
        /// </summary>
        public SortedList listServers = new SortedList();
        public DPProcessingType procType = DPProcessingType.Txt;
        public InputFileLoadAction inputFileAction = InputFileLoadAction.None;

        private string fileIn = "";
        /// <summary>
        /// Incremented by ParseXml for each record and reset only by ParseSettings with bFirst, so
        /// the count runs on across the files of one directory.
        /// </summary>
        private int numberRecord = 0;
        #endregion реквизиты

        public event EventSetLog onSetLog;

        public InputConvert()
        {
        }

        public InputConvert(FindFormat ff, IAdditionalActions aa)
        {
            this.findFormat = ff;
            this.addActions = aa;
        }

        public FindFormat FindFormat
        {
            get { return findFormat; }
        }

        public string FileIn
        {
            get { return fileIn; }
            set { fileIn = value; }
        }

        public int NumberRecord
        {
            get { return numberRecord; }
            set { numberRecord = value; }
        }

        protected void SetLog(string text, string textError, object color)
        {
            if (onSetLog != null)
                onSetLog(text, textError, color);
        }

        /// <summary>
        /// Включаемый файл, каталог шаблонов, уровень предупреждений и общие настройки.
        /// </summary>
        public void Init(string nameInclude, string pathTemplates, int WarningLevel, Dictionary<string, string> listSettings)
        {
            this.nameInclude = nameInclude;
            this.pathTemplates = pathTemplates;
            this.WarningLevel = WarningLevel;
            // These keys are applied again by ParseSettings from its kv, so a directory's values
            // override the common ones.
            SetSettingsKeys(listSettings);
        }

        // ProcessingType and InputFileAction of the common (or the directory's) settings.
        private void SetSettingsKeys(Dictionary<string, string> kv)
        {
            if (kv == null)
                return;
            // ProcessingType is parsed ignoring case, while InputFileAction below is
            // case-sensitive. An empty or blank value keeps the current setting. Enum.Parse also
            // accepts a numeric string.
            if (kv.ContainsKey("ProcessingType") && kv["ProcessingType"].Trim().Length > 0)
            {
                try
                {
                    procType = (DPProcessingType)Enum.Parse(typeof(DPProcessingType), kv["ProcessingType"].Trim(), true);
                }
                catch
                {
                    throw new Exception("Неизвестное значение для ProcessingType : " + kv["ProcessingType"]);
                }
            }
            if (kv.ContainsKey("InputFileAction") && kv["InputFileAction"].Trim().Length > 0)
            {
                try
                {
                    inputFileAction = (InputFileLoadAction)Enum.Parse(typeof(InputFileLoadAction), kv["InputFileAction"].Trim());
                }
                catch
                {
                    throw new Exception("Неизвестное значение для InputFileAction : " + kv["InputFileAction"]);
                }
            }
        }

        /// <summary>
        /// Читает файл правил конвертации. A relative name is taken from pathSettings, else from
        /// kv["PathSettings"]. bFirst marks the first file of a directory: the record count starts
        /// again.
        /// </summary>
        public void ParseSettings(string fileName, string pathSettings, Dictionary<string, string> kv, bool bFirst)
        {
            // For example, pathSettings "C:\Rules" and fileName "a.xml" give "C:\Rules\a.xml". A
            // path that already ends in '\' gets no second separator, and a rooted fileName is
            // used unchanged.
            string path = pathSettings;
            if ((path == null || path.Length <= 0) && kv != null && kv.ContainsKey("PathSettings"))
                path = kv["PathSettings"];
            string f = fileName;
            if (!Path.IsPathRooted(f))
            {
                if (path != null && path.Length > 0)
                    f = path + (path[path.Length - 1] == '\\' ? "" : "\\") + fileName;
                else
                    f = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fileName;
            }
            if (!File.Exists(f))
                throw new Exception("Не найден файл настроек : " + f);

            // listKeyValues is replaced only by a non-null kv, so a call without kv keeps the
            // previous file's key values.
            SetSettingsKeys(kv);
            if (kv != null)
                listKeyValues = kv;
            if (bFirst)
                numberRecord = 0;

            docSet = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities while reading
            // the rules file.
            docSet.XmlResolver = null;
            docSet.Load(f);
            fileSettings = f;
            // The include is merged before any section is read, so included sections are parsed
            // exactly like the file's own.
            AddInclude();

            XmlNode node = null;
            delimiter = "";
            node = docSet.DocumentElement.SelectSingleNode("FileSettings/Delimiter");
            if (node != null && node.InnerText.Trim().Length > 0)
                delimiter = node.InnerText.Trim().Replace("\\t", "\t");

            if (nsmgr == null)
                nsmgr = new XmlNamespaceManager(new NameTable());
            foreach (XmlNode nn in docSet.DocumentElement.SelectNodes("XPathSettings/Namespace"))
            {
                node = nn.SelectSingleNode("Uri");
                if (node != null && node.InnerText.Trim().Length > 0)
                {
                    string uri = node.InnerText.Trim();
                    node = nn.SelectSingleNode("Prefix");
                    if (node == null || node.InnerText.Trim().Length <= 0)
                        throw new Exception("Не задан префикс");
                    nsmgr.AddNamespace(node.InnerText.Trim(), uri);
                }
            }

            // Reset before reading, so nothing from a previous rules file is left over.
            xpathParent = "";
            node = docSet.DocumentElement.SelectSingleNode("XPathSettings/XPathParent");
            if (node != null && node.InnerText.Trim().Length > 0)
                xpathParent = node.InnerText.Trim();

            xmlDataType = XmlNodeType.Text;
            xmlAttrName = "";
            node = docSet.DocumentElement.SelectSingleNode("XPathSettings/DataValue/Type");
            if (node != null && node.InnerText.Trim().Length > 0)
            {
                // Type must be an XmlNodeType member name. Only Attribute also requires Name.
                if (!Enum.TryParse<XmlNodeType>(node.InnerText.Trim(), out xmlDataType))
                    throw new Exception("Неизвестное значение для XmlDataType : " + node.InnerText.Trim());
                if (xmlDataType == XmlNodeType.Attribute)
                {
                    node = docSet.DocumentElement.SelectSingleNode("XPathSettings/DataValue/Name");
                    if (node == null || node.InnerText.Trim().Length <= 0)
                        throw new Exception("Не задано наименование атрибута.");
                    xmlAttrName = node.InnerText.Trim();
                }
            }

            ParseServers();

            // Cleared so that templates of the previous rules file cannot be named by this one.
            listTemplates.Clear();
            node = docSet.DocumentElement.SelectSingleNode("Templates");
            if (node != null)
            {
                foreach (XmlNode nt in node.ChildNodes)
                {
                    if (nt.NodeType != XmlNodeType.Element || nt.InnerText.Trim().Length <= 0)
                        continue;
                    string t = nt.InnerText.Trim();
                    EmvTemplate template = new EmvTemplate(t);
                    // pathTemplates is joined by plain concatenation, so it must end with a
                    // separator. For example, "T\" and "emv.xml" give "T\emv.xml". A rooted
                    // template name bypasses it.
                    if (pathTemplates != null && pathTemplates.Length > 0 && !Path.IsPathRooted(t))
                        template.ParseTemplate(pathTemplates + t, pathTemplates + t);
                    else
                        template.ParseTemplate(t, fileSettings);
                    template.WarningLevel = WarningLevel;
                    // If two elements share a name, the later one wins.
                    listTemplates[nt.Name] = template;
                }
            }
        }

        // Elements of the include file that the rules file does not have are added to it.
        private void AddInclude()
        {
            // Without an include file the rules document is used as loaded.
            if (nameInclude == null || nameInclude.Length <= 0)
                return;
            XmlDocument docInc = new XmlDocument();
            docInc.XmlResolver = null;
            docInc.Load(nameInclude);
            foreach (XmlNode n in docInc.DocumentElement.ChildNodes)
            {
                // Only top-level element names are compared, and a section present in the rules
                // file is kept whole, with no merging of its children. Because an appended node is
                // then found by name, only the first of several same-named include elements, such
                // as Server, is added.
                if (n.NodeType == XmlNodeType.Element && docSet.DocumentElement.SelectSingleNode(n.Name) == null)
                    docSet.DocumentElement.AppendChild(docSet.ImportNode(n, true));
            }
        }

        // Server: Name, Adress, Port; every other child goes into addData.
        private void ParseServers()
        {
            listServers.Clear();
            foreach (XmlNode ns in docSet.DocumentElement.SelectNodes("Server"))
            {
                ServerData server = new ServerData();
                XmlNode node = ns.SelectSingleNode("Name");
                if (node == null || node.InnerText.Trim().Length <= 0)
                    throw new Exception("Не задано наименование сервера.");
                server.name = node.InnerText.Trim();
                node = ns.SelectSingleNode("Adress");
                if (node == null || node.InnerText.Trim().Length <= 0)
                    throw new Exception("Не задан ip адрес сервера '" + server.name + "'");
                server.ip = node.InnerText.Trim();
                node = ns.SelectSingleNode("Port");
                if (node == null || node.InnerText.Trim().Length <= 0)
                    throw new Exception("Не задан порт сервера '" + server.name + "'");
                // The port must parse as an int; Name, Adress and Port are all required.
                if (!int.TryParse(node.InnerText.Trim(), out server.port))
                    throw new Exception("Неверно задан порт сервера '" + server.name + "'");
                foreach (XmlNode n in ns.ChildNodes)
                {
                    // Any other child is kept as extra server data by element name, and a repeated
                    // child name keeps the last value.
                    if (n.NodeType == XmlNodeType.Element && n.Name != "Name" && n.Name != "Adress" && n.Name != "Port")
                        server.addData[n.Name] = n.InnerText.Trim();
                }
                listServers[server.name] = server;
            }
        }

        #region имена файлов
        /// <summary>
        /// pathOut + the name from FileNameOut/Fields (default: the input name with .txt).
        /// </summary>
        public string GetNameFileOut(string pathOut, string fileIn, XmlDocument doc, XmlNamespaceManager ns)
        {
            return pathOut + CommonFunctions.GetNameFileOut(fileIn, docSet, doc, ns);
        }

        /// <summary>
        /// The PIN file, only when the rules have FieldsPin: the output name with .pin, in
        /// pathOutPin or beside the output file.
        /// </summary>
        public string GetNameFilePin(string pathOutPin, string fileOut)
        {
            // Returns "" when FieldsPin has no Field, and callers treat "" as no PIN file. For
            // example, fileOut "D:\out\a.txt" with an empty pathOutPin gives "D:\out\a.pin".
            if (docSet.DocumentElement.SelectNodes("FieldsPin/Field").Count <= 0)
                return "";
            string path = pathOutPin;
            if (path == null || path.Length <= 0)
                path = Path.GetDirectoryName(fileOut) + "\\";
            return path + Path.GetFileNameWithoutExtension(fileOut) + ".pin";
        }

        // The name built from section/Fields/Field against pNode; "" without the section.
        protected string GetNameFile(string section, XmlNode pNode)
        {
            // Each field is evaluated against pNode, and the name built so far is passed as
            // outStr.
            XmlNodeList fields = docSet.DocumentElement.SelectNodes(section + "/Fields/Field");
            string name = "";
            // Critical-error flags raised while building a name are discarded.
            bool bCErr = false;
            foreach (XmlNode nf in fields)
                name += ParseField(pNode, null, nf, null, null, ref name, ref bCErr);
            return name;
        }

        /// <summary>
        /// Names of the per-record mode's output files: the data file (FileNameOut/Fields against
        /// the record), the PIN file (with FieldsPin), the CDP program's files, the ExLog file (with FieldsExLog,
        /// FileNameExLog/Fields or &lt;output&gt;_ExLog.txt) and its common file (FileNameExLogCommon/Fields) and, for ProcessingType Normal, the
        /// RESPONSE file (FileNameRsp/Fields or &lt;input&gt;_RSP.xml), which is registered in
        /// ParseData.listFilesRsp.
        /// </summary>
        public void SetNamesOutFiles(string fileIn, string pathOut, string pathOutPin, XmlNode rec, InputWhile.ParseData pd)
        {
            pd.fileOut = pathOut + CommonFunctions.GetNameFileOut(fileIn, docSet, rec, nsmgr, false);
            pd.filePin = GetNameFilePin(pathOutPin, pd.fileOut);

            // The ExLog names are set only when FieldsExLog has fields. For example, fileOut
            // "D:\o\r.txt" with no FileNameExLog gives "D:\o\r_ExLog.txt". With no
            // FileNameExLogCommon, the common file is the ExLog file itself.
            if (docSet.DocumentElement.SelectNodes("FieldsExLog/Field").Count > 0)
            {
                string name = GetNameFile("FileNameExLog", rec);
                if (name.Length <= 0)
                    name = Path.GetFileNameWithoutExtension(pd.fileOut) + "_ExLog.txt";
                pd.sPathExLog = Path.GetDirectoryName(pd.fileOut) + "\\";
                pd.sFileNameExLog = pd.sPathExLog + name;
                pd.sPathExLogCommon = pd.sPathExLog;
                name = GetNameFile("FileNameExLogCommon", rec);
                pd.sFileNameExLogCommon = name.Length > 0 ? pd.sPathExLogCommon + name : pd.sFileNameExLog;
            }

            // The files of the external data-preparation program (CDP) that AFTERPROCESS runs: its
            // input copy, its result and its data, PIN and processing outputs with their common
            // files, each named by its section's Fields in pathOut.
            string dir = pathOut;
            // CdpName returns "" for a section without fields, so each of these names is empty
            // unless its section is configured.
            pd.fileOutCDP = CdpName("FileNameOutCDP", rec, dir);
            pd.sFileResult = CdpName("FileNameResult", rec, dir);
            pd.sFileNameData = CdpName("FileNameData", rec, dir);
            pd.sFileNameDataCommon = CdpName("FileNameDataCommon", rec, dir);
            pd.sFileNamePin = CdpName("FileNamePinData", rec, dir);
            pd.sFileNamePinCommon = CdpName("FileNamePinCommon", rec, dir);
            pd.sFileNameProc = CdpName("FileNameProc", rec, dir);
            pd.sFileNameProcCommon = CdpName("FileNameProcCommon", rec, dir);

            // Cleared first, so any ProcessingType other than Normal leaves the record with no
            // RESPONSE file.
            pd.fileRsp = "";
            if (procType == DPProcessingType.Normal)
            {
                string name = GetNameFile("FileNameRsp", rec);
                // For example, input "in.xml" gives "in_RSP.xml" in pathOut.
                if (name.Length <= 0)
                    name = Path.GetFileNameWithoutExtension(fileIn) + "_RSP.xml";
                pd.fileRsp = pathOut + name;
                // Registered once per file name, so all records that produce the same name share
                // one XmlFileData. CYTAVOExtensions.ClearParseData empties this map between files.
                if (!InputWhile.ParseData.listFilesRsp.ContainsKey(pd.fileRsp))
                {
                    XmlFileData fd = new XmlFileData();
                    fd.fileName = pd.fileRsp;
                    fd.nsmgr = nsmgr;
                    InputWhile.ParseData.listFilesRsp[pd.fileRsp] = fd;
                }
            }
        }
        private string CdpName(string section, XmlNode rec, string dir)
        {
            string name = GetNameFile(section, rec);
            return name.Length > 0 ? dir + name : "";
        }
        #endregion имена файлов

        #region обработка
        /// <summary>
        /// Static mode: every record (XPathSettings/XPathParent) of the document gives one line of
        /// Fields and, with a PIN writer, one line of FieldsPin. The first error stops the file.
        /// </summary>
        public void ParseXml(XmlDocument doc, StreamWriter sw, StreamWriter swPin, FindFormat ff, IAdditionalActions aa)
        {
            // These replace the format and module given to the constructor, for this call and for
            // later ones.
            findFormat = ff;
            addActions = aa;
            if (xpathParent.Length <= 0)
                throw new Exception("Не задан путь к элементам данных");
            if (docSet.DocumentElement.SelectNodes("Fields/Field").Count <= 0)
                throw new Exception("Не найдены описания полей");

            int count = 0;
            // The records are selected relative to the root element, using the namespaces of the
            // rules.
            foreach (XmlNode rec in doc.DocumentElement.SelectNodes(xpathParent, nsmgr))
            {
                // Incremented before the fields are parsed, so Actions, which receive this
                // converter, see a 1-based number for the current record.
                numberRecord++;
                // No error collector is given, so the first field error or template mismatch is
                // thrown and ends the file.
                string line = ParseLine("Fields/Field", rec, null);
                // The PIN line is built only when there is a writer for it.
                string pin = swPin != null ? ParseLine("FieldsPin/Field", rec, null) : "";
                sw.WriteLine(line);
                if (swPin != null)
                    swPin.WriteLine(pin);
                count++;
            }
            SetLog("Добавлено " + count + " записей.", "", null);
        }

        /// <summary>
        /// Заголовок RESPONSE: the root element (Response/Root, default RESPONSE) with the
        /// attributes of Response/Header/Field, taken from the input document's root once per
        /// document.
        /// </summary>
        public void ParseHeader(XmlFileData rsp, XmlNode rec)
        {
            // The header is written once per RESPONSE file, because IsLoadedHeader is set at the
            // end.
            if (rsp == null || rsp.IsLoadedHeader)
                return;
            XmlNode node = docSet.DocumentElement.SelectSingleNode("Response/Root");
            XmlElement root = rsp.doc.DocumentElement;
            // The root element and the windows-1251 declaration are created only for an empty
            // document.
            if (root == null)
            {
                rsp.doc.AppendChild(rsp.doc.CreateXmlDeclaration("1.0", "windows-1251", null));
                root = rsp.doc.CreateElement(node != null && node.InnerText.Trim().Length > 0 ? node.InnerText.Trim() : "RESPONSE");
                rsp.doc.AppendChild(root);
            }
            // The header attributes are evaluated against the input document's root, not against
            // the record.
            SetAttributes(root, "Response/Header/Field", rec.OwnerDocument.DocumentElement);
            rsp.IsLoadedHeader = true;
        }

        /// <summary>
        /// One record of the per-record mode: the lines of Fields, FieldsPin and FieldsExLog (a new
        /// ExLog file first gets the line of its field names) and,
        /// with a RESPONSE, its Response/Record element. Field errors are thrown together, each
        /// under a key ERR_n of the exception's Data, as tolerated (bCErr false); a record that
        /// fails its template check returns false; an error writing the files is critical.
        /// </summary>
        public bool ParseRecord(XmlNode rec, XmlNode rec2, XmlFileData rsp, StreamWriter sw, StreamWriter swPin,
                                InputWhile.DataFileStream exLog, out bool bCErr, out string sRec)
        {
            bCErr = false;
            sRec = "";
            Exception errors = new Exception("Ошибка в записи");
            string line = ParseLine("Fields/Field", rec, rec2, errors);
            // All three lines are built before any error is raised, so one exception reports the
            // field errors of every section. Their ERR_n numbering continues from one section to
            // the next.
            string pin = swPin != null ? ParseLine("FieldsPin/Field", rec, rec2, errors) : "";
            string exl = exLog != null ? ParseLine("FieldsExLog/Field", rec, rec2, errors) : "";
            if (errors.Data.Count > 0)
            {
                // Log is added after the ERR_n keys, so it does not affect their numbering. It
                // holds the data line, which is null if a template check also failed.
                errors.Data["Log"] = line;
                throw errors;
            }
            // A template mismatch with no other error skips the record: nothing is written, and
            // bCErr stays false.
            if (line == null)
                return false;

            // bCErr stays true while the files are written, so an exception from a writer reaches
            // the caller flagged as critical. It is cleared only after every write has succeeded.
            bCErr = true;
            sw.WriteLine(line);
            if (swPin != null)
                swPin.WriteLine(pin);
            if (exLog != null && exLog.swWriteLine != null)
            {
                // A new ExLog file starts with the names of its fields.
                exLog.swWriteLine.Flush();
                // The flush makes BaseStream.Length count the buffered lines. Without it, a file
                // whose lines were still in the buffer would look empty, and its header would be
                // written again.
                if (exLog.swWriteLine.BaseStream.Length == 0)
                {
                    List<string> names = new List<string>();
                    foreach (XmlNode n in docSet.DocumentElement.SelectNodes("FieldsExLog/Field/Name"))
                        names.Add(n.InnerText.Trim());
                    // The header uses the same delimiter as the data lines, one name per
                    // FieldsExLog field.
                    exLog.swWriteLine.WriteLine(string.Join(delimiter, names.ToArray()));
                }
                exLog.swWriteLine.WriteLine(exl);
            }
            // A record element is added only once ParseHeader has created the root element.
            if (rsp != null && rsp.doc.DocumentElement != null)
            {
                XmlNode node = docSet.DocumentElement.SelectSingleNode("Response/Record");
                XmlElement er = rsp.doc.CreateElement(node != null && node.InnerText.Trim().Length > 0 ? node.InnerText.Trim() : "Record");
                rsp.doc.DocumentElement.AppendChild(er);
                // Unlike the header, the record's attributes are evaluated against the record
                // node.
                SetAttributes(er, "Response/Fields/Field", rec);
            }
            bCErr = false;
            sRec = line;
            return true;
        }

        private void SetAttributes(XmlElement element, string xpathFields, XmlNode nc)
        {
            bool bCErr = false;
            foreach (XmlNode nf in docSet.DocumentElement.SelectNodes(xpathFields))
            {
                string s = "";
                string value = ParseField(nc, null, nf, null, null, ref s, ref bCErr);
                // ParseField has already thrown for a field without Name, so this lookup always
                // finds a node.
                element.SetAttribute(nf.SelectSingleNode("Name").InnerText.Trim(), value);
            }
        }

        protected string ParseLine(string xpathFields, XmlNode rec, XmlNode rec2)
        {
            return ParseLine(xpathFields, rec, rec2, null);
        }

        // The fields joined by the delimiter. With errors given, a failing field is recorded there
        // and the line goes on; a failed template check gives null.
        private string ParseLine(string xpathFields, XmlNode rec, XmlNode rec2, Exception errors)
        {
            XmlNodeList fields = docSet.DocumentElement.SelectNodes(xpathFields);
            string line = "";
            bool bCErr = false;
            bool bTemplate = true;
            for (int i = 0; i < fields.Count; i++)
            {
                try
                {
                    // The line built so far is passed as outStr, which ParseField hands on to
                    // CommonFunctions.ParsePadding.
                    line += ParseField(rec, rec2, fields[i], null, null, ref line, ref bCErr);
                }
                catch (TemplateException)
                {
                    if (errors == null)
                        throw;
                    // Later fields are still parsed so that their errors are collected, but the
                    // line itself is dropped, because the method returns null.
                    bTemplate = false;
                }
                catch (Exception ex)
                {
                    if (errors == null)
                        throw;
                    // The key is numbered from the current count. For example, two failing fields
                    // give ERR_1 and ERR_2.
                    errors.Data["ERR_" + (errors.Data.Count + 1)] = ex.Message;
                }
                // The delimiter is added after failed fields too, so columns keep their positions.
                // For example, three fields with ";" where the middle one fails give "a;;c".
                if (i < fields.Count - 1)
                    line += delimiter;
            }
            return bTemplate ? line : null;
        }

        /// <summary>
        /// A separate type lets ParseField rethrow a template mismatch without its field-name
        /// prefix, and lets ParseLine tell a mismatch apart from other errors.
        /// </summary>
        private class TemplateException : Exception
        {
            public TemplateException(string message) : base(message) { }
        }

        /// <summary>
        /// Значение поля Field: Value ("???" is a space), Find (external data), KeyValue (a value of
        /// FindFormat.listKV), XPath under nc (then nr), or else nested Field elements joined; then the
        /// Action of the IAdditionalActions, SubStr, TLV / DGI / Length and OutputFormat. A field
        /// with a Template checks the tags built inside it against that template.
        /// </summary>
        public string ParseField(XmlNode nc, XmlNode nr, XmlNode nf, EmvTemplate parentTemplate,
                                 Dictionary<string, EmvTemplate.TagDescription> parentListTags, ref string outStr, ref bool bCErr)
        {
            string name = "";
            string sdata = "";
            string result = "";
            XmlNode node = null;
            // nd starts as the record node, so an Action gets the record when the field takes its
            // data from somewhere other than an XPath.
            XmlNode nd = nc;
            bool bRequired = true;
            EmvTemplate template = null;
            Dictionary<string, EmvTemplate.TagDescription> listTags = null;
            bool bCheckTemplate = false;
            try
            {
                node = nf.SelectSingleNode("Name");
                if (node == null || node.InnerText.Trim().Length <= 0)
                    throw new Exception("Не задано наименование поля в настройках");
                name = node.InnerText.Trim();

                // A field naming its own Template starts a fresh tag list. Nested fields without
                // one share the parent's template and list, so their TLV tags are all checked
                // together.
                node = nf.SelectSingleNode("Template");
                if (node != null && node.InnerText.Trim().Length > 0)
                {
                    if (!listTemplates.ContainsKey(node.InnerText.Trim()))
                        throw new Exception("Не найден темплейт '" + node.InnerText.Trim() + "' для поля '" + name + "'");
                    template = listTemplates[node.InnerText.Trim()];
                    listTags = new Dictionary<string, EmvTemplate.TagDescription>();
                    bCheckTemplate = true;
                    SetLog("(Шаблон : " + template.TemplateName + ")", "", Color.DarkOliveGreen);
                }
                else
                {
                    template = parentTemplate;
                    listTags = parentListTags;
                }

                node = nf.SelectSingleNode("Required");
                // A field is required unless Required is exactly "false", ignoring case.
                if (node != null && node.InnerText.Trim().ToUpper() == "FALSE")
                    bRequired = false;

                // The first data source present wins, in this order: Value, Find, KeyValue, nested
                // Field elements, XPath. Value is not trimmed, so its whitespace is kept, and the
                // marker "???" yields a single space.
                if ((node = nf.SelectSingleNode("Value")) != null && node.InnerText.Length > 0)
                {
                    sdata = node.InnerText == "???" ? " " : node.InnerText;
                }
                else if ((node = nf.SelectSingleNode("Find")) != null && node.InnerText.Trim().Length > 0)
                {
                    sdata = GetExternalData(node, nc);
                }
                else if ((node = nf.SelectSingleNode("KeyValue")) != null && node.InnerText.Trim().Length > 0)
                {
                    Dictionary<string, string> kv = findFormat != null ? findFormat.listKV : listKeyValues;
                    if (!kv.ContainsKey(node.InnerText.Trim()))
                        throw new Exception("Не найдено значение '" + node.InnerText.Trim() + "'");
                    sdata = kv[node.InnerText.Trim()];
                }
                else if (nf.SelectNodes("Field").Count > 0 && !HasData(nf))
                {
                    foreach (XmlNode n in nf.SelectNodes("Field"))
                        sdata += ParseField(nc, nr, n, template, listTags, ref sdata, ref bCErr);
                }
                else
                {
                    sdata = GetData(nc, nr, nf, name, bRequired, ref nd);
                    // A missing optional field returns "" at once. It skips its Action, SubStr,
                    // encoding, padding and template check.
                    if (sdata == null)
                        return "";
                }

                XmlAttribute action = nf.Attributes["Action"];
                // The Action runs on the raw data, before SubStr and before any encoding.
                if (action != null && action.Value.Trim().Length > 0)
                    sdata = ParseAction(action.Value.Trim(), sdata, nd, nf, ref bCErr);

                sdata = CommonFunctions.ParseSubStr(nf, name, bRequired, sdata);
                result = sdata;

                node = nf.SelectSingleNode("TLV");
                if (node != null && node.InnerText.Trim().Length > 0)
                {
                    string tag = node.InnerText.Trim();
                    CommonFunctions.CheckHex(tag, name);
                    // An odd-length value gets a leading zero and is uppercased. For example,
                    // "abc" becomes "0ABC", with a length of 2 bytes placed between the tag and
                    // the value.
                    if (result.Length % 2 != 0)
                        result = "0" + result;
                    result = result.ToUpper();
                    // The tag is checked against the template on its own here. It is also stored
                    // in the shared list for the whole-template check, where a repeated tag keeps
                    // its last value.
                    if (template != null)
                    {
                        EmvTemplate.TagDescription td = new EmvTemplate.TagDescription();
                        td.Tag = tag;
                        td.LenInt = result.Length / 2;
                        td.Value = result;
                        listTags[tag] = td;
                        template.CheckTag(td);
                    }
                    result = tag + CommonFunctions.ConvertLengthToTlvFormat(result.Length / 2) + result;
                }
                else if ((node = nf.SelectSingleNode("DGI")) != null && node.InnerText.Trim().Length > 0)
                {
                    string dgi = node.InnerText.Trim();
                    CommonFunctions.CheckHex(dgi, name);
                    // A DGI value gets no padding or uppercasing. Its length is the character
                    // count halved with integer division.
                    result = dgi + CommonFunctions.ConvertLengthToDgiFormat(result.Length / 2) + result;
                }
                else if ((node = nf.SelectSingleNode("Length")) != null)
                {
                    // TLV, DGI and Length are exclusive: only the first present one is applied.
                    result = CommonFunctions.ParseLength(node, nc, nf, result.Length, name) + result;
                }

                CommonFunctions.ParsePadding(nf, name, ref result, ref outStr);
            }
            catch (TemplateException)
            {
                // Every other error is prefixed with the field name. A nested failure is prefixed
                // once per level, starting with the outermost field.
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Поле '" + name + "' : " + ex.Message);
            }

            // Only the field that named the template checks it, after all its nested fields have
            // added their tags.
            if (bCheckTemplate)
            {
                try
                {
                    // The handler is removed before it is added, so it is attached only once. The
                    // finally block detaches it even when the check throws.
                    template.onSetLog -= SetLog;
                    template.onSetLog += SetLog;
                    if (!template.CheckList(listTags))
                        throw new TemplateException("Поле '" + name + "' : не соответствует шаблону " + template.TemplateName);
                }
                finally
                {
                    template.onSetLog -= SetLog;
                }
            }
            return result;
        }

        // A field with its own data source: its child Field elements are then settings of its
        // Action (such as the columns GetSNILSText reads), not its parts.
        protected virtual bool HasData(XmlNode nf)
        {
            XmlNode node = nf.SelectSingleNode("XPath");
            return node != null && node.InnerText.Trim().Length > 0;
        }

        /// <summary>
        /// The data of a field from its XPath under nc (then nr): the DataValue attribute or the
        /// text. null for a missing optional field.
        /// </summary>
        protected virtual string GetData(XmlNode nc, XmlNode nr, XmlNode nf, string name, bool bRequired, ref XmlNode nd)
        {
            XmlNode node = nf.SelectSingleNode("XPath");
            if (node == null || node.InnerText.Trim().Length <= 0)
                throw new Exception("Не задан путь к данным для поля '" + name + "'");
            // The record node nc is searched first, and the second node nr is used only when
            // nothing is found there.
            nd = nc.SelectSingleNode(node.InnerText.Trim(), nsmgr);
            if (nd == null && nr != null)
                nd = nr.SelectSingleNode(node.InnerText.Trim(), nsmgr);
            if (nd == null)
            {
                if (!bRequired)
                    return null;
                throw new Exception("Не найден элемент данных для поля '" + name + "'");
            }
            // Attribute mode applies only when the XPath selects an element. An XPath that already
            // selects an attribute node returns that node's text.
            if (xmlDataType == XmlNodeType.Attribute && nd.NodeType != XmlNodeType.Attribute)
            {
                if (nd.Attributes[xmlAttrName] == null || nd.Attributes[xmlAttrName].Value.Trim().Length <= 0)
                {
                    if (!bRequired)
                        return null;
                    throw new Exception("Не найдены данные для поля '" + name + "'");
                }
                return nd.Attributes[xmlAttrName].Value.Trim();
            }
            return nd.InnerText.Trim();
        }

        /// <summary>
        /// Внешние данные по ключам nf (FindFormat.GetExternalData).
        /// </summary>
        public virtual string GetExternalData(XmlNode nf, XmlNode nc)
        {
            if (findFormat == null)
                throw new Exception("Не задан формат для поиска внешних данных.");
            // The Find text is a '/'-separated key path. FindFormat answers it from its listKV
            // first, and otherwise from its external data file.
            return findFormat.GetExternalData(nf.InnerText.Trim());
        }

        // The field's Action through the IAdditionalActions: 0 gives its data, 1 an empty value,
        // anything else its error. A missing module is a critical error.
        private string ParseAction(string action, string sdata, XmlNode nd, XmlNode nf, ref bool bCErr)
        {
            if (addActions == null)
            {
                // A missing module marks the error as critical before it is thrown.
                bCErr = true;
                throw new Exception("Не задан модуль дополнительной обработки");
            }
            object data = null;
            string errMessage = "";
            uint ret = 0;
            // The module's text events are forwarded to onSetLog only for the duration of the
            // call, and only if it implements IAdditionalActionsEvents.
            IAdditionalActionsEvents events = addActions as IAdditionalActionsEvents;
            try
            {
                if (events != null)
                {
                    events.onEventSetText -= Actions_onEventSetText;
                    events.onEventSetText += Actions_onEventSetText;
                }
                // actionFormat, when set, takes the place of findFormat as the format passed to
                // the Action.
                ret = addActions.Run(action, sdata, nd, nf, this, actionFormat ?? findFormat, out data, out errMessage);
            }
            finally
            {
                if (events != null)
                    events.onEventSetText -= Actions_onEventSetText;
            }
            // A null result from return code 0 becomes an empty value.
            if (ret == 0)
                return data == null ? "" : Convert.ToString(data);
            if (ret == 1)
                return "";
            throw new Exception("Action '" + action + "' : " + errMessage);
        }

        private void Actions_onEventSetText(int id, string text, string textError, object color)
        {
            SetLog(text, textError, color);
        }

        /// <summary>
        /// Перемещение или удаление входного файла по InputFileAction.
        /// </summary>
        public void EndPersoFileAction(string fileName, bool err)
        {
            // The move-or-delete choice comes from InputFileAction, as set by Init or by the last
            // ParseSettings.
            CommonFunctions.EndPersoFileAction(inputFileAction, fileName, err, false);
        }
        #endregion обработка
    }
}
