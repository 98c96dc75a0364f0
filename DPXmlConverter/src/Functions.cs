/*
 * Static helpers convert between hex strings, byte arrays and one-char-per-byte strings, pack and
 * unpack big-endian integers, encode lengths for TLV and DGI records, and search BER-TLV data for
 * a tag. The TLV search parses each tag and length by hand, uses HexStringToByteArray and
 * ByteArrayToHexString to compare multi-byte tags, and calls itself on constructed tags. The
 * methods keep no state, so their call order never matters. Most report bad input by throwing,
 * while the TLV search returns null on malformed or missing data.
 */
using System;
using System.Text;


namespace DPXmlConverter
{
    class Functions
    {
        /* Преобразовать строку Hex в массив байт */
        public static byte[] HexStringToByteArray(string HexString)
        {
            // Spaces are stripped before parsing, so "0A 1F" becomes "0A1F" and yields {0x0A,
            // 0x1F}; any other separator reaches Convert.ToByte and makes it throw.
            string hex = HexString.Trim();
            hex = hex.Replace(" ", "");
            int count = hex.Length / 2;
            // Without this check the integer division above would silently drop the last digit of
            // an odd-length string.
            if ((hex.Length & 1) == 1)
                throw new System.FormatException("Строка должна быть четной");
            byte[] byteArray = new byte[count]; 
            for (int i = 0; i < count; i++)
                byteArray[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return byteArray;
        }

        /* Преобразовать массив байт в строку Hex */
        public static string ByteArrayToHexString(byte[] hex)
        {
            // A null array is passed on with length 0, so the overload below returns an empty
            // string instead of throwing.
            return ByteArrayToHexString(hex, 0, hex == null ? 0 : hex.Length);
        }
        public static string ByteArrayToHexString(byte[] hex, int offset, int len)
        {
            StringBuilder Result = new StringBuilder("");
            if (hex == null)
                return Result.ToString();
            // The whole window is checked up front; each byte then becomes two upper-case hex
            // digits, so 3 bytes give 6 characters.
            if (offset < 0 || len < 0 || offset + len > hex.Length)
                throw new ArgumentOutOfRangeException("Position is out of range");
            for (int i = 0; i < len; i++)
                Result.AppendFormat("{0:X2}", hex[offset + i]);
            return Result.ToString();
        }

        /* Преобразование строки в массив байт */
        public static byte[] StringToByteArray(string s)
        {
            int Len = s.Length;
            byte[] data = new byte[Len];
            for (int i = 0; i < Len; i++)
                data[i] = (byte)s[i];
            return data;
        }

        /* Преобразовать массив битов в строку (ASCII) */
        public static string ByteArrayToString(byte[] arr)
        {
            // Each byte becomes the char with the same code, so {0x41, 0x42} gives "AB"; unlike
            // the hex overload, a null array throws here.
            return ByteArrayToString(arr, 0, arr.Length);
        }
        public static string ByteArrayToString(byte[] arr, int offset, int len)
        {
            string Result = "";
            // No range check is made here; a window past the end of arr throws from the array
            // access.
            for (int i = 0; i < len; i++)
                Result += (char)arr[offset+i];
            return Result;
        }

        /* Преобразование длины в COS формат тэга */
        public static string ConvertLengthToTlvFormat(int length)
        {
            string strLength = "";
            // Short form up to 0x7F, otherwise a prefix 0x81–0x83 giving the count of following
            // length bytes: 200 gives "81C8" and 300 gives "82012C"; lengths above 0xFFFFFF fall
            // through and return an empty string.
            if(length <= 0x7F)
            {
                strLength = length.ToString("X02");
            }
            else if (length <= 0xFF)
            {
                strLength = "81" + length.ToString("X02");
            }
            else if (length <= 0xFFFF)
            {
                strLength = "82" + length.ToString("X04");
            }
            else if (length <= 0xFFFFFF)
            {
                strLength = "83" + length.ToString("X06");
            }

            return strLength;
        }

        /* Преобразование длины в формат для DGI */
        public static string ConvertLengthToDgiFormat(int length)
        {
            string strLength = "";
            // Up to 0xFE the length is one byte; beyond that the marker FF is followed by two
            // bytes, so 255 gives "FF00FF"; anything above 0xFFFF throws.
            if (length <= 0xfe)
            {
                strLength = length.ToString("X02");
            }
            else if (length <= 0xffff)
            {
                strLength = "FF" + length.ToString("X04");
            }
            else
                throw new Exception("Неверная длина DGI : " + length);
            return strLength;
        }

        /* Получить значение тэга (рекурсивная функция) */
        public static byte[] TLV_GetValue(byte[] TLV, int Offset, int Len, string sTag)
        {
            byte[] TagName = HexStringToByteArray(sTag);
            // Len turns from a count into an exclusive end index clamped to the array, so the scan
            // never reads past TLV even if the caller's window is too long.
            Len += Offset;
            if (Len > TLV.Length) Len = TLV.Length;
            int index = Offset;
            while (index < Len)
            {
                // A zero byte where a tag should start ends the whole search with null.
                if (TLV[index] == 0) return null;

                // Определить длину тэга
                int LenTag = 1;
                // Low five bits all set mark a multi-byte tag: each later byte with bit 0x80 set
                // continues it and the first byte without it ends it, so 9F 02 is a two-byte tag
                // and 9F 81 01 a three-byte tag.
                if ((TLV[index] & 0x1F) == 0x1F)
                {
                    LenTag = 2;
                    while (index + LenTag - 1 < Len)
                    {
                        if ((TLV[index + LenTag - 1] & 0x80) == 0) break;
                        LenTag++;
                    }
                }

                // Определить длину TLV объекта
                if (index + LenTag >= Len) return null;
                int LenValue, IndexValue = index + LenTag;
                if ((TLV[IndexValue] & 0x80) == 0)
                {
                    // Нормальная запись - длина помещается в один байт
                    LenValue = TLV[IndexValue];
                    IndexValue++;
                }
                else
                {
                    // Запись нескольких байт в длине
                    // Формат записи : [0x81 - 1 байт записи длины]
                    //                 [0x82 - 2 байта записи длины]
                    //                 [0x83 - 3 байта записи длины]
                    //                 [0x84 - 4 байта записи длины]
                    int LenTemp = TLV[IndexValue] & 0x7F;
                    // Long form: the low 7 bits count the length bytes that follow, so 82 01 2C
                    // decodes to 0x012C = 300; more than four bytes, or bytes running past the
                    // end, abort with null.
                    if (LenTemp > 4) return null;
                    if (IndexValue + 1 + LenTemp > Len) return null;

                    int InI = 0;
                    LenValue = 0;
                    while (InI < LenTemp)
                    {
                        LenValue = LenValue << 8;
                        LenValue += (TLV[IndexValue + 1 + InI] & 0xff);
                        InI++;
                    }
                    IndexValue = IndexValue + 1 + LenTemp;
                }
                // A four-byte length can shift into a negative int, and any length beyond the
                // remaining window is rejected, so the Array.Copy below stays in bounds.
                if (LenValue < 0 || LenValue > Len - IndexValue) return null;

                // Проверить имя тэга
                if (TagName.Length == LenTag && TagName[0] == TLV[index])
                    if (LenTag == 1 || ByteArrayToHexString(TagName) == ByteArrayToHexString(TLV, index, LenTag))
                    {
                        // A match needs equal tag length and equal first byte, with multi-byte
                        // tags then compared as hex strings; the value is copied into a new array.
                        byte[] VAL = new byte[LenValue];
                        Array.Copy(TLV, IndexValue, VAL, 0, LenValue);
                        return VAL;
                    }

                // Если тэг TLV сложный - проверить в нем наличие необходимых данных
                if ((TLV[index] & 0x20) != 0)
                {
                    // Bit 0x20 of the first tag byte marks a constructed object whose value is
                    // searched recursively; since the current tag is tested first, the first match
                    // in depth-first order wins.
                    byte[] VAL = TLV_GetValue(TLV, IndexValue, LenValue, sTag);
                    if (VAL != null)
                        return VAL;
                }

                // Получить смещение на следующий TAG
                index = IndexValue + LenValue;
            }

            return null;
        }

        /* Преобразование числа в массив байт */
        public static byte[] UintToByteArray(uint value)
        {
            // Big-endian: the lowest byte goes to the last slot and the loop stops once the rest
            // fits in a byte, leaving the zeroed leading slots; 0x1234 gives {0x00, 0x00, 0x12,
            // 0x34}.
            byte[] result = new byte[4];
            for (int n = 3; n >= 0; n--)
            {
                result[n] = (byte)(value % 0x100);
                if (value < 0x100) break;
                value = value / 0x100;
            }
            return result;
        }

        /* Преобразование ushort в массив байт */
        public static byte[] UshortToByteArray(ushort value)
        {
            byte[] result = new byte[2];
            for (int n = 1; n >= 0; n--)
            {
                result[n] = (byte)(value % 0x100);
                if (value < 0x100) break;
                value = (ushort)(value / 0x100);
            }
            return result;
        }

        /* Преобразовать массив байт в число (обрабатывается первые 4 байта)*/
        public static uint ByteArrayToUint(byte[] data, uint startPosition, uint length)
        {
            if (data == null) throw new System.ArgumentNullException("data");
            // One to four bytes are read big-endian, so the result always fits a uint; {0x01,
            // 0x02} from position 0 with length 2 gives 258.
            if (length == 0 || length > 4) throw new System.ArgumentOutOfRangeException("length");
            if (data.Length < startPosition + length) throw new System.ArgumentOutOfRangeException("data.Length");

            uint result = 0;
            for (int i = 0; i < length; i++)
                result = result * 0x100 + (uint)data[startPosition + i];

            return result;
        }
        public static uint ByteArrayToUint(byte[] data)
        {
            // Only the first four bytes are used; an empty array gives length 0 and throws.
            return ByteArrayToUint(data, 0, (uint)(data.Length > 4 ? 4 : data.Length));
        }
        public static uint ByteArrayToUint(byte[] data, bool reverse)
        {
            if (!reverse)
                return ByteArrayToUint(data, 0, (uint)(data.Length > 4 ? 4 : data.Length));
            else
            {
                // The copy leaves the caller's array unchanged; after reversing, the bytes read
                // are the original's last four in reverse order, so {0x34, 0x12} gives 0x1234.
                byte[] dataRev = new byte[data.Length];
                System.Array.Copy(data, dataRev, data.Length);
                System.Array.Reverse(dataRev);
                return ByteArrayToUint(dataRev, 0, (uint)(dataRev.Length > 4 ? 4 : dataRev.Length));
            }
        }

        /* Перевести массив в формат ushort */
        public static uint ByteArrayToUshort(byte[] data)
        {
            if (data == null) throw new System.ArgumentNullException("data");

            // Exactly one or two bytes are accepted and read big-endian, so {0x01, 0x00} gives
            // 256; the ushort is widened to uint on return.
            if ((data.Length <= 0) || (data.Length > 2)) throw new System.ArgumentOutOfRangeException("data.Length");

            ushort result = 0;

            for (int i = 0; i < data.Length; i++)
                result = (ushort)(result * 0x100 + (ushort)data[i]);

            return result;
        }

        /* Функция для проверки строки на формат = Hex */
        public static void CheckHex(string tag, string name)
        {
            // An empty string passes both checks; otherwise the length must be even and each char
            // a hex digit of either case, with name quoted in the error text.
            if ((tag.Length % 2) != 0)
                throw new Exception("Неверная длина тэга в поле '" + name + "'");
            foreach (char c in tag)
                if (!Uri.IsHexDigit(c))
                    throw new Exception("Тэг в поле '" + name + "' должен быть в формате Hex");
        }
    }
}
