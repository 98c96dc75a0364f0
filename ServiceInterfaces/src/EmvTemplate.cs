/*
 * Loads a text template of tag descriptions and checks observed tags against it. ParseTemplate
 * must run first: it fills the shared listTags dictionary, keyed by tag, from every line that
 * holds a {tag; length; value; flag} block. CheckTag then tests one observed tag's length and
 * value against its template entry, and reports a mismatch by throwing, never by returning false.
 * CheckList compares the whole set of observed tag names with the template and reports missing or
 * extra names through the onSetLog event, filtered by WarningLevel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;


namespace ServiceInterfaces
{
    public class EmvTemplate
    {
        /// <summary>
        /// This one class is used on both sides of a check. Template entries fill Tag, LenDescr,
        /// Value and Required, while an observed tag given to CheckTag supplies Tag, LenInt and
        /// Value.
        /// </summary>
        public class TagDescription
        {
            public int LenInt = 0;
            public bool Required = false;

            public string Tag = "";
            public string LenDescr = "";
            public string Value = "";
            public string Description = "";
        }

        /// <summary>
        /// Template entries keyed by Tag. A later template line with the same tag replaces the
        /// earlier entry.
        /// </summary>
        Dictionary<string, TagDescription> listTags = new Dictionary<string, TagDescription>();
        /// <summary>
        /// Only stored and returned through TemplateName. ParseTemplate overwrites it, and the path
        /// it actually opens is resolved separately.
        /// </summary>
        string nameFile = "";


        #region переменные класса

        private EventSetLog _LogEvent;
        /// <summary>
        /// The default 0 lets CheckList log both kinds of warning. A value of 1 silences missing
        /// optional tags, and 2 or more also silences tags that are absent from the template.
        /// </summary>
        private int warningLevel;

        #endregion

       


        /// <summary>
        /// Explicit accessors wrap the private _LogEvent delegate, so CheckList can test it for
        /// null and invoke it directly.
        /// </summary>
        public event EventSetLog onSetLog
        {
            add { _LogEvent += value; }
            remove { _LogEvent -= value; }
        }

        public string TemplateName
        {
            set
            {
                nameFile = value;
            }
            get
            {
                return nameFile;
            }
        }

        public int WarningLevel
        {
            set
            {
                warningLevel = value;
            }
            get
            {
                return warningLevel;
            }
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="nameFile"></param>
        public EmvTemplate(string nameFile)
        {
            this.nameFile = nameFile;
        }

        /// <summary>
        /// разбираем файл
        /// </summary>
        /// <param name="nameFile"></param>
        public void ParseTemplate(string nameFile, string pathSettings)
        {
            this.nameFile = nameFile;

            string fName = nameFile;
            // A relative name is resolved against the directory of pathSettings, which is a file
            // path. For example, "emv.tpl" with "C:\cfg\main.xml" opens "C:\cfg\emv.tpl".
            if (!Path.IsPathRooted(nameFile))
            {
                fName = Path.GetDirectoryName(pathSettings) + "\\" + nameFile;
            }
            
            // This throws before listTags is cleared, so a missing file leaves the previously
            // loaded template in place.
            if (!File.Exists(fName))
            {

                throw new Exception("Шаблон '" + nameFile + "' не найден");
            }
            StreamReader srd = null;
            string sComment = "";
            int posFS = -1;
            int posFE = -1;

            int posCm = -1;
            TagDescription tg = null;
            string[] arTag = null;


            // The list is cleared only once the file exists. An exception while reading below
            // leaves the entries parsed before it.
            listTags.Clear();
            try
            {
                 srd = new StreamReader(fName);

                while (srd.Peek() > -1)
                {
                    // fName is reused for each trimmed line, so the resolved path is no longer
                    // held after this point.
                    fName = srd.ReadLine().Trim();

                    // Lines without a '{' followed later by a '}' are skipped, so blank lines and
                    // free text in the template are ignored.
                    posFS = fName.IndexOf("{");
                    if (posFS >= 0)
                    {
                        //ищем				
                        posFE = fName.IndexOf("}", posFS);
                        if (posFE >= 0)
                        {
                            sComment = "";
                            // Any text after a "//" that follows the closing brace becomes the
                            // tag's Description.
                            posCm = fName.IndexOf("//", posFE);

                            if (posCm > 0)
                            {
                                sComment = fName.Substring(posCm + "//".Length);
                            }

                            // Quotes and semicolons are stripped from the description.
                            sComment = sComment.Replace("\"", "");
                            sComment = sComment.Replace(";", "");

                            tg = new TagDescription();
                            tg.Description = sComment;

                            // Выделяем тэг
                            fName = fName.Substring(posFS + 1, posFE - posFS - 1);
                            // For example, {"9F02"; 6; '000000000100'; M} yields, after the
                            // cleanup below, Tag 9F02, LenDescr 6, Value '000000000100' with its
                            // single quotes kept, and Required true.
                            arTag = fName.Split(';');

                            // A block with fewer than four fields aborts the whole parse. Fields
                            // beyond the fourth are ignored.
                            if (arTag.Length < 4)
                            {
                                throw new Exception("Неверный формат файла шаблона.");
                            }
                            // Every field is cleaned of quotes and spaces. Field 2 keeps its single
                            // quotes because they mark string constants in the value.
                            for (int i = 0; i < arTag.Length; i++)
                            {
                                arTag[i] = arTag[i].Replace("\"", "");
                                if (i != 2)
                                {
                                    arTag[i] = arTag[i].Replace("'", "");
                                }
                                // Spaces are removed from every field, including those inside
                                // quoted value text.
                                arTag[i] = arTag[i].Replace(" ", "");
                            }
                            tg.Tag = arTag[0];
                            tg.LenDescr = arTag[1];
                            tg.Value = arTag[2];
                            // Only "M", in either case, marks a tag as required; any other flag
                            // makes it optional.
                            tg.Required = arTag[3].ToUpper() == "M";

                            // The indexer assignment lets a duplicate tag overwrite the earlier
                            // entry instead of throwing.
                            listTags[tg.Tag] = tg;
                        }
                    }
                }
            }
            finally
            {
                // Runs on success and on a parse exception alike, so the reader is closed before
                // any exception leaves the method.
                if (srd != null)
                {
                    srd.Close();
                }
                srd = null;
            }
        }
        /// <summary>
        /// проверяем тег на соответствие
        /// </summary>
        public bool CheckTag(TagDescription td)
        {

            // A tag that is not in the template is accepted without any checks. Only CheckList
            // reports such tags.
            if (!listTags.ContainsKey(td.Tag))
            {
                return true; // Предупреждение?
            }
            TagDescription tdm = listTags[td.Tag];
            // The length is checked before the value. Either check throws on a mismatch, so
            // reaching the final return means both passed.
            CheckLen(tdm, td);
            CheckValue(tdm, td);

            return true;
        }

        // Проверим длину
        private void CheckLen(TagDescription tdm, TagDescription td)
        {
            // A length of "*" accepts any length.
            if (tdm.LenDescr == "*")
            {
                return;
            }
            int leni = 0;
            try
            {
                // The length is read as hexadecimal, so "10" means 16 and "0C" means 12. Text that
                // is not plain hex, such as "2|4" or "[1-20]", leaves leni at 0 and falls through
                // to the list and range forms below.
                leni = int.Parse(tdm.LenDescr, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            catch
            {
            }
            if (leni > 0)
            {
                // A single hex length must match exactly.
                if (leni != td.LenInt)
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неверная длина [" + td.LenInt + "]. В шаблоне " + leni);
                }
            }
            else
            {
                // Фиксированный список длины
                int i1 = -1;
                int i2 = -1;
                i1 = tdm.LenDescr.IndexOf('[');
                // Without a '[' the description is a '|'-separated list of allowed hex lengths.
                // For example, "2|4" accepts 2 or 4. The first match returns, and an entry that is
                // not hex aborts with an error.
                if (i1 < 0)
                {
                    string[] arVal = tdm.LenDescr.Split('|');
                    if (arVal.Length <= 0)
                    {
                        throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание длины [" + tdm.LenDescr + "] в шаблоне.");
                    }

                    foreach (string sVal in arVal)
                    {
                        leni = 0;
                        try
                        {
                            leni = int.Parse(sVal, System.Globalization.NumberStyles.AllowHexSpecifier);
                        }
                        catch
                        {
                            throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание длины [" + tdm.LenDescr + "] в шаблоне.");
                        }
                        
                        if (td.LenInt == leni)
                        {
                            return;
                        }
                    }
                    throw new Exception("- Тэг '" + td.Tag + "' :  неверная длина [" + td.LenInt + "]. В шаблоне " + tdm.LenDescr);
                }

                // The range form "[a-b]" has inclusive hex bounds. For example, "[1-20]" accepts
                // lengths 1 through 32.
                i2 = tdm.LenDescr.IndexOf(']');
                if (i2 < 0)
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание длины [" + tdm.LenDescr + "] в шаблоне.");
                }
                string sTm = tdm.LenDescr.Substring(i1 + 1, i2 - i1 - 1);
                // leni is reused here to hold the position of the dash.
                leni = sTm.IndexOf('-');
                if (leni < 0)
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание длины [" + tdm.LenDescr + "] в шаблоне.");
                }
                try
                {
                    i1 = int.Parse(sTm.Substring(0, leni), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                catch
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание длины [" + tdm.LenDescr + "] в шаблоне.");
                }
                try
                {
                    i2 = int.Parse(sTm.Substring(leni + 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                catch
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание длины [" + tdm.LenDescr + "] в шаблоне.");
                }
                if (td.LenInt < i1 || td.LenInt > i2)
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неверная длина [" + td.LenInt + "]. В шаблоне от " + i1 + " до " + i2);
                }
            }
        }

        // Проверим значение
        private void CheckValue(TagDescription tdm, TagDescription td)
        {
            int i;
            string[] arVal = null;

            // The template value may list alternatives separated by '|'. The first alternative
            // that matches ends the check.
            arVal = tdm.Value.Split('|');
            for (i = 0; i < arVal.Length; i++)
            {
                try
                {
                    if (CheckOneValue(arVal[i], tdm, td))
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from every alternative except the last are swallowed so the next
                    // one can be tried. An exception from the last alternative propagates with
                    // that alternative's message.
                    if (i == arVal.Length - 1)
                    {
                        throw e;
                    }
                }
            }
            // Reached only when every alternative returned false and the last one did not throw.
            throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание значения [" + tdm.Value + "] в шаблоне.");
        }

        // Проверим одно значение
        private bool CheckOneValue(string vdescrA, TagDescription tdm, TagDescription td)
        {
            // Проверка на бинарные данные
            if (CheckValue_Byte(vdescrA, tdm, td))
            {
                return true;
            }

            // Вспомогательная вставка. Описание строковых констант в шаблоне
            string vdescr = vdescrA.Replace("'", "");

            // Любое значение
            if (vdescr == "*")
            {
                return true;
            }

            // An alternative made only of '?' characters accepts any value of any length. So does
            // an empty alternative, such as the part after a trailing '|'.
            if (vdescr.Replace("?", "").Length <= 0)
            {
                return true;
            }

            // Шестнадцатиричные данные
            if (CheckValue_Hex(vdescr, tdm, td))
            {
                return true;
            }

            // Значения звездочка (часть строки)
            if (CheckValue_Zv(vdescrA, tdm, td))
            {
                return true;
            }

            // Значения вопросы
            if (CheckValue_Vopr(vdescr, tdm, td))
            {
                return true;
            }
            // Returning false lets CheckValue move on to the next alternative.
            return false;
        }

        // Проверка когда в шаблоне задано часть строки
        private bool CheckValue_Zv(string vdescr, TagDescription tdm, TagDescription td)
        {
            string sVal = "";

            int i1 = -1;
            int i2 = -1;

            int j1 = -1;
            int j2 = -1;

            // Only the current alternative is scanned, so each alternative has its own quoted part.
            i1 = vdescr.IndexOf('*');

            // Without a '*' this check does not apply, and the '?' check runs next.
            if (i1 < 0)
            {
                return false;
            }

            // The literal part is taken from between the first two single quotes of the raw
            // alternative. That is why CheckOneValue passes vdescrA here with its quotes intact.
            j1 = vdescr.IndexOf("'");
            if (j1 < 0)
            {   // Не найдена левая кавычка
                throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание значения [" + tdm.Value + "] в шаблоне.");
            }
            j2 = vdescr.IndexOf("'", j1 + 1);
            if (j2 < 0)
            {   // Не найдена правая кавычка
                throw new Exception("- Тэг '" + td.Tag + "' :  неизвестное описание значения [" + tdm.Value + "] в шаблоне.");
            }
            sVal = vdescr.Substring(j1 + 1, j2 - j1 - 1);

            i2 = vdescr.IndexOf('*', i1 + 1);
            // A second star turns this into a contains test with case respected. For example,
            // "*'12'*" accepts any value containing 12.
            if (i1 >= 0 && i2 > 0)
            {   // Если звездочка в середине строки, то должна быть проверка всей строки 
                i1 = td.Value.IndexOf(sVal);
                if (i1 < 0)
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неверное значение [" + td.Value + "]. В шаблоне " + tdm.Value);
                }
                return true;
            }
            // Otherwise the first star's position relative to the opening quote picks the test,
            // with case ignored. "*'FF'" needs the value to end with FF, and "'A0'*" needs it to
            // start with A0.
            if (i1 < j1)
            {   // Слева расположена звездочка
                if (td.Value.EndsWith(sVal, true, null))
                {
                    return true;
                }
            }
            else
            {   // Справа расположена звездочка
                if (td.Value.StartsWith(sVal, true, null))
                {
                    return true;
                }
            }

            // A mismatch throws instead of returning false, so the message names both the value
            // and the template.
            throw new Exception("- Тэг '" + td.Tag + "' :  неверное значение [" + td.Value + "]. В шаблоне " + tdm.Value);
        }

        // Проверка когда в шаблоне задано часть строки
        private bool CheckValue_Vopr(string vdescr, TagDescription tdm, TagDescription td)
        {
            int i1 = -1;
            int i2 = -1;
            int i3 = 0;

            // Only a doubled "??" enables this check, and each "??" stands for two characters of
            // the value.
            i1 = vdescr.IndexOf("??");
            if (i1 < 0)
            {
                return false;
            }

            i1 = 0;
            string[] arStr = vdescr.Split(new string[] { "??" }, StringSplitOptions.None);
            for (i3 = 0; i3 < arStr.Length; i3++)
            {
                if (arStr[i3].Length > 0)
                {
                    // Each non-empty segment must first occur exactly at the running offset. For
                    // "A0??C3": A0 must be at 0, the offset then becomes 2+2=4, and C3's first
                    // occurrence must be at 4. So "A0FFC3" passes, but "A0C3C3" fails because C3
                    // is first found at 2.
                    i2 = td.Value.IndexOf(arStr[i3]);
                    if (i2 != i1)
                    {
                        throw new Exception("- Тэг '" + td.Tag + "' :  неверное значение [" + td.Value + "]. В шаблоне " + tdm.Value);
                    }
                    i1 += arStr[i3].Length;
                }
                i1 += 2;
            }

            return true;
        }

        /// <summary>
        /// Если найден байт, то тупо ищем совпадение
        /// </summary>
        /// <param name="vdescrA"></param>
        /// <param name="tdm"></param>
        /// <param name="td"></param>
        /// <returns></returns>
        private bool CheckValue_Byte(string vdescrA, TagDescription tdm, TagDescription td)
        {
            // Проверка на бинарные данные
            int i1 = vdescrA.LastIndexOf('\'');
            // A 'b' right after the last single quote, with that quote not at position 0 (for
            // example "'0101'b"), makes this alternative fail with an error.
            if (i1 > 0 && i1 < vdescrA.Length - 1 && vdescrA[i1 + 1] == 'b')
            {
                throw new Exception("- Тэг '" + td.Tag + "' :  неверное значение [" + td.Value + "]. В шаблоне " + tdm.Value);
            }
            return false;
        }


        /// <summary>
        /// Вспомогательный метод.Сравнение Hex
        /// </summary>
        /// <param name="vdescr"></param>
        /// <param name="tdm"></param>
        /// <param name="td"></param>
        /// <returns></returns>
        private bool CheckValue_Hex(string vdescr, TagDescription tdm, TagDescription td)
        {
            // Проверка на бинарные данные
            byte[] bVal = null;
            try
            {
                // Если  vdescr не Hex то ошибки не будет а bVal будет null.
                bVal = CommonFunctions.HexStringToByteArray(vdescr);
            }
            catch
            {
            }
            if (bVal != null)
            {
                // Once the alternative converts to bytes, the value must equal it as text.
                // Differing letter case therefore counts as a mismatch.
                if (td.Value != vdescr)
                {
                    throw new Exception("- Тэг '" + td.Tag + "' :  неверное значение [" + td.Value + "]. В шаблоне " + tdm.Value);
                }
                return true;
            }

            return false;
        }

        // Сравнение списка тэгов
        public bool CheckList(Dictionary<string, TagDescription> listT)
        {
            bool bAns = true;

            // First pass: template tags missing from the observed set.
            foreach (string t in listTags.Keys)
            {
                if (!listT.ContainsKey(t))
                {                    
                    if (listTags[t].Required)
                    {
                        bAns = false;
                        if (_LogEvent != null)
                        {
                            _LogEvent("", "- Тэг '" + t + "' не найден", Color.Red);
                        }
                    }
                    else
                    {
                        // A missing optional tag is only a warning, logged when warningLevel is
                        // below 1.
                        if (_LogEvent != null && warningLevel < 1)
                        {
                            _LogEvent("- [Предупреждение]  Тэг '" + t + "' не найден", "", Color.DarkViolet);
                        }
                    }
                }
            }

            // Second pass: observed tags the template does not describe. These are logged when
            // warningLevel is below 2 and never affect the result.
            foreach (string t in listT.Keys)
            {
                if (!listTags.ContainsKey(t))
                {
                    if (_LogEvent != null && warningLevel < 2)
                    {
                        _LogEvent("- [Предупреждение]  Тэг '" + t + "' не найден в шаблоне", "", Color.Black);
                    }
                }
            }
            // The result is false only when a required tag is missing. Lengths and values are not
            // checked here; CheckTag does that.
            return bAns;
        }

    }
}
