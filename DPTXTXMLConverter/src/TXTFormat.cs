/*
 * Reads a text-format configuration from an XML node and turns single input lines into TXTConvert
 * converters. Init must run before GetConverter: it stores the FindData field list, the code page,
 * the delimiter and the settings path, and passes the data file path to ExternalData. GetConverter
 * re-encodes a line and splits it into fields. It parses each field through a new TXTConvert,
 * looks up external values with the collected field values, and reuses a converter cached under
 * the key that lookup returns. Converter log messages reach onSetLog only while GetConverter runs.
 */
using LorroDex;
using ServiceInterfaces;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;

namespace DP_TXTXMLConverter
{
    public class TXTFormat
    {
        public event EventSetLog onSetLog;

        /// <summary>
        /// IsEntirelyDelim makes a multi-character delimiter split as one whole string instead of
        /// on each of its characters; bLoadExtDoc decides whether Init loads the external data
        /// file.
        /// </summary>
        protected bool IsEntirelyDelim, bLoadExtDoc = true;

        protected string delimiter, findPath, sourceKey;
        protected System.Text.Encoding encoding;
        protected int codePage;
        protected XmlNode xFindData;

        protected ExternalData exData;

        public TXTFormat()
        {
            delimiter = "";
            // Code page 1251 is the default, and Init changes it only when an Encoding element has
            // text.
            encoding = Encoding.GetEncoding(1251);
            codePage = 1251;
            findPath = "";
            sourceKey = "";
            exData = new ExternalData();

        }

        /// <summary>
        /// Passing false stops Init from loading the external data file, though Init still requires
        /// its path.
        /// </summary>
        public TXTFormat(bool LoadExtDoc)
        {
            delimiter = "";
            encoding = Encoding.GetEncoding(1251);
            codePage = 1251;
            findPath = "";
            sourceKey = "";
            bLoadExtDoc = LoadExtDoc;
            exData = new ExternalData();

        }

        /// <summary>
        /// Part of the settings path before its last slash, set by Init; it is empty when there is
        /// no slash or the only slash is the first character.
        /// </summary>
        public string SourceKey
        {
            get
            {
                return this.sourceKey;
            }
        }

