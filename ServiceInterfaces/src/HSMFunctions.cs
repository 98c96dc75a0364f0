/*
 * Reads the PIN, PINLEN, PEK002, PAN and IDXLMK entries from a key-value dictionary. Each reader
 * throws an Exception with a short message when its key is absent or its value is malformed or out
 * of range, and otherwise returns the value, trimmed where the code trims it. xorPIN combines a
 * PIN and a PAN into a 16-hex-digit PIN block with the ISO 9564 format 0 layout.
 */
using System;
using System.Collections.Generic;

namespace ServiceInterfaces
{
    public class HSMFunctions
    {


        public static string GetPin(Dictionary<string, string> addData)
        {
            if (!addData.ContainsKey("PIN"))
            {
                throw new Exception("Не задан PIN");
            }
            // The value is trimmed before the checks, so " 1234 " is returned as "1234". An empty
            // string passes the digit loop but fails the length check.
            string pin = addData["PIN"].Trim();
            foreach (char c in pin)
            {
                if (!char.IsDigit(c))
                {
                    throw new Exception("Неверно задан PIN");
                }
            }
            // Only PINs of 4 to 12 digits are accepted.
            if (pin.Length < 4 || pin.Length > 12)
            {
                throw new Exception("Неверно задан PIN");
            } 
            return pin;
        }


        public static int GetPinLength(Dictionary<string, string> addData)
        {
            if (!addData.ContainsKey("PINLEN"))
            {
                throw new Exception("Не задан PINLEN");
            }
            int pinLen = -1;

            // int.TryParse accepts surrounding whitespace and a sign, but the range check below
            // still rejects anything outside 4 to 12.
            if (!int.TryParse(addData["PINLEN"], out pinLen))
            {
                throw new Exception("Неверно задан PINLEN : " + addData["PINLEN"]);
            }
            if (pinLen < 4 || pinLen > 12)
            {
                throw new Exception("Неверно задан PINLEN : " + addData["PINLEN"]);
            } 
            return pinLen;
        }

        public static string GetPek2(Dictionary<string, string> addData)
        {
            if (!addData.ContainsKey("PEK002"))
            {
                throw new Exception("Не задан PEK002");
            }
            // Only the trimmed length of 32 characters is checked. The characters themselves are
            // not validated.
            if (addData["PEK002"].Trim().Length != 32)
            {
                throw new Exception("Неверная длина PEK002");
            }
            return addData["PEK002"].Trim();
        }

        /// <summary>
        /// Метод проверяет на валидность PAN и возвращает его
        /// Если найден символ 'f', то проверка ведется перед ним
        /// </summary>
        /// <param name="addData"></param>
        /// <returns></returns>
        public static string GetPan(Dictionary<string, string> addData)
        {
            if (!addData.ContainsKey("PAN"))
            {
                throw new Exception("Не задан PAN");
            }

            string pan = addData["PAN"].Trim();
            int posF = pan.IndexOf("F", StringComparison.InvariantCultureIgnoreCase);
            if (posF >= 0)
            {
                // Everything from the first F or f onward is dropped before validation. For
                // example, "4000001234567899FFF" becomes "4000001234567899". A PAN that starts
                // with F becomes empty and is rejected below.
                pan = pan.Substring(0, posF);
            }
            foreach (char c in pan)
            {
                if (!char.IsDigit(c))
                {
                    throw new Exception("Неверно задан PAN : " + pan);
                }
            }
            // минимальную длину в самом начале!!!!
            if (pan.Length <= 0 || pan.Length < 12 || pan.Length > 19)
            {
                // Thrown for any length outside 12 to 19 digits, including the empty case.
                throw new Exception("Неверно задан PAN : " + pan);
            }

            return pan;
        }

        public static int GetIdxLMK(Dictionary<string, string> addData)
        {
            
            if (!addData.ContainsKey("IDXLMK"))
            {
                throw new Exception("Не задан IDXLMK");
            }
            int idxLMK = -1;

            if (!int.TryParse(addData["IDXLMK"], out idxLMK))
            {
                throw new Exception("Неверно задан IDXLMK : " + addData["IDXLMK"]);
            }
            // Any whole number from 1 up is accepted; there is no upper bound.
            if (idxLMK < 1)
            {
                throw new Exception("Неверно задан IDXLMK : " + addData["IDXLMK"]);
            } 
            return idxLMK;

        }


        //-----------------------------------------------------
        // будем заполнять PIN всегда 12-тью символами, а потом накладывать маску PIN BLOCK
        // в середину массива писать длину piEN
        //-----------------------------------------------------
        public static string xorPIN(string pin, string pan)
        {
            // берем только 12 правых цифр PAN

            string pinBlock = "0" + pin.Length.ToString("X") + pin;
            // Builds "0", then the PIN length as one hex digit, then the PIN, padded with F to 16
            // characters. PIN "1234" gives "041234FFFFFFFFFF", and a 12-digit PIN uses C as its
            // length digit.
            pinBlock = pinBlock.PadRight(16, 'F');

            // Takes the 12 digits that end just before the last PAN digit, so pan needs at least
            // 13 characters. "4000001234567899" gives "000123456789", which is padded on the left
            // to "0000000123456789".
            string pan12 = pan.Substring(pan.Length - 13, 12);// Rihgt(12)
            pan12 = pan12.PadLeft(16, '0');
                        

            // XOR 
            byte[] dataPinBlock = CommonFunctions.HexStringToByteArray(pinBlock);
            byte[] dataPan12 = CommonFunctions.HexStringToByteArray(pan12);

         
            // XORs the two 8-byte arrays pairwise. With the example values above the result bytes
            // are 04 12 34 FE DC BA 98 76.
            for (int i = 0; i < 8; i++)
            {
                dataPinBlock[i] = (byte)(dataPinBlock[i] ^ dataPan12[i]);
            }

            return CommonFunctions.ByteArrayToHexString(dataPinBlock);
        }

    }
}
