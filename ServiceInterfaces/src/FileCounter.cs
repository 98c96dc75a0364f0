/*
 * Keeps per-point counters that restart each day, stored in an XML file named by FileName beside
 * the executing assembly. GetFileCounter and SetFileCounter both call CreateDoc. CreateDoc loads
 * the file or starts an empty ExchangeData document, and makes sure a Counters/Point element with
 * Code, Counter and LastWriteTime exists for the code. The caller then edits those attributes and
 * saves the whole document back. LastWriteTime holds the date as yyyyMMdd, and comparing it with
 * today is what resets the count.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;

using System.ServiceProcess;



namespace ServiceInterfaces
{
    public class FileCounter
    {
        /// <summary>
        /// Public and mutable: a new value redirects every later load and save, still inside the
        /// assembly directory.
        /// </summary>
        static public string FileName = "DPS.counters";
        protected static string GetExecutablePath()
        {
            string pathSettings = "";
            // корневой каталог

            pathSettings = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Ensures a trailing backslash so GetConfigFileName can append FileName directly.
            if (pathSettings[pathSettings.Length - 1] != '\\')
            {
                pathSettings += "\\";
            }
            return pathSettings;
        }
        protected static string GetConfigFileName()
        {
            string pathSettings = GetExecutablePath();
            pathSettings += FileName;
            return pathSettings;
        }

        /// <summary>
        /// Throws if the counter file is missing or not well-formed XML; CreateDoc falls back to a
        /// new document only when the file is missing.
        /// </summary>
        static XmlDocument LoadConfiguration()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(GetConfigFileName());
            return doc;
        }

        /// <summary>
        /// Overwrites the whole counter file with the document, including every other point's
        /// counter.
        /// </summary>
        static void SaveConfiguration(XmlDocument doc)
        {
            doc.Save(GetConfigFileName());
        }

        //****************************************************************
        // Инкремент и получение значения счетчика.
        //****************************************************************
        static public int GetFileCounter(string pointCode)
        {
            //  возвращает 1 если документ не создавался
            //  LastWriteTime

            int result = 1;
            try
            {               
                XmlDocument doc = CreateDoc(pointCode);
                // pointCode is placed inside single quotes in this XPath and in CreateDoc's, so a
                // code containing an apostrophe makes the query invalid and the call throws.
                XmlNode node = doc.DocumentElement.SelectSingleNode(string.Format("Counters/Point[@Code='{0}']", pointCode));

                // Counter 5 stamped today gives 6. If LastWriteTime holds an earlier date, the
                // result drops to 1. A point just created by CreateDoc, with Counter 0 and today's
                // date, gives 1.
                result = Convert.ToInt32(node.Attributes["Counter"].Value) + 1;
                string endDayS = DateTime.Now.ToString("yyyyMMdd");
                if (endDayS != node.Attributes["LastWriteTime"].Value)   
                {
                    // обнуление в конце дня
                    result = 1;
                }
                
                node.Attributes["Counter"].Value = string.Format("{0}", result);
                // Stamping today is what lets the next call on the same day keep counting instead
                // of resetting.
                node.Attributes["LastWriteTime"].Value = endDayS;

                SaveConfiguration(doc);
            }
            catch (Exception e)
            {
                // Any failure, including a non-numeric Counter, is rethrown with this prefix and
                // carries only the original message.
                throw new Exception("FileCounter : " + e.Message);
            }
            return result;
        }


        // Создает корень и необходимые элементы в документе.
        protected static XmlDocument CreateDoc(string pointCode)
        {
            XmlDocument docConfig = null;

            // Only a missing file is replaced with an empty document; a file that can't be read
            // or parsed is reported, so its counters are not overwritten.
            try
            {
                docConfig = LoadConfiguration();
            }
            catch
            {
                if (File.Exists(GetConfigFileName())) throw;
            }
            XmlNode node = null;
            XmlNode nodeRC = null;

            if (docConfig == null)
            {
                docConfig = new XmlDocument();
                // The windows-1251 encoding in this declaration is the one the document is later
                // saved in.
                docConfig.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?>" +
                            "\n<ExchangeData>" +
                            "\n</ExchangeData>");
            }
            // A loaded file without Counters gets one appended under its root element, whatever
            // that element is named.
            nodeRC = docConfig.DocumentElement.SelectSingleNode("Counters");
            if (nodeRC == null)
            {
                nodeRC = docConfig.DocumentElement.AppendChild(docConfig.CreateElement("Counters"));
            }

            node = nodeRC.SelectSingleNode(string.Format("Point[@Code='{0}']", pointCode));

            if (node != null)
            {
                // Missing attributes on an existing point are filled in as they would be for a new
                // point, so callers can read both without null checks.
                if (node.Attributes["Counter"] == null)
                {
                    node.Attributes.Append(docConfig.CreateAttribute("Counter"));
                    node.Attributes["Counter"].Value = "0";
                }
                if (node.Attributes["LastWriteTime"] == null)
                {
                    node.Attributes.Append(docConfig.CreateAttribute("LastWriteTime"));
                    node.Attributes["LastWriteTime"].Value = DateTime.Now.ToString("yyyyMMdd");
                }
            }
            else
            {
                node = nodeRC.AppendChild(docConfig.CreateElement("Point"));

                node.Attributes.Append(docConfig.CreateAttribute("Code"));
                node.Attributes["Code"].Value = pointCode;
                node.Attributes.Append(docConfig.CreateAttribute("LastWriteTime"));
                node.Attributes["LastWriteTime"].Value = DateTime.Now.ToString("yyyyMMdd");

                node.Attributes.Append(docConfig.CreateAttribute("Counter"));
                node.Attributes["Counter"].Value = "0";
            }
            // The document is only built here. Nothing is written until the caller calls
            // SaveConfiguration.
            return docConfig;
        }

        public static void SetFileCounter(string pointCode, int fileCounter)
        {
            try
            {
                XmlDocument doc = CreateDoc(pointCode);
                XmlNode node = doc.DocumentElement.SelectSingleNode(string.Format("Counters/Point[@Code='{0}']", pointCode));

                // After SetFileCounter(code, 10), a GetFileCounter call later the same day returns
                // 11, because the date is stamped as today.
                node.Attributes["Counter"].Value = string.Format("{0}", fileCounter);
                node.Attributes["LastWriteTime"].Value = DateTime.Now.ToString("yyyyMMdd");
                SaveConfiguration(doc);
            }
            catch (Exception e)
            {
                throw new Exception("SetFileCounter : " + e.Message);
            }
        }

    }
}
