/*
 * Turns each line of a text file into one output line, and optionally one PIN-file line, using the
 * XML rules and field formatting inherited from LorroDex.InputConvert. ParseSettings has to run
 * first, because it loads the rules and sets the input delimiter. ParseDat then stores each line
 * and its split in fields before each ParseLine call, and the GetData and HasData overrides read
 * those fields. GetExternalData passes lookups on to the FindFormat given to ParseDat.
 */
using System;
using System.IO;
using System.Xml;
using ServiceInterfaces;

namespace DP_LineConverter
{
    /// <summary>
    /// Converter rules of LineConverter: the rules file and field formatting of LorroDex's
    /// InputConvert, with the input fields taken from each text line by Index (split by
    /// FileSettings/DelimiterIn, default the output Delimiter) or by Position (Index, Length).
    /// </summary>
    public class InputConvert : LorroDex.InputConvert
    {
        /// <summary>
        /// Stays null until ParseDat runs, so GetExternalData throws if it is called before then.
        /// </summary>
        private FindFormat findFormat = null;
        /// <summary>
        /// line and split hold the current record for GetData; ParseDat replaces both for every
        /// non-blank line.
        /// </summary>
        private string line = "";
        private string[] split = new string[0];
        /// <summary>
        /// Empty until ParseSettings runs. While it is empty, each whole line is one field at index
        /// 0.
        /// </summary>
        private string delimiterIn = "";

        /// <summary>
        /// Uses the four-argument base Init with null as its last argument.
        /// </summary>
        public void Init(string nameInclude, string pathTemplates, int WarningLevel)
        {
            Init(nameInclude, pathTemplates, WarningLevel, null);
        }

        public new void ParseSettings(string fileName, string pathSettings, System.Collections.Generic.Dictionary<string, string> kv, bool bFirst)
        {
            base.ParseSettings(fileName, pathSettings, kv, bFirst);
            // docSet is read only after base.ParseSettings, so this lookup must follow that call.
            XmlNode node = docSet.DocumentElement.SelectSingleNode("FileSettings/DelimiterIn");
            // The two characters backslash and t in the setting become a real tab. A missing or
            // blank DelimiterIn falls back to the output delimiter.
            delimiterIn = node != null && node.InnerText.Trim().Length > 0 ? node.InnerText.Trim().Replace("\\t", "\t") : delimiter;
        }

        /// <summary>
        /// pathOut + the name from FileNameOut/Fields (Value and KeyValue fields, as there is no
        /// document), default the input name with .txt.
        /// </summary>
        public new string GetNameFileOut(string pathOut, string fileIn, XmlDocument doc, XmlNamespaceManager ns)
        {
            // With an XML document the base naming applies; text input passes null here.
            if (doc != null)
                return base.GetNameFileOut(pathOut, fileIn, doc, ns);
            string name = GetNameFile("FileNameOut", null);
            // pathOut is joined as it is, so it must already end in a separator. With no
            // FileNameOut name, for example, in.csv becomes pathOut + "in.txt".
            return pathOut + (name.Length > 0 ? name : Path.GetFileNameWithoutExtension(fileIn) + ".txt");
        }

        public string GetNameFilePin(string fileOut)
        {
            // Uses the two-argument overload with an empty first argument.
            return GetNameFilePin("", fileOut);
        }

        /// <summary>
        /// Every non-empty line gives one line of Fields and, with a PIN writer, one of FieldsPin.
        /// The first error stops the file.
        /// </summary>
        public void ParseDat(StreamReader sr, StreamWriter sw, StreamWriter swPin, FindFormat ff, IAdditionalActions aa)
        {
            // These are set before any ParseLine call, so the overrides and any actions see this
            // file's finder and actions.
            findFormat = ff;
            actionFormat = ff;
            addActions = aa;
            // A rules file with no Fields/Field fails before any line is read.
            if (docSet.DocumentElement.SelectNodes("Fields/Field").Count <= 0)
                throw new Exception("Не найдены описания полей");
            int count = 0;
            while ((line = sr.ReadLine()) != null)
            {
                // Blank and whitespace-only lines are skipped and are not counted in NumberRecord.
                if (line.Trim().Length <= 0)
                    continue;
                NumberRecord++;
                // Each character of delimiterIn separates fields, and empty fields are kept. For
                // example, with ";," the line "a;;b,c" gives "a", "", "b", "c".
                split = delimiterIn.Length > 0 ? line.Split(delimiterIn.ToCharArray()) : new string[] { line };
                sw.WriteLine(ParseLine("Fields/Field", null, null));
                // The PIN line is written right after the main line for the same record, so both
                // files keep one line per record in the same order.
                if (swPin != null)
                    swPin.WriteLine(ParseLine("FieldsPin/Field", null, null));
                count++;
            }
            SetLog("Добавлено " + count + " записей.", "", null);
        }

        protected override string GetData(XmlNode nc, XmlNode nr, XmlNode nf, string name, bool bRequired, ref XmlNode nd)
        {
            int index;
            XmlNode node = nf.SelectSingleNode("Index");
            if (node != null && node.InnerText.Trim().Length > 0)
            {
                // Index must be a whole number of 0 or more; "x" or "-1" throws.
                if (!int.TryParse(node.InnerText.Trim(), out index) || index < 0)
                    throw new Exception("Неверно задан индекс данных для поля '" + name + "'");
                // A column past the end, or one that is blank after trimming, gives null for an
                // optional field and throws for a required one.
                if (index >= split.Length || split[index].Trim().Length <= 0)
                {
                    if (!bRequired)
                        return null;
                    throw new Exception("Не заданы данные для поля '" + name + "'");
                }
                return split[index].Trim();
            }
            // Position is used only when Index is missing or blank.
            node = nf.SelectSingleNode("Position");
            if (node == null || node.Attributes["Index"] == null)
                throw new Exception("Не задан индекс данных для поля '" + name + "'");
            // With no Length attribute, the field runs to the end of the line.
            int length = int.MaxValue;
            if (!int.TryParse(node.Attributes["Index"].Value.Trim(), out index) || index < 0 ||
                (node.Attributes["Length"] != null && !int.TryParse(node.Attributes["Length"].Value.Trim(), out length)))
                throw new Exception("Неверно задана позиция данных для поля '" + name + "'");
            // A start at or past the end of the line gives null for an optional field and throws
            // for a required one.
            if (index >= line.Length)
            {
                if (!bRequired)
                    return null;
                throw new Exception("Индекс данных для поля '" + name + "' больше длины данных.");
            }
            // The length is cut to what is left of the line. For example, "ABCDEFGH" with Index 5
            // and Length 10 gives Min(10, 3) = 3, so the result is "FGH".
            return line.Substring(index, Math.Min(length, line.Length - index)).Trim();
        }

        protected override bool HasData(XmlNode nf)
        {
            // True whenever either element exists, even if it is empty, because GetData checks the
            // content itself.
            return nf.SelectSingleNode("Index") != null || nf.SelectSingleNode("Position") != null;
        }

        public override string GetExternalData(XmlNode nf, XmlNode nc)
        {
            if (findFormat == null)
                throw new Exception("Не задан формат для поиска внешних данных.");
            // The lookup key is the trimmed inner text of the field node.
            return findFormat.GetExternalData(nf.InnerText.Trim());
        }
    }
}
