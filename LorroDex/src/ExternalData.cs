/*
 * Loads an XML settings document and answers lookups where a slash-separated key path names nested
 * elements whose Value attributes are matched against entries of a caller's dictionary, and the
 * last segment names the element whose text is returned. Init must run first; until it does,
 * DocumentElement is null and every lookup throws. GetData, GetValues and InitData walk the tree
 * through GetParentNode and GetNextNode, which treat each Value attribute as a case-insensitive
 * regular expression, and then read the final element with GetDataValue. GetData_Old and SetValues
 * instead build an exact-match XPath through XPathLiteral. Besides the returned text, lookups
 * report the matched values joined by '/' in keyValues and write back into the caller's
 * dictionary, and GetValues, InitData and SetValues also copy child elements into it, resolving
 * relative PATH entries.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace LorroDex
{

    public class ExternalData
    {
        //Файл данных
        XmlDocument docExternal = new XmlDocument();
        /// <summary>
        /// Name and extension of the path given to Init, without its directories.
        /// </summary>
        string fileName = "";
        /// <summary>
        /// Absolute path the document is loaded from, after Init has resolved it.
        /// </summary>
        string fullFileName = "";

        public ExternalData()
        {
        }
        // Инициализация данных
        public void Init(string fName)
        {
            fileName = System.IO.Path.GetFileName(fName);
            fullFileName = fName;
            // A relative name is resolved against the folder holding the running assembly, not the
            // working directory, so "data.xml" becomes "<assembly folder>\data.xml".
            if (!System.IO.Path.IsPathRooted(fullFileName))
            {
                fullFileName = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + fullFileName;
            }
            // The existence check comes first so that a missing file is reported with its full
            // resolved path.
            if (!System.IO.File.Exists(fullFileName))
            {
                throw new Exception("Файл не найден : " + fullFileName);
            }
            try
            {
                // Load failures such as malformed XML are rethrown with the file path; only the
                // original message text is carried over.
                docExternal.Load(fullFileName);
            }
            catch (Exception ex)
            {
                throw new Exception("Ошибка загрузки файла '" + fullFileName + "' : " + ex.Message);
            }
        }

        // Строковый литерал XPath для произвольного значения
        private static string XPathLiteral(string value)
        {
            // A null value is treated as empty and yields ''.
            if (value == null)
            {
                value = "";
            }
            // Example: abc becomes 'abc'; XPath has no escape sequences, so the quote kind is
            // picked to fit the content.
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            // Both quote kinds present: O'B"x becomes concat('O', "'", 'B"x'), each apostrophe
            // being spliced in as its own double-quoted piece.
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        public string GetData_Old(string keys, Dictionary<string, string> values, out string keyValues)
        {
            if (docExternal == null || docExternal.DocumentElement == null)
            {
                throw new Exception("Документ для поиска внешних данных не создан.");
            }
            if (keys == null || keys.Length <= 0)
            {
                throw new Exception("Не заданы ключи для поиска.");
            }
            if (values == null || values.Count <= 0)
            {
                throw new Exception("Не заданы значения для поиска.");
            }
            string resultValue = "";
            string xpathKeys = "";
            XmlNode xNode = null;

            string[] splitk = null;
            keyValues = "";
            splitk = keys.Split('/');
            // Every segment but the last must have a dictionary entry; the last segment names the
            // element to read, not a level to match.
            for (int i = 0; i < splitk.Length - 1; i++)
            {
                if (!values.ContainsKey(splitk[i]))
                {
                    throw new Exception("Не найдено значение для поиска '" + splitk[i] + "'");
                }
                if (xpathKeys.Length > 0)
                {
                    xpathKeys += "/";
                    keyValues += "/";
                }
                xpathKeys += splitk[i] + "[@Value=" + XPathLiteral(values[splitk[i]]) + "]";
                keyValues += values[splitk[i]];
            }

            // With a single-segment key the path is empty, so the root element itself is the
            // parent of the element to read.
            xNode = xpathKeys.Length > 0 ? docExternal.DocumentElement.SelectSingleNode(xpathKeys) : docExternal.DocumentElement;
            // A missing node and a node with only blank text are both treated as not found.
            if (xNode == null || xNode.InnerText.Trim().Length <= 0)
            {
                //Если ничего не найдено и последний элемент ключа PLSC (путь) - ищем все что начинается 
                if (splitk.Length - 2 >= 0 && splitk[splitk.Length - 2].ToUpper().Equals("PLSC"))
                {
                    //Значение ключа PLSC (путь)
                    string keyV = values[splitk[splitk.Length - 2]];
                    //Длинна найденого совпадения
                    int mMax = -1;
                    //Самый точный найденный узел
                    XmlNode xNodePlsc = null;

                    // The search text starts with '/', so a PLSC segment that is first in the key
                    // path gives -1 and falls through to the error below.
                    int pos = xpathKeys.LastIndexOf("/" + splitk[splitk.Length - 2] + "[@Value=");
                    if (pos > 0 && pos < xpathKeys.Length)
                    {
                        // Prefix up to the PLSC step, i.e. the path of the node whose PLSC
                        // children are scanned.
                        string xp1 = xpathKeys.Substring(0, pos);

                        xNode = docExternal.DocumentElement.SelectSingleNode(xp1);
                        if (xNode == null || xNode.InnerText.Trim().Length <= 0)
                        {
                            throw new Exception("Не найдено значение ключа : " + xp1);
                        }
                        //ищем среди доступных узлов содержащих плешку(путь)
                        for (int i = 0; i < xNode.ChildNodes.Count; i++)
                        {
                            // Element and attribute names are compared case-insensitively here,
                            // unlike in the exact XPath above.
                            if (xNode.ChildNodes.Item(i).LocalName.ToUpper().Equals("PLSC"))
                            {
                                XmlNode xNodePlscNext = xNode.ChildNodes.Item(i);
                                for (int j = 0; j < xNodePlscNext.Attributes.Count; j++)
                                {
                                    if (xNodePlscNext.Attributes.Item(j).LocalName.ToLower().Equals("value"))
                                    {
                                        string val = xNodePlscNext.Attributes.Item(j).Value;
                                        //если ищем класс c:\tools\bit\classes\111111 а в дереве есть узел c:\tools\bit\classes*
                                        if (val.EndsWith("*") && keyV.StartsWith(val.Substring(0, val.Length - 1)))
                                        {
                                            // The longest wildcard prefix wins: for
                                            // c:\tools\bit\classes\111111, "c:\tools*" gives 8 and
                                            // "c:\tools\bit\classes*" gives 20, so the latter is
                                            // used. mMax starts at -1, so a bare "*" also
                                            // qualifies, and on equal length the first one found
                                            // stays.
                                            if (val.Length - 1 > mMax)
                                            {
                                                mMax = val.Length - 1;
                                                xNodePlsc = xNodePlscNext;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        //Если нашли 
                        if (xNodePlsc != null)
                        {
                            // keyValues still holds the requested path value, not the wildcard
                            // pattern that matched it.
                            xNode = xNodePlsc;
                        }
                        else
                        {
                            throw new Exception("Не найдено значение ключа : " + xpathKeys);
                        }
                    }
                    else
                    {
                        throw new Exception("Не найдено значение ключа : " + xpathKeys);
                    }
                }
                else
                {
                    throw new Exception("Не найдено значение ключа : " + xpathKeys);
                }
            }

            // The last segment is evaluated as XPath relative to the matched node.
            xNode = xNode.SelectSingleNode(splitk[splitk.Length - 1]);
            if (xNode == null || xNode.InnerText.Trim().Length <= 0)
            {
                throw new Exception("Не найден элемент '" + splitk[splitk.Length - 1] + "'");
            }
            resultValue = xNode.InnerText.Trim();
            keyValues += "/" + resultValue;
            return resultValue;
        }

        /// <summary>
        /// Regex-based lookup; the caller's dictionary is changed, as each key entry is replaced by
        /// the text the pattern actually matched.
        /// </summary>
        public string GetData(string keys, Dictionary<string, string> values, out string keyValues)
        {
            if (docExternal == null || docExternal.DocumentElement == null)
            {
                throw new Exception("Документ для поиска внешних данных не создан.");
            }
            if (keys == null || keys.Length <= 0)
            {
                throw new Exception("Не заданы ключи для поиска.");
            }
            if (values == null || values.Count <= 0)
            {
                throw new Exception("Не заданы значения для поиска.");
            }
            string resultValue = "";
            XmlNode xNode = null;
            string[] splitk = null;
            keyValues = "";

            splitk = keys.Split('/');
            //Ищем родительский узел по ключам.
            xNode = GetParentNode(docExternal.DocumentElement, splitk, values, ref keyValues);
            // Reads the last key segment under the node found and appends its text to keyValues.
            resultValue = GetDataValue(xNode, splitk, values, ref keyValues);
            return resultValue;
        }

        /// <summary>
        /// Same lookup as GetData, then copies every child element of the parent node into the
        /// dictionary under the element's name, including the element whose text is returned.
        /// </summary>
        public string GetValues(string keys, Dictionary<string, string> values, out string keyValues)
        {
            if (docExternal == null || docExternal.DocumentElement == null)
            {
                throw new Exception("Документ для поиска внешних данных не создан.");
            }
            if (keys == null || keys.Length <= 0)
            {
                throw new Exception("Не заданы ключи для поиска.");
            }
            if (values == null || values.Count <= 0)
            {
                throw new Exception("Не заданы значения для поиска.");
            }
            string resultValue = "";
            XmlNode xNode = null;
            string[] splitk = null;
            keyValues = "";

            splitk = keys.Split('/');
            //Ищем родительский узел по ключам.
            xNode = GetParentNode(docExternal.DocumentElement, splitk, values, ref keyValues);
            resultValue = GetDataValue(xNode, splitk, values, ref keyValues);
            string val = "";
            // Comments, text and whitespace nodes are skipped; only element children are copied.
            foreach (XmlNode x in xNode.ChildNodes)
	        {
                val = "";
                if (x.NodeType == XmlNodeType.Element)
            	{
                    // A blank element aborts the loop, leaving the entries copied before it
                    // already written to the dictionary.
                    if (x.InnerText.Trim().Length <= 0)
                    {
                        throw new Exception("Не задано значение элемента '" + x.Name + "' в настройках.");
                    }
                    val = x.InnerText.Trim();
                    if (x.Name.ToUpper().StartsWith("PATH"))
	                {
                        // val is not empty here after the check above; only one trailing backslash
                        // is removed.
                        if (val[val.Length - 1] == '\\')
                        {
                            val = val.Remove(val.Length - 1);
                        }
                        // Example: "data\" becomes "<assembly folder>\data"; rooted paths are kept
                        // as written apart from the backslash.
                        if (!System.IO.Path.IsPathRooted(val))
                        {
                            val = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + val;
                        }
	                }
                    // Existing entries are overwritten, including key values written by
                    // GetParentNode if a child has the same name.
                    values[x.Name] = val;
                }
	        }
            return resultValue;
        }

        /// <summary>
        /// Performs exactly the same steps as GetValues: lookup, then copying the parent's child
        /// elements with PATH resolution.
        /// </summary>
        public string InitData(string keys, Dictionary<string, string> values, out string keyValues)
        {
            if (docExternal == null || docExternal.DocumentElement == null)
            {
                throw new Exception("Документ для поиска внешних данных не создан.");
            }
            if (keys == null || keys.Length <= 0)
            {
                throw new Exception("Не заданы ключи для поиска.");
            }
            if (values == null || values.Count <= 0)
            {
                throw new Exception("Не заданы значения для поиска.");
            }
            string resultValue = "";
            string[] splitk = null;
            keyValues = "";
            XmlNode xNode = null;

            splitk = keys.Split('/');
            //Ищем родительский узел по ключам.
            xNode = GetParentNode(docExternal.DocumentElement, splitk, values, ref keyValues);
            resultValue = GetDataValue(xNode, splitk, values, ref keyValues);

            string val = "";
            foreach (XmlNode x in xNode.ChildNodes)
            {
                val = "";
                if (x.NodeType == XmlNodeType.Element)
                {
                    if (x.InnerText.Trim().Length <= 0)
                    {
                        throw new Exception("Не задано значение элемента '" + x.Name + "' в настройках.");
                    }
                    val = x.InnerText.Trim();
                    // Any element whose name starts with PATH, in any letter case, is treated as a
                    // file system path.
                    if (x.Name.ToUpper().StartsWith("PATH"))
                    {
                        if (val[val.Length - 1] == '\\')
                        {
                            val = val.Remove(val.Length - 1);
                        }
                        if (!System.IO.Path.IsPathRooted(val))
                        {
                            val = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + val;
                        }
                    }
                    values[x.Name] = val;
                }
            }
            return resultValue;
        }
        // Поиск данных по ключу
        private string GetDataValue(XmlNode pNode, string[] splitk, Dictionary<string, string> values, ref string keyValues)
        {
            XmlNode xNode = null;
            // Throws rather than returning an empty string when the element is missing or blank.
            xNode = pNode.SelectSingleNode(splitk[splitk.Length - 1]);
            if (xNode == null || xNode.InnerText.Trim().Length <= 0)
            {
                throw new Exception("Не найден элемент '" + splitk[splitk.Length - 1] + "'");
            }
            string resultValue = xNode.InnerText.Trim();
            // keyValues always ends with the returned value after a separator.
            keyValues += "/" + resultValue;
            return resultValue;
        }
        // Поиск родительского узла
        private XmlNode GetParentNode(XmlNode parentNode, string[] splitk, Dictionary<string, string> values, ref string keyValues)
        {
            // Each step descends from the node chosen in the previous step, starting at the node
            // passed in.
            XmlNode xNode = parentNode;
            string curNodeVal = "";
            for (int i = 0; i < splitk.Length - 1; i++)
            {
                if (!values.ContainsKey(splitk[i]))
                {
                    throw new Exception("Не найдено значение для поиска '" + splitk[i] + "'");
                }
                curNodeVal = "";
                xNode = GetNextNode(xNode, splitk[i], values[splitk[i]], out curNodeVal);
                // The stored entry becomes the matched text, so later reads of the dictionary see
                // the matched text, not the value the caller supplied.
                values[splitk[i]] = curNodeVal;
                if (keyValues.Length > 0)
                {
                    keyValues += "/";
                }
                keyValues += curNodeVal;
            }
            return xNode;
        }

        // Поиск узла для ключа
        private XmlNode GetNextNode(XmlNode pNode, string key, string value, out string fValue)
        {
            SortedList values = new SortedList();
            Regex regExpr = null;
            Match matchExpr = null;
            string n = "";
            fValue = "";
            // Candidates are the child elements named by the key segment that have a Value
            // attribute; a blank Value is skipped below.
            XmlNodeList nodes = pNode.SelectNodes(key + "[@Value]");
            foreach (XmlNode node in nodes)
            {
                if (node.Attributes["Value"] != null && node.Attributes["Value"].Value.Trim().Length > 0)
                {
                    // Each Value is compiled as a regular expression, so a Value that is not a
                    // valid pattern throws while the candidates are scanned.
                    regExpr = new Regex(node.Attributes["Value"].Value.Trim(), RegexOptions.IgnoreCase);
                    matchExpr = regExpr.Match(value);
                    n = "";
                    if (matchExpr.Success && matchExpr.Groups.Count > 0)
                    {
                        // Group 0 is the matched substring, which may be only part of the searched
                        // value: pattern "ab" against "xaby" gives "ab".
                        n = matchExpr.Groups[0].Value;
                        // Two candidates producing the same matched text keep the first one in
                        // document order.
                        if (!values.ContainsKey(n))
                        {
                            values.Add(n, node);
                        }
                    }
                }
            }
            if (values.Count <= 0)
            {
                throw new Exception("Не найдено значение '" + value + "' для ключа '" + key + "'");
            }
            
            //Значение ключа
            fValue = (string)values.GetKey(0);
            return (XmlNode)values.GetByIndex(0);
        }

        /// <summary>
        /// Exact-match counterpart of GetValues: the node addressed by all but the last key segment
        /// is found through XPath equality, and its child elements are copied into the dictionary.
        /// </summary>
        public void SetValues(string keys, Dictionary<string, string> values)
        {
            if (docExternal == null || docExternal.DocumentElement == null)
            {
                throw new Exception("Документ для поиска внешних данных не создан.");
            }
            if (keys == null || keys.Length <= 0)
            {
                throw new Exception("Не заданы ключи для поиска.");
            }
            if (values == null || values.Count <= 0)
            {
                throw new Exception("Не заданы значения для поиска.");
            }
            string xpathKeys = "";
            XmlNode xNode = null;

            string[] splitk = keys.Split('/');
            // The last segment of keys is left out of the path and is not looked up at all.
            for (int i = 0; i < splitk.Length - 1; i++)
            {
                if (!values.ContainsKey(splitk[i]))
                {
                    throw new Exception("Не найдено значение для поиска '" + splitk[i] + "'");
                }
                if (xpathKeys.Length > 0)
                {
                    xpathKeys += "/";
                }
                // Values are quoted through XPathLiteral, so apostrophes or double quotes in them
                // keep the expression valid.
                xpathKeys += splitk[i] + "[@Value=" + XPathLiteral(values[splitk[i]]) + "]";
            }

            xNode = docExternal.DocumentElement.SelectSingleNode(xpathKeys);
            // Unlike GetData_Old, there is no PLSC wildcard fallback here.
            if (xNode == null || xNode.InnerText.Trim().Length <= 0)
            {
                throw new Exception("Не найдено значение ключа : " + xpathKeys);
            }

            string val = "";
            // Children of the matched node itself are copied, whereas GetValues copies children of
            // the parent of the returned element.
            foreach (XmlNode x in xNode.ChildNodes)
            {
                val = "";
                if (x.NodeType == XmlNodeType.Element)
                {
                    if (x.InnerText.Trim().Length <= 0)
                    {
                        throw new Exception("Не задано значение элемента '" + x.Name + "' в настройках.");
                    }
                    val = x.InnerText.Trim();
                    if (x.Name.ToUpper().StartsWith("PATH"))
                    {
                        if (val[val.Length - 1] == '\\')
                        {
                            val = val.Remove(val.Length - 1);
                        }
                        if (!System.IO.Path.IsPathRooted(val))
                        {
                            val = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + val;
                        }
                    }
                    values[x.Name] = val;
                }
            }
        }
    }
}
