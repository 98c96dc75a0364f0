/*
 * Loads an XML settings file, then turns every *.xml file in an input folder into a Windows-1251
 * text file with one delimited line per record node. ParseSettings must run first. It fills the
 * paths, namespace prefixes, sections, keys, servers and templates that every later step reads.
 * RecvFiles calls PrepareProcess to connect to the first server and add host-derived keys. For
 * each file it then names the output with GetNameFileOut, writes records through ParseXml and the
 * recursive ParseField, and moves or deletes the input with EndPersoFileAction. Field errors go
 * into one shared counter, and any counted error in a record stops the rest of that file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using ServiceInterfaces;
using NetTcp;
using System.Drawing;

namespace DPXmlConverter
{
    public class ParserSettings
    {
        /// <summary>
        /// One configured host endpoint. ParseSettings fills ip and port from the Adress and Port
        /// elements, and PrepareProcess connects only to the first entry in the list.
        /// </summary>
        public class ServerData
        {
            public string name = "";
            public string ip = "";
            public int port;
        }

        /// <summary>
        /// Parsed from FileSettings/InputFileAction by name, case-sensitively. EndPersoFileAction
        /// maps each value to Move, Delete or None, separately for files that failed and files that
        /// succeeded.
        /// </summary>
        public enum InputFileLoadAction
        {
            None = 1,
            Move,            // переместить
            MoveError,       // переместить ошибочные файлы
            MoveOK,
            Delete,
            DeleteOKMoveError,
            DeleteOKNoneError,
            DeleteErrorMoveOK,
            DeleteErrorNoneOK,
        }

        /// <summary>
        /// Picks where a record's value is read from: Attribute reads the attribute named by
        /// xmlAttrName, and Text reads the node's trimmed InnerText. ParseField and ParseFieldsTlv
        /// both apply it.
        /// </summary>
        public enum XmlDataType
        {
            Attribute = 1,
            Text
        }

        /// <summary>
        /// Format of a length prefix. Hex writes the length through Functions.UintToByteArray and
        /// ByteArrayToHexString, and Int writes decimal digits. The Length element in ParseField
        /// and the TypeLen attribute in ParseSubStr use it.
        /// </summary>
        public enum TypeLen
        {
            Hex = 1,
            Int,
        }

        /// <summary>
        /// Command names are compared against the upper-cased Command/Name, so the settings may use
        /// any letter case. PIND and PAND are the upper-cased names of the two sub-fields that
        /// TRANSLATEPIN needs.
        /// </summary>
        const string TRANSLATEPIN = "TRANSLATEPIN";
        const string TRANSLATEDATA = "TRANSLATEDATA";
        const string PIND = "PIND";
        const string PAND = "PAND";

        /// <summary>
        /// Every log line goes through SetLog to this event as DialogType.Log. With no subscriber
        /// the messages are dropped.
        /// </summary>
        public event EventSetText onEventSetText;
        /// <summary>
        /// Kept after ParseSettings because GetNameFileOut, ParseXml and PrepareProcess read more
        /// nodes from it later (FileNameOut, Fields, Keys/KEK).
        /// </summary>
        XmlDocument docIni = new XmlDocument();
        /// <summary>
        /// Stored without a trailing backslash, because EndPersoFileAction appends "\\Save" or
        /// "\\Error" to it.
        /// </summary>
        string pathIn = "";
        /// <summary>
        /// Ends with a backslash once ParseSettings is done, so RecvFiles can append a bare file
        /// name to it.
        /// </summary>
        string pathOut = "";
        /// <summary>
        /// Placed between the fields of a record but not after the last one. It stays empty when
        /// FileSettings/Delimiter is missing or blank.
        /// </summary>
        string delimiter = "";
        InputFileLoadAction inputFileAction = InputFileLoadAction.None;
        /// <summary>
        /// Holds the prefixes from XPathSettings/Namespace. Every XPath evaluated against an input
        /// document uses it, so prefixes in those paths must be declared there.
        /// </summary>
        XmlNamespaceManager nsmgr;
        /// <summary>
        /// XPath, relative to the input document element, that selects the nodes ParseXml turns
        /// into output lines, one line per node.
        /// </summary>
        string xpathParent = "";
        /// <summary>
        /// Keys by name. "PEK/&lt;child&gt;" entries come from the settings, and "ZMK" and
        /// "KEK/&lt;child&gt;" entries are added by PrepareProcess. ParseCommand looks them up by
        /// the names listed in a command's Keys element.
        /// </summary>
        Dictionary<string, string> listKeys = new Dictionary<string, string>();
        List<ServerData> listServers = new List<ServerData>();
        /// <summary>
        /// Maps a section name to an XPath template. A field Path such as "Data/5A" picks section
        /// "Data" and puts "5A" in place of each "#" in its XPath.
        /// </summary>
        Dictionary<string, string> listSections = new Dictionary<string, string>();

        XmlDataType xmlDataType = XmlDataType.Attribute;
        string xmlAttrName = "";

        /// <summary>
        /// Templates keyed by the element name under Templates. The list is not cleared between
        /// ParseSettings calls, so an unchanged template object is reused when settings are
        /// reloaded.
        /// </summary>
        Dictionary<string, EmvTemplate> listTemplates = new Dictionary<string, EmvTemplate>();

        /// <summary>
        /// One connection, opened in PrepareProcess and closed in the finally of RecvFiles.
        /// ParseCommand sends requests over it while records are parsed.
        /// </summary>
        NetTcpClient client = new NetTcpClient();
        /// <summary>
        /// Error count for the current file. ParseXml resets it, and ParseField, ParseFieldsTlv and
        /// the template checks raise it. ParseXml stops the file once it is above zero after a
        /// record.
        /// </summary>
        int countError = 0;

        public ParserSettings()
        {
        }

        /// <summary>
        /// Sends a log line without a color. textError carries the error text and text carries
        /// ordinary messages, so callers pass "" for the side they don't use.
        /// </summary>
        void SetLog(string text, string textError)
        {
            if (onEventSetText != null)
            {
                onEventSetText(DialogType.Log, text, textError, null);
            }
        }

        void SetLog(string text, string textError, object color)
        {
            if (onEventSetText != null)
            {
                onEventSetText(DialogType.Log, text, textError, color);
            }
        }


        /// <summary>
        /// Reads the settings file into the fields above and throws an Exception with a Russian
        /// message on the first missing or invalid mandatory setting. Fields read before that point
        /// keep their new values. Nothing here contacts a server.
        /// </summary>
        public void ParseSettings(String nameFile)
        {
            SetLog(">>> Файл настроек : " + nameFile, "", Color.DarkSlateBlue);

            docIni.Load(nameFile);

            XmlNode node = null;

            // A missing or blank PathIn stops loading, and so does a folder that does not exist;
            // the output folder, by contrast, is created.
            node = docIni.DocumentElement.SelectSingleNode("FileSettings/PathIn");
            if ((node == null) || (node.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задан каталог для входных файлов");
            }

            pathIn = node.InnerText.Trim();
            // One trailing backslash is removed so later code can add "\\" itself; for example
            // "in\" becomes "in".
            if (pathIn[pathIn.Length - 1] == '\\')
                pathIn = pathIn.Remove(pathIn.Length - 1);

            // A relative path is resolved against the settings file's folder. With settings at
            // C:\cfg\set.xml and PathIn "in", pathIn becomes C:\cfg\in.
            if (!Path.IsPathRooted(pathIn))
            {
                pathIn = Path.GetDirectoryName(nameFile) + "\\" + pathIn;
            }

            if (!Directory.Exists(pathIn))
            {
                throw new Exception("Не найден каталог входных файлов");
            }

            node = docIni.DocumentElement.SelectSingleNode("FileSettings/PathOut");
            if ((node == null) || (node.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задан каталог для выходных файлов");
            }
            pathOut = node.InnerText.Trim();
            if (pathOut[pathOut.Length-1] == '\\')
                pathOut = pathOut.Remove(pathOut.Length - 1);

            if (!Path.IsPathRooted(pathOut))
            {
                pathOut = Path.GetDirectoryName(nameFile) + "\\" + pathOut;
            }

            // Creates the output folder and any missing parents, and does nothing if it already
            // exists.
            Directory.CreateDirectory(pathOut);
            pathOut += "\\";

            delimiter = "";

            node = docIni.DocumentElement.SelectSingleNode("FileSettings/Delimiter");
            if ((node != null) && (node.InnerText.Trim().Length > 0))
                delimiter = node.InnerText.Trim();

            nsmgr = new XmlNamespaceManager(docIni.NameTable);
            string sUri = "";
            string sPrefix = "";

            XmlNodeList nodeList = docIni.DocumentElement.SelectNodes("XPathSettings/Namespace");
            // A Namespace entry without a Uri is skipped silently, but one with a Uri must also
            // have a Prefix.
            foreach (XmlNode nn in nodeList)
            {
                node = nn.SelectSingleNode("Uri");
                if ((node != null) && (node.InnerText.Trim().Length > 0))
                {
                    sUri = node.InnerText.Trim();

                    node = nn.SelectSingleNode("Prefix");
                    if ((node == null) || (node.InnerText.Trim().Length <= 0))
                    {
                        throw new Exception("Не задан префикс");
                    }
                    sPrefix = node.InnerText.Trim();

                    nsmgr.AddNamespace(sPrefix, sUri);
                }
            }

            node = docIni.DocumentElement.SelectSingleNode("XPathSettings/XPathParent");
            if ((node == null) || (node.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задан путь к элементам данных");
            }
            xpathParent = node.InnerText.Trim();

            listKeys.Clear();
            // Each non-empty child element of Keys/PEK becomes a "PEK/" plus element-name entry;
            // for example <K1>…</K1> is stored as "PEK/K1". Two children with the same name make
            // Dictionary.Add throw.
            node = docIni.DocumentElement.SelectSingleNode("Keys/PEK");
            if (node != null)
            {
                foreach (XmlNode nk in node.ChildNodes)
                {
                    if (nk.InnerText.Trim().Length > 0)
                        listKeys.Add("PEK/" + nk.Name, nk.InnerText.Trim());
                }
            }

            listServers.Clear();
            ServerData server = null;
            nodeList = docIni.DocumentElement.SelectNodes("Server");
            // Each Server element needs an Adress and a numeric Port. Any number of servers can be
            // listed, but PrepareProcess connects only to the first.
            foreach (XmlNode nn in nodeList)
            {
                server = new ServerData();
                node = nn.SelectSingleNode("Adress");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задан ip адрес сервера '" + server.name + "'");
                }
                server.ip = node.InnerText.Trim();

                node = nn.SelectSingleNode("Port");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задан порт сервера '" + server.name + "'");
                }
                // Int32.Parse failures (non-numeric or out-of-range text) are turned into the
                // settings error message.
                try
                {
                    server.port = Int32.Parse(node.InnerText.Trim());
                }
                catch
                {
                    throw new Exception("Неверно задан порт сервера '" + server.name + "'");
                }

                listServers.Add(server);
            }

            string sAction = "None";

            node = docIni.DocumentElement.SelectSingleNode("FileSettings/InputFileAction");
            if ((node == null) || (node.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не заданы действия со входными файлами после обработки.");
            }

            sAction = node.InnerText.Trim();

            inputFileAction = InputFileLoadAction.None;
            // Enum.Parse is case-sensitive here, so the text must match a member name exactly, for
            // example "DeleteOKMoveError".
            try
            {
                inputFileAction = (InputFileLoadAction)Enum.Parse(typeof(InputFileLoadAction), sAction);
            }
            catch
            {
                throw new Exception("Неизвестное значение для InputFileAction : " + sAction);
            }

            listSections.Clear();
            nodeList = docIni.DocumentElement.SelectNodes("XPathSettings/Section");
            // Each Section needs a Name and an XPath. A repeated Name makes Dictionary.Add throw.
            foreach (XmlNode nn in nodeList)
            {
                node = nn.SelectSingleNode("Name");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задано наименование секции.");
                }
                sAction = node.InnerText.Trim();

                node = nn.SelectSingleNode("XPath");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задан путь к секции '" + sAction + "'");
                }

                listSections.Add(sAction, node.InnerText.Trim());
            }

            sAction = XmlDataType.Attribute.ToString();

            // DataValue/Type is mandatory and must be "Attribute" or "Text". The attribute Name is
            // required only for Attribute.
            node = docIni.DocumentElement.SelectSingleNode("XPathSettings/DataValue/Type");
            if ((node == null) || (node.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задан тип данных.");
            }

            sAction = node.InnerText.Trim();

            xmlDataType = XmlDataType.Attribute;
            try
            {
                xmlDataType = (XmlDataType)Enum.Parse(typeof(XmlDataType), sAction);
            }
            catch
            {
                throw new Exception("Неизвестное значение для XmlDataType : " + sAction);
            }
            if (xmlDataType == XmlDataType.Attribute)
            {
                node = docIni.DocumentElement.SelectSingleNode("XPathSettings/DataValue/Name");
                if ((node == null) || (node.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задано наименование атрибута.");
                }
                xmlAttrName = node.InnerText.Trim();
            }


            EmvTemplate curTemplate = null;
            node = docIni.DocumentElement.SelectSingleNode("Templates");
            if (node != null)
            {
                // Each non-empty child of Templates is keyed by its element name, and its text is
                // the template name or specification given to EmvTemplate.
                foreach (XmlNode nk in node.ChildNodes)
                {
                    if (nk.InnerText.Trim().Length > 0)
                    {
                        // If the same key already holds a template with the same name (compared
                        // case-insensitively), it is kept as is. Otherwise it is removed and
                        // parsed again.
                        if (listTemplates.ContainsKey(nk.Name))
                        {
                            curTemplate = listTemplates[nk.Name];
                            if (curTemplate.TemplateName.ToUpper() == nk.InnerText.Trim().ToUpper())
                            {
                                continue;
                            }
                            else
                            {
                                listTemplates.Remove(nk.Name);
                            }
                        }
                        // ParseTemplate also receives the settings file path.
                        curTemplate = new EmvTemplate(nk.InnerText.Trim());
                        curTemplate.ParseTemplate(nk.InnerText.Trim(), nameFile);
                        listTemplates[nk.Name] = curTemplate;
                    }
                }
            }

        }

        /// <summary>
        /// Opens the host session and adds the derived keys to listKeys. RecvFiles calls it once
        /// before the first file. With no configured server it returns without connecting, and only
        /// the PEK keys are available.
        /// </summary>
        void PrepareProcess()
        {
            if (listServers.Count <= 0)
            {
                return;
            }

            client.SetData(listServers[0].ip, listServers[0].port);
            client.Connect();

            string req = "";
            string rsp = "";

            string delemiterKEK = "U";
            int lenKEK = 32;

            // The first exchange returns the key stored as "ZMK", and every KEK request below
            // includes it.
            req = "A00000U";
            rsp = client.SendAndReceive(req).ToUpper();

            // Each response starts with a four-character status. Any other prefix throws with
            // those four characters, and RecvFiles then handles no files.
            if (!rsp.StartsWith("A100"))
                throw new Exception("Ошибка перешифровки : " + rsp.Substring(0, 4));

            // The 33 characters after the status are kept as the ZMK value.
            rsp = rsp.Substring(4, 33);
            listKeys.Add("ZMK", rsp);

            XmlNode node = docIni.DocumentElement.SelectSingleNode("Keys/KEK");
            if (node != null)
            {
                // Each non-empty child of Keys/KEK goes through two host exchanges, and the final
                // result is stored as "KEK/" plus the element name.
                foreach (XmlNode nk in node.ChildNodes)
                {
                    lenKEK = nk.InnerText.Trim().Length;
                    if (lenKEK > 0)
                    {
                        // Key text must have a length that is a multiple of 8; for example 16, 32
                        // and 48 characters pass and 20 throws.
                        if (lenKEK % 8 != 0)
                        {
                            throw new Exception("Длина ключа должна быть кратна 8.");
                        }
                        // Keys of 32 or more characters are framed with "U" before and after in
                        // the requests. Their responses are then read as the key length plus one
                        // character, for example 33 characters for a 32-character key and 16 for a
                        // 16-character one.
                        delemiterKEK = lenKEK < 32 ? "" : "U";

                        req = "A8107" + listKeys["ZMK"] + delemiterKEK + nk.InnerText.Trim() + delemiterKEK;
                        rsp = client.SendAndReceive(req).ToUpper();

                        if (!rsp.StartsWith("A900"))
                            throw new Exception("Ошибка перешифровки : " + rsp.Substring(0, 4));

                        rsp = rsp.Substring(4, lenKEK < 32 ? lenKEK : lenKEK + 1);

                        // The second request takes the value returned by the first one plus the
                        // closing "U" when framing applies. Its result is cut to the same length
                        // again.
                        req = "A6002" + listKeys["ZMK"] + rsp + delemiterKEK;
                        rsp = client.SendAndReceive(req).ToUpper();

                        if (!rsp.StartsWith("A700"))
                            throw new Exception("Ошибка перешифровки : " + rsp.Substring(0, 4));

                        rsp = rsp.Substring(4, lenKEK < 32 ? lenKEK : lenKEK + 1);

                        listKeys.Add("KEK/" + nk.Name, rsp);
                    }
                }
            }
        }

        /// <summary>
        /// Moves or deletes a processed input file according to inputFileAction and whether
        /// processing failed. Any exception is logged, not thrown, so one file's cleanup cannot
        /// stop the loop in RecvFiles.
        /// </summary>
        void EndPersoFileAction(string fileName, bool err)
        {
            try
            {
                InputFileLoadAction iAction = InputFileLoadAction.None;
                string newDir = "Save";

                // Failure cases: Move, MoveError and DeleteOKMoveError move the file to
                // pathIn\Error. Delete, DeleteErrorMoveOK and DeleteErrorNoneOK delete it, and
                // every other value leaves it in place.
                if (err)
                {
                    switch (inputFileAction)
                    {
                        case InputFileLoadAction.Move:
                        case InputFileLoadAction.MoveError:
                        case InputFileLoadAction.DeleteOKMoveError:
                            newDir = "Error";
                            iAction = InputFileLoadAction.Move;
                            break;
                        case InputFileLoadAction.Delete:
                        case InputFileLoadAction.DeleteErrorMoveOK:
                        case InputFileLoadAction.DeleteErrorNoneOK:
                            iAction = InputFileLoadAction.Delete;
                            break;
                        default:
                            iAction = InputFileLoadAction.None;
                            break;
                    }
                }
                else
                {
                    // Success cases: Move, MoveOK and DeleteErrorMoveOK move the file to
                    // pathIn\Save. Delete, DeleteOKMoveError and DeleteOKNoneError delete it, and
                    // every other value leaves it in place.
                    switch (inputFileAction)
                    {
                        case InputFileLoadAction.Move:
                        case InputFileLoadAction.MoveOK:
                        case InputFileLoadAction.DeleteErrorMoveOK:
                            newDir = "Save";
                            iAction = InputFileLoadAction.Move;
                            break;
                        case InputFileLoadAction.Delete:
                        case InputFileLoadAction.DeleteOKMoveError:
                        case InputFileLoadAction.DeleteOKNoneError:
                            iAction = InputFileLoadAction.Delete;
                            break;
                        default:
                            iAction = InputFileLoadAction.None;
                            break;
                    }
                }


                string newPath = pathIn;
                if (iAction == InputFileLoadAction.Delete)
                {
                    File.Delete(fileName);
                }
                else if (iAction == InputFileLoadAction.Move)
                {
                    // The target subfolder is created inside the input folder on first use; for
                    // example C:\in\a.xml moves to C:\in\Save\a.xml.
                    newPath += "\\" + newDir;
                    if (!Directory.Exists(newPath))
                    {
                        Directory.CreateDirectory(newPath);
                    }
                    newPath += "\\" + Path.GetFileName(fileName);

                    try
                    {
                        // An older file with the same name is deleted first, because File.Move
                        // throws when the destination exists. A failed delete is ignored here and
                        // shows up as a failed Move.
                        File.Delete(newPath);
                    }
                    catch
                    {
                    }

                    File.Move(fileName, newPath);
                }
            }
            catch (Exception ex)
            {
                SetLog("", "Перемещение персофайла : " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the output file name from the FileNameOut/Fields/Field settings and the loaded
        /// input document. Each field is either a literal Value or the trimmed text at an XPath
        /// under the document element, shaped by SubStr and OutputFormat, and the parts are joined
        /// with no delimiter.
        /// </summary>
        string GetNameFileOut(string fileIn, XmlDocument doc)
        {
            string outStr = "";
            string strField = "";
            int i = 0;

            XmlNode xmlNode = null;
            XmlNodeList xmlNodeFields = null;

            xmlNodeFields = docIni.DocumentElement.SelectNodes("FileNameOut/Fields/Field");

            // With no name fields configured, the input name gets a .txt extension; for example
            // "cards.xml" becomes "cards.txt".
            if (xmlNodeFields.Count <= 0)
            {
                return Path.GetFileNameWithoutExtension(fileIn) + ".txt";
            }

            string name = "";

            outStr = "";
            i = 0;
            for (; i < xmlNodeFields.Count; i++)
            {
                xmlNode = xmlNodeFields[i];

                try
                {
                    xmlNode = xmlNode.SelectSingleNode("Name");
                    if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
                    {
                        throw new Exception("Не задано наименование поля в настройках имени файла.");
                    }
                    name = xmlNode.InnerText.Trim();

                    xmlNode = xmlNodeFields[i].SelectSingleNode("Value");
                    // A literal Value is used as written, untrimmed, and gets neither SubStr nor
                    // OutputFormat. Those only apply to XPath-based parts.
                    if ((xmlNode != null) && (xmlNode.InnerText.Length > 0))
                    {
                        strField = xmlNode.InnerText;
                    }
                    else
                    {
                        xmlNode = xmlNodeFields[i].SelectSingleNode("XPath");
                        if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
                        {
                            throw new Exception("Не задан путь к данным для поля '" + name + "'");
                        }

                        // The XPath is evaluated from the input document element with the
                        // configured prefixes. A missing node throws, and the whole file counts as
                        // failed.
                        xmlNode = doc.DocumentElement.SelectSingleNode(xmlNode.InnerText.Trim(), nsmgr);

                        if (xmlNode == null)
                        {
                            throw new Exception("Не найден элемент данных для поля '" + name + "'");
                        }

                        strField = xmlNode.InnerText.Trim();


                        // bRequired is true here, so a SubStr Const that is not found throws
                        // instead of passing the text through.
                        strField = ParseSubStr(xmlNodeFields[i], name, true, strField);

                        // outStr is the name built so far, so an OutputFormat Index can pad it to
                        // a fixed position before this part is added.
                        ParsePadding(xmlNodeFields[i], name, ref strField, ref outStr);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                outStr += strField;
            }

            return outStr;
        }

        /// <summary>
        /// Processes every *.xml file directly in pathIn, not in subfolders. A file's failure is
        /// logged and counted without stopping the others. An error from PrepareProcess or the
        /// folder listing propagates to the caller, and the client is disconnected in every case,
        /// including the early return when there are no files.
        /// </summary>
        public void RecvFiles()
        {
            string fileOut = "";

            string[] files = null;
            int cntFile = 0;
            int countFileError = 0;
            bool bErr = false;

            try
            {
                files = Directory.GetFiles(pathIn, "*.xml");

                if (files.Length <= 0)
                {
                    SetLog("Каталог " + pathIn + ". Нет файлов для обработки.", "");
                    return;
                }

                // Runs only when there is at least one input file, so an empty folder never
                // connects to the host.
                PrepareProcess();

                // One XmlDocument is reused; Load replaces its contents for each file.
                XmlDocument doc = new XmlDocument();

                StreamWriter swWriteLine = null;

                foreach (string fileName in files)
                {
                    try
                    {
                        bErr = false;

                        SetLog("Обработка файла " + fileName, "");

                        doc.Load(fileName);

                        // The output name depends on the input document's contents, so the file
                        // must be loaded before the name can be built.
                        fileOut = pathOut + GetNameFileOut(fileName, doc);
                        // Rejects names that resolve outside pathOut (for example through "..\")
                        // before anything is written.
                        CheckPathInOutDir(fileOut);

                        // Opens with append false, so an existing output file of the same name is
                        // overwritten.
                        swWriteLine = new StreamWriter(fileOut, false, Encoding.GetEncoding("Windows-1251"));
                        ParseXml(doc, swWriteLine);

                        swWriteLine.Flush();
                        swWriteLine.Close();
                        swWriteLine = null;

                        SetLog("Файл " + fileOut + " записан.", "");

                        // bErr is set to true only after the file has been written, so here it
                        // means success and is passed negated as the error flag below.
                        bErr = true;
                    }
                    catch (Exception ex)
                    {
                        bErr = false;
                        countFileError++;
                        SetLog("", ex.Message);
                    }
                    finally
                    {
                        // The writer is closed whether or not parsing threw, so the input file can
                        // then be moved or deleted. A partly written output file is left as it is.
                        cntFile++;
                        if (swWriteLine != null)
                            swWriteLine.Close();
                        swWriteLine = null;

                        try
                        {
                            EndPersoFileAction(fileName, !bErr);
                        }
                        catch (Exception ex)
                        {
                            SetLog("", ex.Message);
                        }
                    }
                }

                SetLog("Обработано " + cntFile + " файлов, из них с ошибками " + countFileError, "");
            }
            finally
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Throws unless fileOut resolves to a path strictly inside pathOut. With pathOut C:\out\,
        /// the name "..\x.txt" resolves to C:\x.txt and is rejected. A name that resolves to the
        /// folder itself fails the length test.
        /// </summary>
        void CheckPathInOutDir(string fileOut)
        {
            string baseDir = Path.GetFullPath(pathOut);
            string fullPath = Path.GetFullPath(fileOut);
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || (fullPath.Length <= baseDir.Length))
            {
                throw new Exception("Имя выходного файла '" + fileOut + "' выходит за пределы каталога выходных файлов");
            }
        }

        /// <summary>
        /// Writes one line per node selected by xpathParent, with the configured Fields/Field
        /// values in order, separated by delimiter. Field exceptions are logged and counted, and
        /// after any record with a counted error the method throws. Lines already written stay in
        /// the stream.
        /// </summary>
        void ParseXml(XmlDocument doc, StreamWriter swWriteLine)
        {
            string rec = "";
            string strField = "";
            int i = 0;

            XmlNode xmlNode = null;
            XmlNodeList xmlNodeFields = null;

            xmlNodeFields = docIni.DocumentElement.SelectNodes("Fields/Field");

            if (xmlNodeFields.Count <= 0)
            {
                throw new Exception("Не найдены описания полей");
            }

            // Reset once per file, not per record, so an error in any record stops the file at the
            // end of that record.
            countError = 0;
            XmlNodeList nodeListData = doc.DocumentElement.SelectNodes(xpathParent, nsmgr);
            foreach (XmlNode nd in nodeListData)
            {
                rec = "";
                i = 0;
                for (; i < xmlNodeFields.Count; i++)
                {
                    xmlNode = xmlNodeFields[i];

                    try
                    {
                        // rec is passed by reference so an OutputFormat Index on this field can
                        // pad the line so far to a column before the field's text is appended.
                        strField = ParseField(nd, xmlNode, null, null, ref rec);
                    }
                    catch (Exception ex)
                    {
                        countError++;
                        SetLog("", ex.Message);
                    }

                    rec += strField;

                    // For three fields A, B, C with delimiter ";" the line is "A;B;C".
                    if (i < xmlNodeFields.Count - 1)
                        rec += delimiter;
                }

                if (countError > 0)
                {
                    strField = "!!!!!!!!!!! Процесс перван.";
                    throw new Exception(strField);
                }

                // A record reaches the file only if no error has been counted for this file so
                // far.
                swWriteLine.WriteLine(rec);
            }

            SetLog("Добавлено " + nodeListData.Count + " записей.", "");
        }


        /// <summary>
        /// Returns the finished text of one field setting for one record node, and calls itself for
        /// nested Field children. A Command element hands the whole field to ParseCommand.
        /// Otherwise the raw value comes from Value, nested Fields, FieldsTlv, or an XPath or
        /// section Path. It is then cut by SubStr, given a TLV, DGI or Length prefix, and fitted by
        /// OutputFormat. outStr is the caller's text so far, used only for Index padding.
        /// </summary>
        string ParseField(XmlNode nc, XmlNode nf, EmvTemplate parentTemplate, Dictionary<string, EmvTemplate.TagDescription> parentListTags, ref string outStr)
        {
            string str = "";
            string strField = "";
            string name = "";
            XmlNode xmlNode = null;
            XmlNodeList xmlNodeFields = null;
            bool bRequired = true;
            string[] splitPath = null;
            int length = 0;
            string outTag = "";
            EmvTemplate curTemplate = null;
            Dictionary<string, EmvTemplate.TagDescription> curListTags = null;

            bool bUpdateTemplate = false;

            try
            {
                xmlNode = nf.SelectSingleNode("Name");
                if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задано наименование поля в настройках");
                }
                name = xmlNode.InnerText.Trim();

                // A Command field skips every other element in this setting, including Required,
                // SubStr and OutputFormat.
                xmlNode = nf.SelectSingleNode("Command");
                if (xmlNode != null)
                {
                    return ParseCommand(nc, xmlNode, name);
                }

                // Обработка шаблона
                xmlNode = nf.SelectSingleNode("Template");
                // A Template element starts a new tag collection for this field and its children.
                // The finally block checks the collected tags against the template when the field
                // is done.
                if ((xmlNode != null) && (xmlNode.InnerText.Length > 0))
                {
                    strField = xmlNode.InnerText.Trim();
                    if (!listTemplates.ContainsKey(strField))
                    {
                        throw new Exception("Не найден темплейт '" + strField + "' для поля '" + name + "'");
                    }

                    curTemplate = listTemplates[strField];
                    curListTags = new Dictionary<string, EmvTemplate.TagDescription>();
                    bUpdateTemplate = true;

                    SetLog("(Шаблон : " + curTemplate.TemplateName + ")", "", Color.DarkOliveGreen);
                }
                // Without its own Template, a field shares the parent's template and tag
                // dictionary, so TLV children add their tags to the nearest enclosing template.
                if (curTemplate == null)
                {
                    curTemplate = parentTemplate;
                    curListTags = parentListTags;
                }

                // Only the text "false", in any case, makes a field optional; any other text or
                // none keeps it required.
                xmlNode = nf.SelectSingleNode("Required");
                if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
                {
                    if (xmlNode.InnerText.Trim().ToUpper() == "FALSE")
                        bRequired = false;
                }

                xmlNode = nf.SelectSingleNode("Value");
                if ((xmlNode != null) && (xmlNode.InnerText.Length > 0))
                {
                    strField = xmlNode.InnerText;
                    // The literal "???" stands for a single space, because a blank Value would
                    // fail the length test above and fall through to the data paths.
                    if (strField == "???")
                    {
                        strField = " ";
                    }
                } 
                else
                {

                    // Child fields are concatenated in order into strField, and each child gets
                    // strField as its outStr for Index padding. A failing child is logged and
                    // counted, and its part is left out while the rest still run.
                    xmlNodeFields = nf.SelectNodes("Field");
                    if (xmlNodeFields.Count > 0)
                    {
                        foreach (XmlNode n in xmlNodeFields)
                        {
                            outTag = "";
                            try
                            {
                                outTag = ParseField(nc, n, curTemplate, curListTags, ref strField);
                            }
                            catch (Exception ex)
                            {
                                SetLog("", "Поле '" + name + "' : " + ex.Message);
                                countError++;
                            }
                            strField += outTag;
                        }
                    }
                    else
                    {

                        // FieldsTlv builds a TLV string from many data nodes; see ParseFieldsTlv.
                        xmlNode = nf.SelectSingleNode("FieldsTlv");
                        if (xmlNode != null)
                        {
                            outTag = "";
                            try
                            {
                                outTag = ParseFieldsTlv(nc, xmlNode, curTemplate, curListTags, name);
                            }
                            catch (Exception ex)
                            {
                                SetLog("", "Поле '" + name + "' : " + ex.Message);
                                countError++;
                            }
                            strField += outTag;
                        } 
                        else
                        {

                            // XPath takes priority. Path must be "Section/Item" with exactly one
                            // slash. For example, section "Data" with XPath "Item[@Id='#']" and
                            // Path "Data/5A" select "Item[@Id='5A']" under the record node.
                            xmlNode = nf.SelectSingleNode("XPath");
                            if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
                            {
                                xmlNode = nf.SelectSingleNode("Path");
                                if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
                                {
                                    throw new Exception("Не задан путь к данным для поля '" + name + "'");
                                }

                                strField = xmlNode.InnerText.Trim();

                                splitPath = strField.Split('/');
                                if (splitPath.Length != 2)
                                {
                                    throw new Exception("Неверно задан путь к данным для поля '" + name + "'");
                                }

                                if (!listSections.ContainsKey(splitPath[0]))
                                {
                                    throw new Exception("Не определен путь к данным для поля '" + name + "'");
                                }

                                xmlNode = nc.SelectSingleNode(listSections[splitPath[0]].Replace("#", splitPath[1]), nsmgr);
                            }
                            else
                            {
                                xmlNode = nc.SelectSingleNode(xmlNode.InnerText.Trim(), nsmgr);
                            }

                            // An optional field whose node or data is missing returns "" at once,
                            // without SubStr, prefixes or OutputFormat.
                            if (xmlNode == null)
                            {
                                if (!bRequired)
                                    return "";
                                else
                                {
                                    throw new Exception("Не найден элемент данных для поля '" + name + "'");
                                }
                            }

                            if (xmlDataType == XmlDataType.Attribute)
                            {
                                if ((xmlNode.Attributes[xmlAttrName] == null) || (xmlNode.Attributes[xmlAttrName].Value.Trim().Length <= 0))
                                {
                                    if (!bRequired)
                                        return "";
                                    else
                                    {
                                        throw new Exception("Не найдены данные для поля '" + name + "'");
                                    }
                                }
                                strField = xmlNode.Attributes[xmlAttrName].Value.Trim();
                            }
                            else
                            {
                                strField = xmlNode.InnerText.Trim();
                            }
                        } // no FieldsTlv
                    } // no Fields
                } // no Value

                // Applies to every value source except Command, including literal Values and
                // nested results.
                strField = ParseSubStr(nf, name, bRequired, strField);

                // Обработка TAG
                str = strField;
                EmvTemplate.TagDescription td = null;
                // The TLV prefix uses the byte length, which is the hex character count divided by
                // 2. For the value "1234567890" (10 characters, 5 bytes) and tag "5A", the result
                // is "5A", then the length 5 as formatted by ConvertLengthToTlvFormat, then the
                // value.
                xmlNode = nf.SelectSingleNode("TLV");
                if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
                {
                    string tag = xmlNode.InnerText.Trim();
                    Functions.CheckHex(tag, name);

                    str = tag + Functions.ConvertLengthToTlvFormat(str.Length / 2) + str;

                    // Only with a template in scope is the tag recorded. A repeated tag overwrites
                    // the earlier entry, and CheckTag validates it against the template at once.
                    if (curTemplate != null)
                    {
                        td = new EmvTemplate.TagDescription();
                        td.Tag = tag;
                        td.LenInt = strField.Length / 2;
                        td.Value = strField;

                        curListTags[tag] = td;
                        curTemplate.CheckTag(td);
                    }
                } 
                else
                {

                    // Обработка DGI
                    xmlNode = nf.SelectSingleNode("DGI");
                    // Used only when there is no TLV element. It works the same way, with the DGI
                    // code and ConvertLengthToDgiFormat.
                    if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
                    {
                        string dgi = xmlNode.InnerText.Trim();
                        Functions.CheckHex(dgi, name);

                        str = dgi + Functions.ConvertLengthToDgiFormat(str.Length / 2) + str;
                    } 
                    else
                    {

                        // Обработка LENGTH
                        xmlNode = nf.SelectSingleNode("Length");
                        // Used only when neither TLV nor DGI is set. It prefixes the character
                        // count, not the byte count, in the format named by the Type attribute.
                        if (xmlNode != null)
                        {
                            if ((xmlNode.Attributes["Type"] == null) || (xmlNode.Attributes["Type"].Value.Trim().Length <= 0))
                            {
                                throw new Exception("Не задано значение атрибута 'Type' в поле '" + name + "'");
                            }

                            TypeLen typeLen = TypeLen.Hex;
                            try
                            {
                                typeLen = (TypeLen)Enum.Parse(typeof(TypeLen), xmlNode.Attributes["Type"].Value.Trim());
                            }
                            catch
                            {
                                throw new Exception("Неизвестное значение для Type : " + xmlNode.Attributes["Type"].Value.Trim() + " в поле '" + name + "'");
                            }

                            string sLen = "";
                            length = 0;

                            if (typeLen == TypeLen.Hex)
                            {
                                byte[] b = Functions.UintToByteArray((uint)str.Length);
                                sLen = Functions.ByteArrayToHexString(b);
                            }
                            else if (typeLen == TypeLen.Int)
                            {
                                // For Int the count is written in decimal: "ABCDEF" with
                                // Length="3" becomes "006ABCDEF" after the padding below.
                                sLen = str.Length + "";
                            }

                            if ((xmlNode.Attributes["Length"] != null) && (xmlNode.Attributes["Length"].Value.Trim().Length > 0))
                            {
                                try
                                {
                                    length = Int32.Parse(xmlNode.Attributes["Length"].Value.Trim());
                                }
                                catch
                                {
                                    throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом больше 0.");
                                }
                            }

                            // A Length attribute left out, or set to zero or less, means no
                            // padding. A prefix already longer than Length is not shortened.
                            if (length > 0)
                            {
                                sLen = sLen.PadLeft(length, '0');
                            }

                            str = sLen + str;
                        }
                    }
                }


                // OutputFormat works on the whole prefixed string. Length cuts it or pads it
                // (PadLeft takes priority over PadRight): "12" with Length 5 and PadLeft "0"
                // becomes "00012", and "1234567" becomes "12345". With neither pad character set,
                // shorter values are left as they are.
                xmlNode = nf.SelectSingleNode("OutputFormat");
                if (xmlNode != null)
                {
                    length = -1;

                    if ((xmlNode.Attributes["Length"] != null) && (xmlNode.Attributes["Length"].Value.Trim().Length > 0))
                    {
                        try
                        {
                            length = Int32.Parse(xmlNode.Attributes["Length"].Value.Trim());
                        }
                        catch
                        {
                            throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом больше 0.");
                        }
                    }

                    if (length > 0)
                    {
                        if (str.Length > length)
                        {
                            str = str.Remove(length);
                        }
                        else
                        {
                            if ((xmlNode.Attributes["PadLeft"] != null) && (xmlNode.Attributes["PadLeft"].Value.Length > 0))
                            {
                                str = str.PadLeft(length, xmlNode.Attributes["PadLeft"].Value[0]);
                            } 
                            else
                            {
                                if ((xmlNode.Attributes["PadRight"] != null) && (xmlNode.Attributes["PadRight"].Value.Length > 0))
                                {
                                    str = str.PadRight(length, xmlNode.Attributes["PadRight"].Value[0]);
                                } 
                            }
                        }
                    }

                    length = -1;

                    if ((xmlNode.Attributes["Index"] != null) && (xmlNode.Attributes["Index"].Value.Trim().Length > 0))
                    {
                        try
                        {
                            length = Int32.Parse(xmlNode.Attributes["Index"].Value.Trim());
                        }
                        catch
                        {
                            throw new Exception("Значение атрибута 'Index' в поле '" + name + "' должно быть целым числом больше 0.");
                        }
                    }

                    // If the caller's text is shorter than Index, it is padded on the right to
                    // Index characters with PadIndex or a space, so this field starts at that
                    // column. For example, text of length 3 with Index 10 gets 7 pad characters.
                    if ((length > 0) && (outStr.Length < length))
                    {
                        if ((xmlNode.Attributes["PadIndex"] != null) && (xmlNode.Attributes["PadIndex"].Value.Length > 0))
                        {
                            outStr = outStr.PadRight(length, xmlNode.Attributes["PadIndex"].Value[0]);
                        }
                        else
                        {
                            outStr = outStr.PadRight(length, ' ');
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Counts the error here and rethrows it to the caller.
                countError++;
                throw ex;
            }
            finally
            {
                // Runs even after an exception or an early return for an optional field. The
                // template's log event is routed to this class only while CheckList runs, and a
                // failed check counts as an error for the file.
                if (bUpdateTemplate && (curTemplate != null))
                {
                    try
                    {
                        curTemplate.onSetLog += new EventSetLog(curTemplate_onSetLog);
                        if (!curTemplate.CheckList(curListTags))
                        {
                            countError++;
                        }
                    }
                    finally
                    {
                        curTemplate.onSetLog -= new EventSetLog(curTemplate_onSetLog);
                    }
                }
            }

            return str;
        }

        /// <summary>
        /// Applies the OutputFormat rules of ParseField to the value in place: cut or pad to
        /// Length, then pad outStr to Index. GetNameFileOut uses it for file name parts.
        /// </summary>
        void ParsePadding(XmlNode nf, string name, ref string sfield, ref string outStr)
        {
            XmlNode xmlNode = nf.SelectSingleNode("OutputFormat");
            if (xmlNode != null)
            {
                int length = -1;

                if ((xmlNode.Attributes["Length"] != null) && (xmlNode.Attributes["Length"].Value.Trim().Length > 0))
                {
                    try
                    {
                        length = Int32.Parse(xmlNode.Attributes["Length"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом больше 0.");
                    }
                }

                if (length > 0)
                {
                    if (sfield.Length > length)
                    {
                        sfield = sfield.Remove(length);
                    }
                    else
                    {
                        if ((xmlNode.Attributes["PadLeft"] != null) && (xmlNode.Attributes["PadLeft"].Value.Length > 0))
                        {
                            sfield = sfield.PadLeft(length, xmlNode.Attributes["PadLeft"].Value[0]);
                        }
                        else
                        {
                            if ((xmlNode.Attributes["PadRight"] != null) && (xmlNode.Attributes["PadRight"].Value.Length > 0))
                            {
                                sfield = sfield.PadRight(length, xmlNode.Attributes["PadRight"].Value[0]);
                            }
                        }
                    }
                }

                length = -1;

                if ((xmlNode.Attributes["Index"] != null) && (xmlNode.Attributes["Index"].Value.Trim().Length > 0))
                {
                    try
                    {
                        length = Int32.Parse(xmlNode.Attributes["Index"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'Index' в поле '" + name + "' должно быть целым числом больше 0.");
                    }
                }

                if ((length > 0) && (outStr.Length < length))
                {
                    if ((xmlNode.Attributes["PadIndex"] != null) && (xmlNode.Attributes["PadIndex"].Value.Length > 0))
                    {
                        outStr = outStr.PadRight(length, xmlNode.Attributes["PadIndex"].Value[0]);
                    }
                    else
                    {
                        outStr = outStr.PadRight(length, ' ');
                    }
                }

            }
        }

        /// <summary>
        /// Forwards EmvTemplate log lines to this class's own log event.
        /// </summary>
        void curTemplate_onSetLog(string text, string textError, object color)
        {
            SetLog(text, textError, color);
        }

        /// <summary>
        /// Builds a string of TLV items from every node matched by the XPath under the record node.
        /// The tag comes from the attribute named in TagAttribute and the value is read as set by
        /// xmlDataType. Tags listed in Exclude are skipped, and a node whose tag attribute is
        /// missing or blank adds nothing.
        /// </summary>
        string ParseFieldsTlv(XmlNode nc, XmlNode nf, EmvTemplate parentTemplate, Dictionary<string, EmvTemplate.TagDescription> parentListTags, string name)
        {
            string outStr = "";
            XmlNode xmlNode = null;
            bool bRequired = true;
            string tag = "";

            xmlNode = nf.SelectSingleNode("XPath");
            if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задан путь к данным для поля '" + name + "'");
            }
            XmlNodeList nl = nc.SelectNodes(xmlNode.InnerText.Trim(), nsmgr);

            xmlNode = nf.SelectSingleNode("Required");
            if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
            {
                if (xmlNode.InnerText.Trim().ToUpper() == "FALSE")
                    bRequired = false;
            }

            // No matching nodes returns "" for an optional field and throws for a required one.
            // TagAttribute is only checked after this, so an optional field with no data needs
            // none.
            if (nl.Count <= 0)
            {
                if (!bRequired)
                    return "";
                else
                    throw new Exception("Не найдены данные для поля '" + name + "'");
            }

            xmlNode = nf.SelectSingleNode("TagAttribute");
            if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задано наименование атрибута тэга для поля '" + name + "'");
            }
            tag = xmlNode.InnerText.Trim();

            List<string> lstr_list = new List<string>();
            string[] lstr = null;
            // Exclude is a comma-separated list compared exactly as written, without trimming, so
            // "9F26,9F27" excludes both tags while in "9F26, 9F27" the second item keeps its
            // leading space.
            xmlNode = nf.SelectSingleNode("Exclude");
            if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
            {
                lstr = xmlNode.InnerText.Trim().Split(',');
                foreach (string str in lstr)
                {
                    lstr_list.Add(str);
                }
            }

            EmvTemplate.TagDescription td = null;
            string outData = "";
            string value = "";
            foreach (XmlNode n in nl)
            {
                try
                {
                    if ((n.Attributes[tag] != null) && (n.Attributes[tag].Value.Trim().Length > 0))
                    {
                        outData = n.Attributes[tag].Value.Trim();

                        if (lstr_list.Contains(outData))
                            continue;

                        value = "";
                        if (xmlDataType == XmlDataType.Attribute)
                        {
                            // A node with the tag attribute but an empty value still produces an
                            // item with length 0.
                            if ((n.Attributes[xmlAttrName] != null) && (n.Attributes[xmlAttrName].Value.Trim().Length > 0))
                            {
                                value = n.Attributes[xmlAttrName].Value.Trim();
                            }
                        } 
                        else
                        {
                            value = n.InnerText.Trim();
                        }

                        // Same layout as the TLV element in ParseField: tag, byte length
                        // (characters divided by 2), value.
                        outStr += outData + Functions.ConvertLengthToTlvFormat(value.Length / 2) + value;

                        // Each tag is recorded in the enclosing template's dictionary and checked
                        // there, the same way as a TLV field.
                        if (parentTemplate != null)
                        {
                            td = new EmvTemplate.TagDescription();
                            td.Tag = outData;
                            td.LenInt = value.Length / 2;
                            td.Value = value;

                            parentListTags[outData] = td;
                            parentTemplate.CheckTag(td);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SetLog("", "Поле '" + name + "' : " + ex.Message);
                    countError++;
                }
            }

            return outStr;
        }

        string ParseTagsString(string field)
        {
            string outStr = "";
            string tag = "";
            byte[] b = Functions.HexStringToByteArray(field);
            int i = 0;

            while (i < b.Length)
            {
                tag = GetTagString(b, ref i);
                if (outStr.Length > 0)
                    outStr += ",";
                outStr += tag;
            }
            return outStr;
        }

        string GetTagString(byte[] b, ref int idx)
        {
            string tag = "";
            int b_len = 1;
            if ((b[idx] & 0x1F) == 0x1F)
                b_len = 2;

            tag = Functions.ByteArrayToHexString(b, idx, b_len);
            idx += b_len;
            return tag;
        }


        /// <summary>
        /// Cuts a value by the SubStr element. Index/Length select by position, and Const (with
        /// ConstEnd or LenLen) selects by a marker in the text. Without a SubStr element, or with
        /// neither Index nor Const, the value passes through unchanged.
        /// </summary>
        string ParseSubStr(XmlNode nf, string name, bool bRequired, string str)
        {
            XmlNode xmlNode = nf.SelectSingleNode("SubStr");
            if (xmlNode == null)
            {
                return str;
            }

            string subStr = str;

            // int.MaxValue marks a Length that was not given; below it means take everything to
            // the end.
            int index = int.MaxValue;
            int length = int.MaxValue;

            if ((xmlNode.Attributes["Index"] != null) && (xmlNode.Attributes["Index"].Value.Trim().Length > 0))
            {
                try
                {
                    index = Int32.Parse(xmlNode.Attributes["Index"].Value.Trim());
                }
                catch
                {
                    throw new Exception("Значение атрибута 'Index' в поле '" + name + "' должно быть целым числом.");
                }

                if ((xmlNode.Attributes["Length"] != null) && (xmlNode.Attributes["Length"].Value.Trim().Length > 0))
                {
                    try
                    {
                        length = Int32.Parse(xmlNode.Attributes["Length"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом.");
                    }
                }

                // A negative Index counts from the end: with "ABCDEFGH" and Index -3, index
                // becomes 5 and the result is "FGH". An index at or past the end throws.
                if (index >= 0)
                {
                    if (index >= str.Length)
                    {
                        throw new Exception("Значение атрибута 'Index' в поле '" + name + "' выходит за пределы длины строки.");
                    }
                }
                else
                {
                    if ((str.Length + index) < 0)
                    {
                        throw new Exception("Значение атрибута 'Index' в поле '" + name + "' выходит за пределы длины строки.");
                    }
                    else
                    {
                        index = str.Length + index;
                    }
                }

                // A positive Length that runs past the end is treated as take-all: with Index 6
                // and Length 5 on "ABCDEFGH", the result is "GH".
                if (length > 0)
                {
                    if ((index + length) > str.Length)
                    {
                        length = int.MaxValue;
                    }
                }
                else
                {
                    // A negative Length takes characters that end at Index. Index 5 with Length -3
                    // gives index 3 and length 3, so "DEF". Index 1 with Length -4 runs past the
                    // start and is clipped to "AB".
                    if ((index + length + 1) >= 0)
                    {
                        index = index + length + 1;
                        length = -length;
                    }
                    else
                    {
                        length = index + 1;
                        index = 0;
                    }
                }

                if ((length > 0) && (length != int.MaxValue))
                {
                    subStr = str.Substring(index, length);
                }
                else
                {
                    subStr = str.Substring(index);
                }
            }
            else
            {
                // The value starts right after the first occurrence of Const. A missing Const
                // returns the whole text for an optional field and throws for a required one.
                string sconst = "";
                if ((xmlNode.Attributes["Const"] != null) && (xmlNode.Attributes["Const"].Value.Trim().Length > 0))
                {
                    sconst = xmlNode.Attributes["Const"].Value.Trim();

                    index = str.IndexOf(sconst);
                    if (index < 0)
                    {
                        if (!bRequired)
                            return str;

                        throw new Exception("Не найдена константа '" + sconst + "' для поля '" + name + "'");
                    }

                    index = index + sconst.Length;

                    // With ConstEnd, the result runs up to the next ConstEnd: "ID=1234;X" with
                    // Const "ID=" and ConstEnd ";" gives "1234".
                    if ((xmlNode.Attributes["ConstEnd"] != null) && (xmlNode.Attributes["ConstEnd"].Value.Trim().Length > 0))
                    {
                        length = str.IndexOf(xmlNode.Attributes["ConstEnd"].Value.Trim(), index);
                        if (length < 0)
                        {
                            throw new Exception("Не найдена константа '" + xmlNode.Attributes["ConstEnd"].Value.Trim() +
                                                "' для поля '" + name + "'");
                        }
                        subStr = str.Substring(index, length - index);
                    }
                    else
                        if ((xmlNode.Attributes["LenLen"] != null) && (xmlNode.Attributes["LenLen"].Value.Trim().Length > 0))
                        {
                            // LenLen is the width of a length prefix that follows the Const. It
                            // must be a whole number above zero.
                            try
                            {
                                length = Int32.Parse(xmlNode.Attributes["LenLen"].Value.Trim());
                                if (length <= 0)
                                    throw new Exception("");
                            }
                            catch
                            {
                                throw new Exception("Значение атрибута 'LenLen' в поле '" + name + "' должно быть целым числом больше 0.");
                            }

                            if ((xmlNode.Attributes["TypeLen"] == null) || (xmlNode.Attributes["TypeLen"].Value.Trim().Length <= 0))
                            {
                                throw new Exception("Не задано значение атрибута 'TypeLen' в поле '" + name + "'");
                            }

                            TypeLen typeLen = TypeLen.Hex;
                            try
                            {
                                typeLen = (TypeLen)Enum.Parse(typeof(TypeLen), xmlNode.Attributes["TypeLen"].Value.Trim());
                            }
                            catch
                            {
                                throw new Exception("Неизвестное значение для TypeLen : " + xmlNode.Attributes["TypeLen"].Value.Trim()
                                           + " в поле '" + name + "'");
                            }

                            // Reads the prefix and moves past it. "ID=04ABCDxx" with Const "ID=",
                            // LenLen 2 and TypeLen Int reads "04" and returns "ABCD".
                            sconst = str.Substring(index, length);
                            index = index + length;

                            byte[] b = null;
                            length = 0;
                            // For Hex the prefix is converted to a number and doubled, because it
                            // counts bytes while the text holds two hex characters per byte. With
                            // "04", 8 characters are taken.
                            if (typeLen == TypeLen.Hex)
                            {
                                b = Functions.HexStringToByteArray(sconst);
                                length = (int)Functions.ByteArrayToUint(b);
                                length *= 2;
                            }
                            else if (typeLen == TypeLen.Int)
                            {
                                try
                                {
                                    length = Int32.Parse(sconst);
                                }
                                catch 
                                {
                                    throw new Exception("Неверное значение для типа длины 'Int' : " + sconst
                                                        + " в поле '" + name + "'");
                                }
                            }
                            subStr = str.Substring(index, length);

                        } 
                        else
                        {
                            // Only Const is given, so everything after it is returned.
                            subStr = str.Substring(index);
                        }
                } // no Const
            } // no Index

            return subStr;
        }


        /// <summary>
        /// Runs a host command for a field and returns the response text after its four-character
        /// status. Child fields are first evaluated with ParseField and keyed by their upper-cased
        /// Name, and the key names come from the comma-separated Keys element. Any bad setting,
        /// missing key or non-success status throws.
        /// </summary>
        string ParseCommand(XmlNode nc, XmlNode nf, string name)
        {
            string outStr = "";
            string rsp_s = "";
            string reqAPDU = "";
            string respAPDU = "";
            string command = "";

            XmlNode xmlNode = null;
            XmlNodeList xmlNodeFields = null;
            
            string[] keys = null;

            xmlNode = nf.SelectSingleNode("Name");
            if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
            {
                throw new Exception("Не задано наименование команды для поля '" + name + "' в настройках.");
            }
            command = xmlNode.InnerText.Trim();

            Dictionary<string, string> ld = new Dictionary<string, string>();
            xmlNodeFields = nf.SelectNodes("Field");

            foreach (XmlNode nfl in xmlNodeFields)
            {
                // Each child field is built from the same record node with no template, like a
                // top-level field.
                rsp_s = ParseField(nc, nfl, null, null, ref rsp_s);

                xmlNode = nfl.SelectSingleNode("Name");
                if ((xmlNode == null) || (xmlNode.InnerText.Trim().Length <= 0))
                {
                    throw new Exception("Не задано наименование поля для поля '" + name + "' в настройках.");
                }
                // Two children with the same name, in any case, make Dictionary.Add throw.
                ld.Add(xmlNode.InnerText.Trim().ToUpper(), rsp_s);
            }

            xmlNode = nf.SelectSingleNode("Keys");
            if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
            {
                keys = xmlNode.InnerText.Trim().Split(',');
            }



            // TRANSLATEPIN needs exactly the two fields PIND and PAND and at least one key. Only
            // the first key is used, and the PAND text is sent in both requests.
            if (command.ToUpper() == TRANSLATEPIN)
            {
                if ((keys == null) || (keys.Length < 1))
                {
                    throw new Exception("Для команды '" + command + "' не задан ключ.");
                }

                if (ld.Count != 2)
                {
                    throw new Exception("Для команды '" + command + "' не найдены поля параметров.");
                }

                if (!ld.ContainsKey(PIND))
                {
                    throw new Exception("Для команды '" + command + "' не найдено поле 'PIND'");
                }

                if (!ld.ContainsKey(PAND))
                {
                    throw new Exception("Для команды '" + command + "' не найдено поле 'PAND'");
                }

                if (!listKeys.ContainsKey(keys[0]))
                {
                    throw new Exception("Для команды '" + command + "' не найден ключ '" + keys[0] + "'");
                }

                // JE{KEK}{PIND}01D                
                reqAPDU = "JE" + listKeys[keys[0]] + ld[PIND] + "01" + ld[PAND];
                rsp_s = client.SendAndReceive(reqAPDU).ToUpper();

                // The second request reuses everything after the first response's status.
                if (!rsp_s.StartsWith("JF00"))
                    throw new Exception("Ошибка перешифровки : " + rsp_s.Substring(0, 4));

                // JG{KEK}34DXXXXXXXXXXXXXXXX
                reqAPDU = "JG" + listKeys[keys[0]] + "34" + ld[PAND] + rsp_s.Substring(4);
                rsp_s = client.SendAndReceive(reqAPDU).ToUpper();

                if (!rsp_s.StartsWith("JH00"))
                    throw new Exception("Ошибка перешифровки : " + rsp_s.Substring(0, 4));

                // Only the text after the second response's status becomes the field value.
                outStr = rsp_s.Substring(4);

            } 
            else
            if (command.ToUpper() == TRANSLATEDATA)
            {
                // TRANSLATEDATA needs exactly two keys found in listKeys and exactly one parameter
                // field. The two keys are placed in the request in the order listed.
                if ((keys == null) || (keys.Length != 2))
                {
                    throw new Exception("Для команды '" + command + "' должно быть задано 2 ключа.");
                }

                if (ld.Count != 1)
                {
                    throw new Exception("Для команды '" + command + "' не найдены поля параметров.");
                }

                if (!listKeys.ContainsKey(keys[0]))
                {
                    throw new Exception("Для команды '" + command + "' не найден ключ '" + keys[0] + "'");
                }

                if (!listKeys.ContainsKey(keys[1]))
                {
                    throw new Exception("Для команды '" + command + "' не найден ключ '" + keys[1] + "'");
                }

                foreach (string str in ld.Values)
                {
                    // YU00002{KEK_DEC}002{KEK_ENC}{DATA_LENGTH}{DATA}
                    reqAPDU = string.Concat(str.Length);
                    // The data length is sent as three decimal digits; for example 32 characters
                    // becomes "032".
                    reqAPDU = reqAPDU.PadLeft(3, '0');
                    reqAPDU = "YU00002" + listKeys[keys[0]] + "002" + listKeys[keys[1]] + reqAPDU + str;
                    respAPDU = client.SendAndReceive(reqAPDU).ToUpper();

                    if (!respAPDU.StartsWith("YV00"))
                        throw new Exception("Ошибка перешифровки : " + respAPDU.Substring(0, 4));

                    outStr = respAPDU.Substring(4);
                    break;
                    
                }
            }
            else
            {
                // Any other command name throws, and the field is counted as an error by the
                // caller.
                throw new Exception("Неизвестная команда для поля '" + name + "'");
            }

            return outStr;
        }

        public void Parse(string nameFile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(@"D:\Work\CardMaster\Projects\DataProcessingService\DataProcessingService\bin\Debug\Client\In\0184_002\PM_PRS_0184__20120326_000004MTTPP.xml");

                XmlNamespaceManager _nsmgr = new XmlNamespaceManager(doc.NameTable);
                _nsmgr.AddNamespace("gp", "http://namespaces.globalplatform.org/systems-messaging/1.0.0");

                XmlNode nd = null;

                XmlNodeList nodelist = doc.DocumentElement.SelectNodes(@"PMJobs/gp:GPMessage/gp:GPBody/gp:ApplicationDataNotification", _nsmgr);
                foreach (XmlNode n in nodelist)
                {
                    nd = n.SelectSingleNode(@"gp:ApplicationDataPerCRN[2]/gp:ApplicationData/gp:ICCData/gp:DataSet[@Name='ADTA']/gp:Data[@DataElement='PINF']", _nsmgr);
                    if (nd != null)
                    {
                        string key = nd.Attributes["Value"].Value.Trim();
                    }

                }

            }
            catch (Exception ex)
            {
                SetLog("", ex.Message);
            }
        }

    }
}
