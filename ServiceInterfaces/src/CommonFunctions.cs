/*
 * Provides static helpers for a card data processing service, with no shared state between calls.
 * Module DLLs are loaded by reflection from the folder of this assembly and cast to the processing
 * interfaces. Byte, hex and text conversions treat each char as one byte. Lengths are encoded and
 * decoded in BER-TLV and DGI style, and a tag's value can be found inside nested TLV data. An
 * output file name is built from XML settings: GetNameFileOut reads each configured field, cuts it
 * with ParseSubStr, then passes it and the name built so far to ParsePadding. Further helpers move
 * or delete input files after processing, and append a Luhn check digit.
 */
namespace ServiceInterfaces
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Static helpers shared by all modules: DLL loading, byte, hex, TLV and DGI conversions,
    /// output file naming and check digits.
    /// </summary>
    public class CommonFunctions
    {
        /// <summary>
        /// Builds the object through LoadDll, then requires it to implement IProcessingControl.
        /// </summary>
        public static IProcessingControl LoadDllProcessingControl(string dllName, string className)
        {
            object dpc = LoadDll(dllName, className);
            // The as cast yields null when the created class does not implement the interface, and
            // that case is turned into an exception, so this method never returns null.
            IProcessingControl pc = dpc as IProcessingControl;
            if (pc == null)
            {
                throw new Exception("Невозможно создать объект IProcessingControl");
            }
            return pc;
        }
        /// <summary>
        /// Same as LoadDllProcessingControl, but requires the class to implement IDataProcessing.
        /// </summary>
        public static IDataProcessing LoadDllProcessingModule(string dllName, string className)
        {
            object dpm = LoadDll(dllName, className);
            // A class that loads but lacks IDataProcessing is reported below instead of being
            // returned as null.
            IDataProcessing dp = dpm as IDataProcessing;
            if (dp == null)
            {
                throw new Exception("Невозможно создать объект IDataProcessing");
            }
            return dp;
        }
        /// <summary>
        /// The DLL is always loaded from the folder of this assembly, never from the current
        /// directory. A null dllName or className throws NullReferenceException before the length
        /// checks.
        /// </summary>
        public static object LoadDll(string dllName, string className)
        {
            // An empty string fails here. Whitespace-only names pass and then fail later, when
            // loading or creating the instance.
            if (dllName.Length <= 0)
            {
                throw new Exception("Не задано наименование dll.");
            }
            if (className.Length <= 0)
            {
                throw new Exception("Не задано наименование класса.");
            }

            // The folder is built with a backslash separator, so the path has the Windows form
            // "folder\name.dll". dllName must include the extension.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + dllName;

            // A missing or unloadable file makes LoadFrom throw its own exception, such as
            // FileNotFoundException or BadImageFormatException.
            Assembly Assemb = Assembly.LoadFrom(path);
            if (Assemb == null)
            {
                throw new Exception("Невозможно загрузить модуль " + dllName);
            }
            // CreateInstance returns null when the type name is not found in the assembly, and
            // that case is reported here.
            object newAssemb = Assemb.CreateInstance(className);
            if (newAssemb == null)
            {
                throw new Exception("Невозможно создать экземляр класса " + className);
            }

            return newAssemb;
        }
        /// <summary>
        /// Reads a C-style string: stops at the first zero byte, or takes all len bytes if there is
        /// none.
        /// </summary>
        public static string ByteArrayCStrToString(byte[] arr, int offset, int len)
        {
            // All len bytes are converted first, so the whole range must lie inside arr even when
            // a zero byte comes early. For example, the bytes 41 42 00 43 give "AB".
            string str = ByteArrayToString(arr, offset, len);

            int index = str.IndexOf('\0');
            if (index >= 0)
            {
                str = str.Substring(0, index);
            }

            return str;
        }

        /// <summary>
        /// Spaces are removed before decoding, so "9F 02" gives the bytes 9F and 02. An odd count
        /// of hex characters throws.
        /// </summary>
        public static byte[] HexStringToByteArray(string HexString)
        {
            // Only leading and trailing whitespace is trimmed, and only space characters are
            // removed inside. A tab or line break in the middle reaches Convert.ToByte and throws
            // FormatException.
            string hex = HexString.Trim();
            hex = hex.Replace(" ", "");
            int nNumberChars = hex.Length / 2;
            // The check runs after spaces are removed. "9F 0" becomes "9F0", which is three
            // characters and throws.
            if (hex.Length % 2 == 1)
                throw new FormatException("Строка должна быть четной : " + HexString);
            byte[] bytes = new byte[nNumberChars];
            for (int i = 0; i < nNumberChars; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }

        public static string ByteArrayToHexString(byte[] hex)
        {
            // A null array throws NullReferenceException here when hex.Length is read. Only the
            // three-argument overload returns an empty string for null.
            return ByteArrayToHexString(hex, 0, hex.Length);
        }

        public static string ByteArrayToHexString(byte[] hex, int offset, int len)
        {
            StringBuilder Hex = new StringBuilder("");
            if (hex == null)
                return Hex.ToString();
            // offset + len may equal hex.Length, so the range can reach the last byte. A zero len
            // gives an empty string.
            if (offset < 0 || len < 0 || offset + len > hex.Length)
                throw new ArgumentOutOfRangeException("Position is out of range");
            for (int i = 0; i < len; i++)
                Hex.AppendFormat("{0:X2}", hex[offset + i]);
            return Hex.ToString();
        }

        /// <summary>
        /// Keeps only the low byte of each char, so characters above U+00FF lose data.
        /// </summary>
        public static byte[] StringToByteArray(string s)
        {
            int len = s.Length;
            byte[] BA = new byte[len];
            for (int i = 0; i < len; i++)
            {
                BA[i] = (byte)(s[i]);
            }
            return BA;
        }

        public static string ByteArrayToString(byte[] arr)
        {
            // A null array throws here on arr.Length.
            return ByteArrayToString(arr, 0, arr.Length);
        }
        /// <summary>
        /// Each byte maps to the char with the same code (Latin-1 style), which mirrors
        /// StringToByteArray.
        /// </summary>
        public static string ByteArrayToString(byte[] arr, int offset, int len)
        {
            string str = "";

            // The range is not checked here. Reading past the end of arr throws
            // IndexOutOfRangeException, and a negative len gives an empty string.
            for (int i = 0; i < len; i++)
            {
                str += (char)arr[offset + i];
            }

            return str;
        }
        /// <summary>
        /// BER length: up to 0x7F is one byte, otherwise 81, 82 or 83 gives the number of bytes
        /// that follow. For example 200 becomes "81C8" and 300 becomes "82012C". Lengths of
        /// 0x1000000 and above give an empty string.
        /// </summary>
        public static string ConvertLengthToTlvFormat(int length)
        {
            string len = "";
            if (length <= 0x7F)
            {
                // Negative lengths also take this branch. X02 formats them as eight hex digits of
                // the two's complement, so -1 gives "FFFFFFFF".
                len = length.ToString("X02");
            }
            else if (length <= 0xFF)
            {
                len = "81" + length.ToString("X02");
            }
            else if (length <= 0xFFFF)
            {
                // X04 keeps leading zeros, so 256 becomes "820100" and the length field always has
                // its full width.
                len = "82" + length.ToString("X04");
            }
            else if (length <= 0xFFFFFF)
            {
                // The 83 form holds three bytes, so 0xFFFFFF is the largest length that can be
                // encoded.
                len = "83" + length.ToString("X06");
            }

            return len;
        }
        /// <summary>
        /// DGI length: up to 0xFE is one byte, otherwise "FF" followed by two bytes, so 300 becomes
        /// "FF012C". Anything above 0xFFFF throws.
        /// </summary>
        public static string ConvertLengthToDgiFormat(int length)
        {
            string len = "";

            // 0xFE is the largest one-byte value because FF marks the three-byte form. 254 gives
            // "FE", while 255 gives "FF00FF".
            if (length <= 0xFE)
            {
                len = length.ToString("X02");
            }
            else if (length <= 0xFFFF)
            {
                len = "FF" + length.ToString("X04");
            }
            else
            {
                throw new Exception("Неверная длина DGI : " + length);
            }

            return len;
        }
        // Получить длину для TLV
        public static uint GetTlvLength(byte[] buffer, ref uint offset)
        {
            // offset is passed by reference and moves past every length byte read, so on return it
            // points at the first value byte. Short form: 0x10 gives 16, and offset moves by one.
            uint len = buffer[offset++];
            if (len < 0x80)
            {
                return len;
            }
            // Only the low four bits of the first byte are used as the count of following bytes.
            // 82 01 2C gives 0x012C = 300, and offset moves by three. A byte of 0x80 gives a count
            // of zero, so the method returns 0.
            uint lenSize = len & 0x0F;
            len = 0;
            for (uint i = 0; i < lenSize; i++)
            {
                // The bytes are read big-endian and their range is not checked, so a length field
                // that runs past the buffer throws IndexOutOfRangeException.
                len = (len << 8) + buffer[offset++];
            }
            return len;
        }

        // Получить длину для DGI
        public static uint GetDgiLength(byte[] buffer, ref uint offset)
        {
            // Reads the format written by ConvertLengthToDgiFormat and advances offset past the
            // length field. 0x10 returns 16 after one byte. FF 01 2C returns 300 after three
            // bytes.
            uint len = buffer[offset++];
            if (len < 0xFF)
            {
                return len;
            }
            // The two bytes after FF are read big-endian, high byte first.
            len = (uint)buffer[offset++] << 8;
            len += (uint)buffer[offset++];
            return len;
        }

        //  Получить значение по TLV 
        public static byte[] TLV_GetValue(byte[] TLV, int Offset, int Len, string sTag)
        {
            // sTag is decoded as hex, so "9F02" is searched as the two bytes 9F 02. Spaces inside
            // sTag are allowed.
            byte[] Tag = HexStringToByteArray(sTag);
            // Len is a count on entry and is turned into an end index here, so the loop and the
            // recursive call work with absolute positions in TLV.
            Len += Offset;
            for (int Pos = Offset; Pos < Len; )
            {
                // A zero byte where a tag should start ends the whole search with null. Zero
                // padding is not skipped, so a match that lies after padding is not found.
                if (TLV[Pos] == 0)
                {
                    return null;//TLV Error
                }
                int LenTag;
                // A first byte whose low five bits are all set marks a multi-byte tag, as in 9F
                // 02. Any other byte is a complete one-byte tag, such as 5A.
                if ((TLV[Pos] & 0x1f) == 0x1f)
                {
                    LenTag = 2;
                    // A multi-byte tag continues while bit 0x80 is set. Only the first two tag
                    // bytes are compared, so sTag is expected to be one or two bytes long.
                    for (; Pos + LenTag - 1 < Len; LenTag++)
                    {
                        // A first byte of exactly 0x1F ends the tag after two bytes, whatever the
                        // second byte is.
                        if ((TLV[Pos + LenTag - 1] & 0x80) == 0x00 || TLV[Pos] == 0x1f)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    LenTag = 1;
                }
                int LenField;
                int LenOffsetField = Pos + LenTag;
                // Short form: a byte below 0x80 is the length itself, so 06 means six value bytes
                // after one length byte.
                if ((TLV[LenOffsetField] & 0x80) == 0)
                {
                    LenField = TLV[LenOffsetField];
                    ++LenOffsetField;
                }
                else
                {
                    int i;
                    // Long form: the low seven bits give how many length bytes follow. 81 C8 gives
                    // 200, and LenOffsetField moves past both bytes.
                    int N = TLV[LenOffsetField] & 0x7f;
                    // Lengths wider than four bytes do not fit in an int and end the search with
                    // null.
                    if (N > 4)
                    {
                        return null;//TLV Error
                    }
                    else
                    {
                        LenField = 0;
                        for (i = 0; i < N; i++)
                        {
                            LenField <<= 8;
                            LenField += TLV[LenOffsetField + 1 + i] & 0xFF;
                        }
                        LenOffsetField += 1 + N;
                    }
                }
                // The value is copied without checking that it fits inside Len, so a declared
                // length past the end of the array throws.
                if (Tag.Length == LenTag && Tag[0] == TLV[Pos])
                {
                    if (LenTag == 1 || Tag[1] == TLV[Pos + 1])
                    {
                        byte[] ValueTag = new byte[LenField];
                        Array.Copy(TLV, LenOffsetField, ValueTag, 0, LenField);
                        return ValueTag;
                    }
                }
                // Bit 0x20 marks a constructed tag, such as template 70. Its value is searched
                // recursively, depth first, before the scan moves to the next sibling. A
                // constructed tag that itself matches sTag is returned whole by the check above
                // and is not searched inside.
                if ((TLV[Pos] & 0x20) != 0)
                {
                    byte[] ValueTag = TLV_GetValue(TLV, LenOffsetField, LenField, sTag);
                    if (ValueTag != null)
                    {
                        return ValueTag;
                    }
                }
                // Jumps over the value to the next tag. The position is not checked against Len,
                // so a wrong length can end the loop early or make it read past the end.
                Pos = LenOffsetField + LenField;
            }
            return null;
        }
        // Получить тэг и его значение
        public static byte[] TLV_GetTag(byte[] TLV, int Offset, int Len, out int lenLen, out int lenValue, out byte[] Value)
        {
            // Unlike TLV_GetValue, Len here is an end index, not a count, and Pos is compared to
            // it directly.
            byte[] Tag = null;
            lenLen = 0;
            lenValue = 0;
            Value = null;
            // The body returns in its first pass, so only the element that starts at Offset is
            // parsed.
            for (int Pos = Offset; Pos < Len; )
            {
                // A zero byte at Offset returns null, with lenLen and lenValue left at 0 and Value
                // null.
                if (TLV[Pos] == 0)
                {
                    return null;//TLV Error
                }
                int LenTag;
                if ((TLV[Pos] & 0x1f) == 0x1f)
                {
                    LenTag = 2;
                    for (; Pos + LenTag - 1 < Len; LenTag++)
                    {
                        if ((TLV[Pos + LenTag - 1] & 0x80) == 0x00 || TLV[Pos] == 0x1f)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    LenTag = 1;
                }
                int LenField;
                int LenOffsetField = Pos + LenTag;
                if ((TLV[LenOffsetField] & 0x80) == 0)
                {
                    LenField = TLV[LenOffsetField];
                    ++LenOffsetField;
                }
                else
                {
                    int i;
                    int N = TLV[LenOffsetField] & 0x7f;
                    if (N > 4)
                    {
                        return null;//TLV Error
                    }
                    else
                    {
                        LenField = 0;
                        for (i = 0; i < N; i++)
                        {
                            LenField <<= 8;
                            LenField += TLV[LenOffsetField + 1 + i] & 0xFF;
                        }
                        LenOffsetField += 1 + N;
                    }
                }
                // lenLen counts the bytes of the length field: 1 for the short form, or 1 + N for
                // the long form. For 9F02 06, lenLen is 1 and lenValue is 6. For 70 81 C8, lenLen
                // is 2 and lenValue is 200.
                lenLen = LenOffsetField - (Pos + LenTag);
                lenValue = LenField;
                Tag = new byte[LenTag];
                // The tag bytes are copied out, so the caller can find the next element at Offset
                // + Tag.Length + lenLen + lenValue.
                Array.Copy(TLV, Pos, Tag, 0, LenTag);
                if (Tag.Length == LenTag && Tag[0] == TLV[Pos])
                {
                    if (LenTag == 1 || Tag[1] == TLV[Pos + 1])
                    {
                        // Value is filled only when the whole value lies before Len. If it would
                        // run past Len, Value stays null, but the tag and both lengths are still
                        // returned.
                        if (LenOffsetField + LenField <= Len)
                        {
                            Value = new byte[LenField];
                            Array.Copy(TLV, LenOffsetField, Value, 0, LenField);
                        }
                    }
                }
                return Tag;
            }
            // Reached only when Offset is not below Len, with no element left to read.
            return null;
        }
        // Перевести число в массив байт
        public static byte[] UintToByteArray(uint value)
        {
            // The array starts zeroed, and bytes are written from the right, so the result is
            // big-endian. For example, 300 gives {00, 00, 01, 2C}.
            byte[] key = new byte[4];

            for (int i = 3; i >= 0; i--)
            {
                key[i] = (byte)(value % 256);
                // Once the remaining value fits in a byte, the loop stops and the leading bytes
                // stay zero.
                if (value < 256)
                    break;
                value /= 256;
            }

            return key;
        }

        // Перевести число в массив байт
        public static byte[] UshortToByteArray(ushort value)
        {
            // Two-byte big-endian form with the same loop. For example, 300 gives {01, 2C}, and 5
            // gives {00, 05}.
            byte[] key = new byte[2];

            for (int i = 1; i >= 0; i--)
            {
                key[i] = (byte)(value % 256);
                if (value < 256)
                    break;
                value /= 256;
            }

            return key;
        }
        // Перевести массив байт в число
        public static uint ByteArrayToUint(byte[] data, uint startPosition, uint length)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Between one and four bytes are accepted, so the result always fits in a uint.
            if (length == 0 || length > 4)
                throw new ArgumentOutOfRangeException("length");
            // The sum is computed as uint, so the range must include startPosition + length bytes
            // of data.
            if (data.Length < startPosition + length)
                throw new ArgumentOutOfRangeException("data.Length");

            uint uValue = 0;
            for (int i = 0; i < length; i++)
            {
                // Big-endian: each step shifts the value left by one byte. For example, {01, 2C}
                // gives 1 * 256 + 0x2C = 300.
                uValue = (uValue * 256) + data[startPosition + i];
            }
            return uValue;
        }
        public static uint ByteArrayToUint(byte[] data)
        {
            // An array longer than 4 bytes uses only its first four bytes; an empty array throws.
            return ByteArrayToUint(data, 0, (data.Length > 4) ? (uint)4 : (uint)data.Length);
        }

        /// <summary>
        /// reverse reads little-endian data. For example, {2C, 01} with reverse true gives 300, the
        /// same as {01, 2C} with reverse false.
        /// </summary>
        public static uint ByteArrayToUint(byte[] data, bool reverse)
        {
            uint ret = 0;
            if (!reverse)
            {
                // Same as the one-argument overload. More than four bytes use only the first four,
                // and an empty array throws.
                ret = ByteArrayToUint(data, 0, (data.Length > 4) ? (uint)4 : (uint)data.Length);
            }
            else
            {
                // The copy keeps the caller's array unchanged. After the reverse, the first four
                // bytes are used, which were the last four of the original.
                byte[] d = new byte[data.Length];
                Array.Copy(data, d, data.Length);

                Array.Reverse(d);
                ret = ByteArrayToUint(d, 0, (d.Length > 4) ? (uint)4 : (uint)d.Length);
            }
            return ret;
        }
        /// <summary>
        /// One or two big-endian bytes are accepted. {01, 2C} gives 300. The value is computed as
        /// ushort and returned as uint.
        /// </summary>
        public static uint ByteArrayToUshort(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length == 0 || data.Length > 2)
                throw new ArgumentOutOfRangeException("data.Length");

            ushort uValue = 0;
            for (int i = 0; i < data.Length; i++)
            {
                uValue = (ushort)((uValue * 256) + data[i]);
            }
            return uValue;
        }
        // Тэг в формате Hex ?
        public static void CheckHex(string tag, string name)
        {
            // An empty string passes both checks, and a null tag throws NullReferenceException.
            if (tag.Length % 2 != 0)
            {
                throw new Exception("Неверная длина тэга в поле '" + name + "'");
            }

            foreach (char c in tag)
            {
                // IsHexDigit accepts 0-9, a-f and A-F, so lowercase tags pass.
                if (!Uri.IsHexDigit(c))
                {
                    throw new Exception("Тэг в поле '" + name + "' должен быть в формате Hex");
                }
            }
        }

        /// <summary>
        /// Turns the configured action and the outcome into delete, move or nothing. A file is
        /// moved into a "Save" or "Error" folder next to it. When DirCopy is set, the folder named
        /// like the file without its extension goes along with it.
        /// </summary>
        public static void EndPersoFileAction(InputFileLoadAction inputFileAction, string fileName, bool err, bool DirCopy)
        {
            try
            {
                InputFileLoadAction fileAction = InputFileLoadAction.None;
                string subDir = "Save";
                // On failure, DeleteOKMoveError moves the file to Error. On success, the same
                // setting deletes it. The outcome decides which switch applies.
                if (err)
                {
                    switch (inputFileAction)
                    {
                        case InputFileLoadAction.Delete:
                        case InputFileLoadAction.DeleteErrorMoveOK:
                        case InputFileLoadAction.DeleteErrorNoneOK:
                            fileAction = InputFileLoadAction.Delete;
                            break;
                        case InputFileLoadAction.Move:
                        case InputFileLoadAction.MoveError:
                        case InputFileLoadAction.DeleteOKMoveError:
                            subDir = "Error";
                            fileAction = InputFileLoadAction.Move;
                            break;
                        default:
                            // On failure, None, MoveOK, DeleteOKNoneError, Append, OverWrite and
                            // ToHis leave the file where it is.
                            fileAction = InputFileLoadAction.None;
                            break;
                    }
                }
                else
                {
                    switch (inputFileAction)
                    {
                        case InputFileLoadAction.Delete:
                        case InputFileLoadAction.DeleteOKMoveError:
                        case InputFileLoadAction.DeleteOKNoneError:
                            fileAction = InputFileLoadAction.Delete;
                            break;
                        case InputFileLoadAction.DeleteErrorMoveOK:
                        case InputFileLoadAction.MoveOK:
                        case InputFileLoadAction.Move:
                            subDir = "Save";
                            fileAction = InputFileLoadAction.Move;
                            break;
                        default:
                            // On success, None, MoveError, DeleteErrorNoneOK, Append, OverWrite
                            // and ToHis leave the file where it is.
                            fileAction = InputFileLoadAction.None;
                            break;
                    }
                }


                // This is the companion folder beside the file. For "in\card.xml" it is "in\card".
                string fileShortName = Path.GetDirectoryName(fileName) + "\\" + Path.GetFileNameWithoutExtension(fileName);
                string dir = Path.GetDirectoryName(fileName);

                if (fileAction == InputFileLoadAction.Delete)
                {
                    // File.Delete does not throw when the file is already gone. Directory.Delete
                    // below does throw when the folder is missing, and that error is rethrown with
                    // the prefix.
                    File.Delete(fileName);
                    if (DirCopy)
                    {
                        // The folder is deleted recursively, with all its contents.
                        Directory.Delete(fileShortName, true);
                    }
                }
                else if (fileAction == InputFileLoadAction.Move)
                {
                    // Создать каталог "Save" или "Error"
                    dir += "\\" + subDir;
                    // The target folder is created next to the input file. For "in\card.xml" and a
                    // failure, it is "in\Error".
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                    // Перенести файл
                    dir += "\\" + Path.GetFileName(fileName);
                    // A missing source file is skipped without an error, and the companion folder
                    // is still moved when DirCopy is set.
                    if (File.Exists(fileName))
                    {
                        // Any existing file with the same name at the target is removed first,
                        // because File.Move does not overwrite.
                        try
                        { File.Delete(dir); }
                        catch { }
                        File.Move(fileName, dir);
                    }

                    // Перенести каталог

                    dir = Path.GetDirectoryName(dir) + "\\" + Path.GetFileNameWithoutExtension(dir);

                    if (DirCopy)
                    {
                        // Удалить каталог если существует
                        try
                        {
                            // Any folder already at the target is removed recursively. Failures
                            // here, such as the folder not existing, are ignored.
                            Directory.Delete(dir, true);
                        }
                        catch { }

                        // The file is moved before the folder. If the folder is missing,
                        // Directory.Move throws after the file has already been moved.
                        Directory.Move(fileShortName, dir);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is thrown again with this prefix; the original stack trace is not
                // kept.
                throw new Exception("Перемещение персофайла : " + ex.Message);
            }

        }

        public static string GetNameFileOut(string fileIn, XmlDocument docSet, XmlDocument doc, XmlNamespaceManager nsmgr)
        {
            // Uses the root element of doc as the base for every XPath, and passes true for bD.
            return GetNameFileOut(fileIn, docSet, doc.DocumentElement, nsmgr, true);
        }

        /// <summary>
        /// Joins the FileNameOut/Fields/Field entries in order. Each entry is either a literal
        /// Value, or data found by XPath under pNode (element text, or a named attribute when
        /// Type=Attribute), then cut by SubStr and padded by OutputFormat. bD is not read.
        /// </summary>
        public static string GetNameFileOut(string fileIn, XmlDocument docSet, XmlNode pNode, XmlNamespaceManager nsmgr, bool bD)
        {
            // Формирование имени файла 
            string fileOut = "";

            string field = "";
            string name = "";
            int it = 0;

            XmlNode nf = null;
            XmlNodeList NfE = null;

            XmlNode nField = null;

            // The path is relative to the root of the settings document, so FileNameOut must be a
            // direct child of that root.
            NfE = docSet.DocumentElement.SelectNodes("FileNameOut/Fields/Field");
            if (NfE.Count <= 0)
            {
                // With no Field entries configured, the name is the input file name with a .txt
                // extension.
                return Path.GetFileNameWithoutExtension(fileIn) + ".txt";
            }

            for (it = 0; it < NfE.Count; it++)
            {
                nf = NfE[it];
                try
                {
                    field = "";

                    nField = nf.SelectSingleNode("Name");
                    // Name is used only in error messages here and in ParseSubStr and
                    // ParsePadding. It must still be present in every Field.
                    if (nField == null || nField.InnerText.Trim().Length <= 0)
                    {
                        throw new Exception("Не задано наименование поля в настройках имени файла.");
                    }
                    name = nField.InnerText.Trim();

                    nField = nf.SelectSingleNode("Value");
                    // A literal Value takes priority over XPath. It is not trimmed, and it is not
                    // passed through SubStr or OutputFormat.
                    if (nField != null && nField.InnerText.Length > 0)
                    {
                        field = nField.InnerText;
                    }
                    else
                    {
                        nField = nf.SelectSingleNode("XPath");
                        if (nField == null || nField.InnerText.Trim().Length <= 0)
                        {
                            throw new Exception("Не задан путь к данным для поля '" + name + "'");
                        }

                        // The XPath is evaluated against pNode through nsmgr, so any namespace
                        // prefix it uses must be registered there. If several nodes match, the
                        // first is used.
                        nField = pNode.SelectSingleNode(nField.InnerText.Trim(), nsmgr);
                        if (nField == null)
                        {
                            throw new Exception("Не найден элемент данных для поля '" + name + "'");
                        }
                        string an = "";
                        XmlNodeType t = XmlNodeType.Text;
                        // Type must be an XmlNodeType name. Any valid name other than Attribute
                        // reads the element's trimmed InnerText. Attribute needs a Name attribute
                        // on the Field that gives the attribute to read.
                        XmlAttribute a = nf.Attributes["Type"];
                        if (a != null && a.Value.Trim().Length > 0)
                        {
                            if (!Enum.TryParse<XmlNodeType>(a.Value.Trim(), out t))
                            {
                                throw new Exception("Неверное значение типа для элемента '" + name + "'");
                            }
                            if (t == XmlNodeType.Attribute)
                            {
                                a = nf.Attributes["Name"];
                                if (a == null || a.Value.Trim().Length <= 0)
                                {
                                    throw new Exception("Не задано наименование атрибута для элемента '" + name + "'");
                                }
                                an = a.Value.Trim();
                            }
                        }
                        if (nField != null)
                        {
                            if (t == XmlNodeType.Attribute)
                            {
                                if (nField.Attributes[an] == null || nField.Attributes[an].Value.Trim().Length <= 0)
                                {
                                    throw new Exception("Не найдены данные для поля '" + name + "'");
                                }
                                field = nField.Attributes[an].Value.Trim();
                            }
                            else
                            {
                                field = nField.InnerText.Trim();
                            }
                        }
                        // bRequired is true, so a Const marker that is missing from the data
                        // throws instead of returning the whole value.
                        field = ParseSubStr(nf, name, true, field);

                        // Padding is applied only to XPath fields. ParsePadding can also pad the
                        // text built so far, so that this field starts at a fixed position.
                        ParsePadding(nf, name, ref field, ref fileOut);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // ParsePadding may have already padded fileOut before this append. For example,
                // with fileOut "AB", OutputFormat Index=5 PadIndex="_" Length=3 PadLeft="0", and
                // field "7", fileOut becomes "AB___" and then "AB___007".
                fileOut += field;
            }

            return fileOut;
        }
        /// <summary>
        /// Index may be negative to count from the end, and a negative Length takes characters to
        /// the left of the index. For example, on "ABCDEF", Index=-1 with Length=-3 gives "DEF".
        /// Without Index, the text is taken after the Const marker, up to ConstEnd or a length
        /// prefix.
        /// </summary>
        public static string ParseSubStr(XmlNode nf, string name, bool bRequired, string str)
        {
            XmlNode nSubStr = nf.SelectSingleNode("SubStr");
            if (nSubStr == null)
            {
                return str;
            }

            string fieldValue = str;

            // int.MaxValue is used as a marker that means to the end of the string, both for index
            // and for length.
            int index = int.MaxValue;
            int length = int.MaxValue;

            if (nSubStr.Attributes["Index"] != null && nSubStr.Attributes["Index"].Value.Trim().Length > 0)
            {
                try
                {
                    index = int.Parse(nSubStr.Attributes["Index"].Value.Trim());
                }
                catch
                {
                    throw new Exception("Значение атрибута 'Index' в поле '" + name + "' должно быть целым числом.");
                }
                if (nSubStr.Attributes["Length"] != null && nSubStr.Attributes["Length"].Value.Trim().Length > 0)
                {
                    try
                    {
                        length = int.Parse(nSubStr.Attributes["Length"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом.");
                    }
                }

                // A non-negative Index must fall inside str, or it throws. A negative Index counts
                // from the end and may go below zero, and in that case it is clamped to 0 later.
                if (index >= 0)
                {
                    if (index >= str.Length)
                    {
                        throw new Exception("Значение атрибута 'Index' в поле '" + name + "' выходит за пределы длины строки.");
                    }
                }
                else
                {
                    index = str.Length + index;
                }

                if (length > 0)
                {
                    if (index < 0) index = 0;
                    // A window that runs past the end is widened to the end. On "ABCDEF", Index=2
                    // Length=10 gives "CDEF".
                    if (index + length > str.Length) length = int.MaxValue;
                }
                else
                {
                    // Negative length: the window is moved so it ends at index, and is clamped at
                    // the start of the string.
                    if (index + length + 1 >= 0)
                    {
                        // Length=0 also takes this branch and yields an empty result. On "ABCDEF",
                        // Index=0 Length=0 gives index 1 and length 0, so the result is "".
                        index = index + length + 1;
                        length = 0 - length;
                    }
                    else
                    {
                        // A window that would start before the string is cut at its start. On
                        // "ABCDEF", Index=1 Length=-5 gives index 0 and length 2, so the result is
                        // "AB".
                        length = index + 1;
                        index = 0;
                    }
                }
                if (length < 0)
                    length = 0;
                if (index + length > str.Length)
                    length = str.Length - index;
                if (index < 0)
                    index = 0;

                if (length != int.MaxValue)
                {
                    fieldValue = str.Substring(index, length);
                }
                else
                {
                    fieldValue = str.Substring(index);
                }
            }
            else if (nSubStr.Attributes["Const"] != null && nSubStr.Attributes["Const"].Value.Trim().Length > 0)
            {
                string constName = nSubStr.Attributes["Const"].Value.Trim();

                // The first occurrence of the marker is used, and the text after it is taken.
                index = str.IndexOf(constName);
                if (index < 0)
                {
                    // With bRequired false, a missing marker returns str unchanged, and TrimEnd is
                    // skipped too.
                    if (!bRequired)
                    {
                        return str;
                    }

                    throw new Exception("Не найдена константа '" + constName + "' для поля '" + name + "'");
                }
                index += constName.Length;
                if (nSubStr.Attributes["ConstEnd"] != null && nSubStr.Attributes["ConstEnd"].Value.Trim().Length > 0)
                {
                    // ConstEnd is searched only after the Const marker, and length here holds its
                    // position, not a count. In "ID=1234;X", Const "ID=" and ConstEnd ";" give
                    // positions 3 and 7, so the result is "1234".
                    length = str.IndexOf(nSubStr.Attributes["ConstEnd"].Value.Trim(), index);
                    if (length < 0)
                    {
                        throw new Exception("Не найдена константа '" + nSubStr.Attributes["ConstEnd"].Value.Trim() + "' для поля '" + name + "'");
                    }
                    fieldValue = str.Substring(index, length - index);
                }
                else if (nSubStr.Attributes["LenLen"] != null && nSubStr.Attributes["LenLen"].Value.Trim().Length > 0)
                {
                    try
                    {
                        // LenLen is the width, in characters, of the length prefix that follows
                        // the Const marker.
                        length = int.Parse(nSubStr.Attributes["LenLen"].Value.Trim());
                        if (length <= 0)
                            throw new Exception("");
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'LenLen' в поле '" + name + "' должно быть целым числом больше 0.");
                    }
                    if (nSubStr.Attributes["TypeLen"] == null || nSubStr.Attributes["TypeLen"].Value.Trim().Length <= 0)
                    {
                        throw new Exception("Не задано значение атрибута 'TypeLen' в поле '" + name + "'");
                    }
                    TypeLen t = TypeLen.Hex;
                    try
                    {
                        t = (TypeLen)Enum.Parse(typeof(TypeLen), nSubStr.Attributes["TypeLen"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Неизвестное значение для TypeLen : " + nSubStr.Attributes["TypeLen"].Value.Trim() + " в поле '" + name + "'");
                    }

                    // A length prefix of type Hex counts bytes, so the length is doubled to get
                    // hex characters; "02" takes 4 characters.
                    string sLen = str.Substring(index, length);
                    // With Int, the prefix is read as a decimal character count. "TAG04ABCDxx"
                    // with Const "TAG" and LenLen 2 reads "04" and takes "ABCD". With Hex,
                    // "TAG02ABCDxx" reads 02 as two bytes, so it also takes "ABCD".
                    index += length;
                    byte[] len = null;
                    if (t == TypeLen.Hex)
                    {
                        len = CommonFunctions.HexStringToByteArray(sLen);
                        length = (int)CommonFunctions.ByteArrayToUint(len);
                        length *= 2;
                    }
                    else if (t == TypeLen.Int)
                    {
                        try
                        {
                            length = int.Parse(sLen);
                        }
                        catch
                        {
                            throw new Exception("Неверное значение для типа длины 'Int' : " + sLen + " в поле '" + name + "'");
                        }
                    }
                    // A prefix length past the end of str throws ArgumentOutOfRangeException.
                    fieldValue = str.Substring(index, length);
                }
                else
                {
                    fieldValue = str.Substring(index);
                }
            }
            if (nSubStr.Attributes["TrimEnd"] != null && nSubStr.Attributes["TrimEnd"].Value.Trim().Length > 0)
            {
                // The value is trimmed of whitespace, so a TrimEnd made only of spaces becomes
                // empty and is ignored. TrimEnd "F" turns "1234FFF" into "1234".
                string s1 = nSubStr.Attributes["TrimEnd"].Value.Trim();
                // The TrimEnd text is removed repeatedly, so every trailing copy is gone.
                while (fieldValue.EndsWith(s1))
                {
                    fieldValue = fieldValue.Remove(fieldValue.Length - s1.Length);
                }
            }



            return fieldValue;
        }
        /// <summary>
        /// Cuts or pads the field to Length. The Index attribute pads outStr on the right up to
        /// that position before the field is appended. An empty field that is not Required is
        /// skipped when Always=FALSE.
        /// </summary>
        public static void ParsePadding(XmlNode nf, string name, ref string sfield, ref string outStr)
        {
            XmlNode nPad = nf.SelectSingleNode("OutputFormat");
            if (nPad != null)
            {
                // Required defaults to true and becomes false only when its text is FALSE, in any
                // case.
                bool required = true;

                XmlNode r = nf.SelectSingleNode("Required");
                if (r != null && r.InnerText.Trim().ToUpper() == "FALSE")
                {
                    required = false;
                }
                // An empty optional field is skipped only when Always is explicitly FALSE.
                // Skipping leaves both strings unchanged, and the caller still appends the empty
                // field.
                if (!required && sfield.Length <= 0)
                {
                    if (nPad.Attributes["Always"] != null && nPad.Attributes["Always"].Value.Trim().ToUpper() == "FALSE")
                        return;
                }
                // A missing, zero or negative Length leaves the field as it is.
                int padLength = -1;
                if (nPad.Attributes["Length"] != null && nPad.Attributes["Length"].Value.Trim().Length > 0)
                {
                    try
                    {
                        padLength = int.Parse(nPad.Attributes["Length"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом больше 0.");
                    }
                }
                if (padLength > 0)
                {
                    if (sfield.Length > padLength)
                    {
                        // A longer field is cut on the right, keeping its first padLength
                        // characters. "123456" with Length=4 gives "1234".
                        sfield = sfield.Remove(padLength);
                    }
                    else
                    {
                        // PadLeft takes priority over PadRight, and only the first character of
                        // the attribute is used. The value is not trimmed, so a single space works
                        // as padding. With neither attribute, a short field stays short.
                        if (nPad.Attributes["PadLeft"] != null && nPad.Attributes["PadLeft"].Value.Length > 0)
                        {
                            sfield = sfield.PadLeft(padLength, nPad.Attributes["PadLeft"].Value[0]);
                        }
                        else if (nPad.Attributes["PadRight"] != null && nPad.Attributes["PadRight"].Value.Length > 0)
                        {
                            sfield = sfield.PadRight(padLength, nPad.Attributes["PadRight"].Value[0]);
                        }
                    }
                }
                // padLength is reused for Index, which is the position in outStr where this field
                // should start.
                padLength = -1;
                if (nPad.Attributes["Index"] != null && nPad.Attributes["Index"].Value.Trim().Length > 0)
                {
                    try
                    {
                        padLength = int.Parse(nPad.Attributes["Index"].Value.Trim());
                    }
                    catch
                    {
                        throw new Exception("Значение атрибута 'Index' в поле '" + name + "' должно быть целым числом больше 0.");
                    }
                }

                if (padLength > 0)
                {
                    // If outStr already reaches or passes Index, it is left unchanged and the
                    // field is appended with no cut.
                    if (outStr.Length < padLength)
                    {
                        if (nPad.Attributes["PadIndex"] != null && nPad.Attributes["PadIndex"].Value.Length > 0)
                        {
                            outStr = outStr.PadRight(padLength, nPad.Attributes["PadIndex"].Value[0]);
                        }
                        else
                        {
                            // Without PadIndex, spaces fill the gap.
                            outStr = outStr.PadRight(padLength, ' ');
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Formats flen as a length field. Hex gives 8 digits, or 4 when Length is below 8. The
        /// result is padded with zeros on the left to Length. LenOut=BYTES turns the hex into raw
        /// characters using code page 1251.
        /// </summary>
        public static string ParseLength(XmlNode node, XmlNode nc, XmlNode nf, int flen, string name)
        {
            if (node.Attributes["Type"] == null || node.Attributes["Type"].Value.Trim().Length <= 0)
            {
                throw new Exception("Не задано значение атрибута 'Type' в поле '" + name + "'");
            }
            TypeLen t = TypeLen.Hex;
            try
            {
                t = (TypeLen)Enum.Parse(typeof(TypeLen), node.Attributes["Type"].Value.Trim());
            }
            catch
            {
                throw new Exception("Неизвестное значение для Type : " + node.Attributes["Type"].Value.Trim() + " в поле '" + name + "'");
            }
            string slen = "";
            int len = 0;
            byte[] blen = null;

            len = 0;
            if (t == TypeLen.Hex)
            {
                // Hex starts as a four-byte big-endian value, so 300 gives "0000012C".
                blen = CommonFunctions.UintToByteArray((uint)flen);
                slen = CommonFunctions.ByteArrayToHexString(blen);
            }
            else if (t == TypeLen.Int)
            {
                // Int gives the plain decimal text, so 300 gives "300".
                slen = flen + "";
            }

            if (node.Attributes["Length"] != null && node.Attributes["Length"].Value.Trim().Length > 0)
            {
                try
                {
                    len = int.Parse(node.Attributes["Length"].Value.Trim());
                }
                catch
                {
                    throw new Exception("Значение атрибута 'Length' в поле '" + name + "' должно быть целым числом больше 0.");
                }
            }
            if (len > 0)
            {
                // A Hex Length below 8 switches to two bytes, keeping only the low 16 bits. 300
                // with Length=6 gives "012C" and then "00012C", while 70000 gives "1170". PadLeft
                // never shortens, so Length=2 still gives "012C".
                if (t == TypeLen.Hex && len < 8)
                {
                    blen = CommonFunctions.UshortToByteArray((ushort)flen);
                    slen = CommonFunctions.ByteArrayToHexString(blen);
                }
                slen = slen.PadLeft(len, '0');
            }

            if (node.Attributes["LenOut"] != null && node.Attributes["LenOut"].Value.Trim().ToUpper() == "BYTES")
            {
                // The text is read as hex even for Int, so Int "0300" becomes the bytes 03 00. An
                // odd digit count, such as Int "300" or Hex with Length=5, throws here.
                blen = CommonFunctions.HexStringToByteArray(slen);
                slen = Encoding.GetEncoding(1251).GetString(blen);
            }

            return slen;
        }
        /// <summary>
        /// Appends a Luhn check digit: every second digit from the right is doubled, with 9 taken
        /// off when the result is above 9. For example "7992739871" gives "79927398713". Any
        /// non-digit character throws.
        /// </summary>
        public static string CreateNumberA(string str)
        {
            // n has one extra slot for the check digit. That slot stays 0 until it is set below.
            int n = str.Length + 1;

            int[] s = new int[n];

            for (int i = 0; i < n - 1; i++)
            {
                // Each character is parsed on its own. Any non-digit throws FormatException, and
                // an empty string gives "0".
                s[i] = int.Parse(str.Substring(i, 1));
            }

            int Q = 0;
            // Starting with b true doubles the rightmost payload digit, because the check digit
            // will sit to its right.
            bool b = true;
            for (int i = n - 2; i >= 0; i--)
            {
                int h;
                if (b)
                {
                    h = s[i];
                    h *= 2;
                    if (h > 9)
                    {
                        h -= 9;
                    }
                    Q += h;
                }
                else
                {
                    Q += s[i];
                }
                b = !b;
            }

            // For "7992739871", the digit sum is 67, so m is 7 and the check digit is 3.
            int m = Q % 10;

            if (m > 0)
            {
                // When the sum is already a multiple of 10, the appended digit is left at 0.
                s[n - 1] = 10 - m;
            }

            string result = "";

            for (int i = 0; i < n; i++)
            {
                // Each value is a single digit, so the result is the input followed by the check
                // digit.
                result += s[i].ToString();
            }

            return result;
        }
    }
}