        /// <summary>
        /// Expects FindData and ExternalFile/File and ExternalFile/SettingsPath with text; Encoding
        /// and Delimiter are optional, and a missing Encoding keeps the previous code page.
        /// </summary>
        public void Init(XmlNode xNode)
        {
            try
            {
                XmlNode xSubNode = null;
                string s;
                xFindData = xNode.SelectSingleNode("FindData");

                if (xFindData == null) throw new Exception("Не найден элемент 'FindData'");


                xSubNode = xNode.SelectSingleNode("Encoding");
                if (xSubNode != null)
                {
                    s = xSubNode.InnerText.Trim();
                    if (s.Length > 0)
                    {
                        try
                        {
                            // A non-numeric or unknown code page becomes the Encoding error, which
                            // the outer catch then prefixes.
                            codePage = int.Parse(s);
                            encoding = Encoding.GetEncoding(codePage);
                        }
                        catch
                        {
                            throw new Exception("Неверно задан элемент 'Encoding'");
                        }
                    }
                }
                // Reset on every Init so a delimiter or its SubStr flag from an earlier
                // configuration is not carried over when the element is missing or empty.
                delimiter = "";
                IsEntirelyDelim = false;
                xSubNode = xNode.SelectSingleNode("Delimiter");
                if (xSubNode != null)
                {
                    if (xSubNode.InnerText.Length > 0)
                    {
                        // The text is not trimmed, so spaces or tabs count as delimiter
                        // characters.
                        delimiter = xSubNode.InnerText;
                        if (delimiter.Length > 1)
                        {
                            // SubStr is read only for delimiters longer than one character and
                            // matches "true" in any letter case.
                            s = GetAttributeString(xSubNode, "SubStr", false, true, "Delimiter");
                            if (s.Length > 0 && s.ToUpper() == "TRUE") IsEntirelyDelim = true;
                        }
                    }
                }
                xSubNode = xNode.SelectSingleNode("ExternalFile/File");
                if (xSubNode != null)
                {
                    s = xSubNode.InnerText.Trim();
                    if (s.Length > 0)
                    {
                        // The path must be present even when bLoadExtDoc is false; it is only
                        // loaded when that flag is true.
                        if (bLoadExtDoc)
                        {
                            exData.Init(s);
                        }
                    }
                    else
                    {
                        throw new Exception("Не задан путь к файлу данных.");
                    }
                }
                else
                {
                    throw new Exception("Не задан путь к файлу данных.");
                }

                xSubNode = xNode.SelectSingleNode("ExternalFile/SettingsPath");
                if (xSubNode != null)
                {
                    s = xSubNode.InnerText.Trim();
                    if (s.Length == 0) throw new Exception("Не задан путь к файлу настроек.");
                    findPath = s;
                    sourceKey = "";
                    int iIndx = findPath.LastIndexOf('/');
                    // For "Root/Formats/Item" the key becomes "Root/Formats"; for "/Item" or
                    // "Item" it stays empty.
                    if (iIndx > 0) sourceKey = findPath.Substring(0, iIndx);
                }
                else
                {
                    throw new Exception("Не задан путь к файлу настроек.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the messages thrown above, is rethrown as a plain
                // Exception with this prefix.
                throw new Exception("ProcessingFormat : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns "" for a missing or empty attribute unless bRequired is set, in which case it
        /// throws; trimming applies only to a non-empty value.
        /// </summary>
        private string GetAttributeString(XmlNode node, string nameA, bool bRequired, bool IsTrim, string name)
        {
            if (node.Attributes[nameA] == null || node.Attributes[nameA].Value.Length <= 0)
            {
                if (bRequired)
                {
                    throw new Exception("Не задан атрибут '" + nameA + "' для поля '" + name + "'");
                }
                else
                {
                    return "";
                }
            }
            else
            {
                if (IsTrim)
                {
                    return node.Attributes[nameA].Value.Trim();
                }
                else
                {
                    return node.Attributes[nameA].Value;
                }
            }
        }


        /// <summary>
        /// Applies the code page under the "Encoding" key, if present; encoding and codePage change
        /// only after GetEncoding succeeds, so a bad value leaves both as they were.
        /// </summary>
        private void SetEncoding(Dictionary<string, string> listDK)
        {
            if (!listDK.ContainsKey(@"Encoding")) return;
            int iChars = -1;
            try
            {
                iChars = int.Parse(listDK["Encoding"]);
                encoding = System.Text.Encoding.GetEncoding(iChars);
                codePage = iChars;
            }
            catch (Exception ex)
            {
                throw new Exception("Неверно задан Encoding : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a converter ready for this line and, through oData, the line as a string or a
        /// string array of its parts; it returns null on any failure.
        /// </summary>
        public TXTConvert GetConverter(string line, 
                                        Dictionary<string, string> listCD,
                                            IAdditionalActions addActions, 
                                                Dictionary<string, TXTConvert> listConverters,
                                                            out object oData)
        {
            oData = null;
            TXTConvert tc = new TXTConvert(this, addActions);

            // Removing before adding keeps the handler from being attached twice.
            tc.onSetLog -= new EventSetLog(tc_onSetLog);
            tc.onSetLog += new EventSetLog(tc_onSetLog);
            try
            {
                Dictionary<string, string> listCDE = new Dictionary<string, string>();
                string str = line;
                // For other code pages, the line's text is turned back into 1251 bytes, those
                // bytes are converted from the configured encoding to 1251, and the result is
                // decoded as 1251 text.
                if (codePage != 1251)
                {
                    byte[] bOld = System.Text.Encoding.GetEncoding(1251).GetBytes(str);
                    byte[] bNew = Encoding.Convert(encoding, Encoding.GetEncoding(1251), bOld);
                    str = Encoding.GetEncoding(1251).GetString(bNew);
                }
                XmlNodeList nl = xFindData.SelectNodes("Field");
                if (nl.Count <= 0) throw new Exception("Не найдены описания полей");

                object objData = str;

                if (delimiter.Length > 0)
                {
                    string[] s = null;
                    if (!IsEntirelyDelim)
                    {
                        // Splits on each character: with delimiter ";|", "a;b|c" gives "a", "b"
                        // and "c".
                        s = str.Split(delimiter.ToCharArray());
                    }
                    else
                    {
                        s = SplitString(str);
                    }
                    // A line without the delimiter gives one part and fails here, so GetConverter
                    // returns null.
                    if (s.Length < 2)
                        throw new Exception("Не подходит разделитель : " + delimiter);
                    objData = s;

                }

                string name = "", val = "", typeV = "";
                XmlNode subNode = null;
                foreach (XmlNode curNode in nl)
                {
                    subNode = curNode.SelectSingleNode("Name");
                    if (subNode == null || subNode.InnerText.Trim().Length <= 0)
                        throw new Exception("Не задано наименование поля в настройках");
                    name = subNode.InnerText.Trim();
                    try
                    {
                        // typeV is shared by all fields; if two fields have the same name, the
                        // later value wins.
                        val = tc.ParseField(objData, curNode, null, ref typeV);
                        listCDE[name] = val;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Поле '" + name + "' : " + ex.Message);
                    }
                }

                listCDE = TXTXMLConverter.SetCommonSettings(listCD, listCDE);

                string endKey = "";
                // The key returned with the external values picks the converter, so lines that
                // resolve to the same key share one TXTConvert.
                string vals = exData.GetValues(this.findPath, listCDE, out endKey);
 
                // корректировка ссылки на конвертер данных
                if (!listConverters.ContainsKey(endKey))
                {
                    listConverters[endKey] = tc;
                }
                else
                {
                    // The new converter is dropped for the cached one, so the log handler moves
                    // with it.
                    tc.onSetLog -= new EventSetLog(tc_onSetLog);
                    tc = listConverters[endKey];
                    tc.onSetLog += new EventSetLog(tc_onSetLog);
                }

                // The chosen converter, new or cached, receives this line's values, key and
                // external values before its settings are parsed.
                tc.SetInitData(listCDE, endKey, vals);
                oData = objData;

                tc.ParseSettings(false);

            }
            catch 
            {
                // Field, delimiter and lookup errors are not rethrown; the caller only sees null,
                // and oData stays null.
                return null;
            }
            finally
            {
                // The handler is detached from the cached converter too, so its log messages are
                // forwarded only during this call.
                tc.onSetLog -= new EventSetLog(tc_onSetLog);
            }



            return tc;

        }

        void tc_onSetLog(string text, string textError, object color)
        {
            if (onSetLog != null) onSetLog(text, textError, color);
        }

        /// <summary>
        /// Splits on the whole delimiter, ignoring case: with ";|", "a;|b;|c" gives "a", "b" and
        /// "c". Each search starts just after the previous match.
        /// </summary>
        private string[] SplitString(string str)
        {
            List<string> names = new List<string>();
            int pos = 0;
            int searchPos = -1;
            string temp = "";
            do
            {
                temp = "";
                searchPos = str.IndexOf(delimiter, pos, StringComparison.InvariantCultureIgnoreCase);
                if (searchPos >= 0)
                {
                    temp = str.Substring(pos, searchPos - pos);
                    names.Add(temp);
                    pos = searchPos + delimiter.Length;
                }
            } while (searchPos >= 0);
            // The text after the last match is always added, so a trailing delimiter gives a final
            // empty part and a line without one gives a single part.
            temp = str.Substring(pos);
            names.Add(temp);
            return names.ToArray();
        }



        /// <summary>
        /// Same lookup as the overload below, with the key values discarded.
        /// </summary>
        public string GetExternalData(string keys,
                                        Dictionary<string, string> listCDF)
        {
            string temp = "";

            return exData.GetData(keys, listCDF, out temp);

        }

        /// <summary>
        /// Passes straight to ExternalData.GetData, which also returns the key values it used.
        /// </summary>
        public string GetExternalData(string keys,
                                        Dictionary<string, string> listCDF, out string keyValues)
        {

            return exData.GetData(keys, listCDF, out keyValues);

        }
    }
}
