/*
 * Loads one XML data file and answers lookups against it. A slash-separated key list becomes an
 * XPath that walks nested elements whose Value attribute matches a given value, and the trimmed
 * text of a final child element is returned. Init must run before GetData, which reads only the
 * loaded document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml;

namespace DP_LineConverter
{
    public class ExternalData
    {
        private XmlDocument docExternal = new XmlDocument();

        private String fileName = "";
        private String fullFileName = "";

        public ExternalData()
        {
        }

        public void Init(String fName)
        {
            fileName = Path.GetFileName(fName);
            fullFileName = fName;

            if (!Path.IsPathRooted(fullFileName))
            {
                // A relative name is resolved against the folder of the running assembly, not the
                // working directory, so "data.xml" is looked for beside the executable.
                fullFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fullFileName;
            }

            if (!File.Exists(fullFileName))
            {
                throw (new System.Exception("Файл не найден : " + fullFileName));
            }

            try
            {
                docExternal.Load(fullFileName);
            }
            catch (System.Exception e)
            {
                // Any load failure, including malformed XML, becomes a plain Exception carrying
                // the full path and the original message only.
                throw (new System.Exception("Ошибка загрузки файла '"+fullFileName+"' : "+e.Message));
            }

        }

        /// <summary>
        /// XPath 1.0 literals have no escape, so the value is wrapped in whichever quote it lacks;
        /// with both kinds it is split at each apostrophe and joined by concat, e.g. a'b"c becomes
        /// concat('a', "'", 'b"c'). Null yields an empty literal.
        /// </summary>
        private static String XPathLiteral(String value)
        {
            if (value == null)
            {
                return "''";
            }
            if (value.IndexOf('\'') < 0)
            {
                return "'" + value + "'";
            }
            if (value.IndexOf('"') < 0)
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        public String GetData(String keys, Dictionary<String, String> values)
        {
            if (docExternal == null || docExternal.DocumentElement == null)
            {
                throw (new System.Exception("Документ для поиска внешних данных не создан."));
            }

            if ((keys == null) || (keys.Length <= 0))
            {
                throw (new System.Exception("Не заданы ключи для поиска."));
            }

            if ((values == null) || (values.Count <= 0))
            {
                throw (new System.Exception("Не заданы значения для поиска."));
            }


            String str = "";
            String path = "";

            XmlNode xn = null;
            
            String[] arrKeys = null;
            
            
            // Every segment but the last names an element level and needs a value; the last names
            // the child to read. For "Region/City/File" with Region=77, City=X the path is
            // Region[@Value='77']/City[@Value='X'] from the root, and File's trimmed text is
            // returned.
            arrKeys = keys.Split('/');

            for (int i = 0; i < arrKeys.Length-1; i++)
            {
                if (!values.ContainsKey(arrKeys[i]))
                {
                    throw (new System.Exception("Не найдено значение для поиска '"+arrKeys[i]+"'"));
                }
                if (path.Length > 0)
                {
                    path += "/";
                }


                path += arrKeys[i] + "[@Value=" + XPathLiteral(values[arrKeys[i]]) + "]";
            }

            xn = docExternal.DocumentElement.SelectSingleNode(path);
            // The matched level must contain non-blank text somewhere inside it, not just in the
            // wanted child.
            if ((xn == null) || (xn.InnerText.Trim().Length <= 0))
            {
                throw (new System.Exception("Не найдено значение ключа : " + path));
            }


            xn = xn.SelectSingleNode(arrKeys[arrKeys.Length - 1]);
            if ((xn == null) || (xn.InnerText.Trim().Length <= 0))
            {
                throw (new System.Exception("Не найден элемент '" + arrKeys[arrKeys.Length - 1]+"'"));
            }
            str = xn.InnerText.Trim();





            return str;
        }

    }
}
