/*
 * Converts strings to and from hex-encoded TripleDES ciphertext using the fixed key and IV held in
 * the static fields. EncryptString writes the text as a single line through a CryptoStream into
 * memory and hex-encodes the result. DecryptString reverses this and reads back only the first
 * line, which drops the line break added during encryption.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using ServiceInterfaces;

namespace DataValidate
{
    public class CryptoSettings
    {
        /// <summary>
        /// Sixteen bytes, a key length TripleDES accepts. Both string methods share it.
        /// </summary>
        private static byte[] desKey = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10 };
        /// <summary>
        /// Eight bytes, matching the TripleDES block size that the IV must have.
        /// </summary>
        private static byte[] desIV = { 0x00, 0x00, 0x00, 0x08, 0x80, 0x00, 0x00, 0x00 };

        public static String EncryptString(String Data)
        {
            byte[] d = EncryptTextToBytes(Data, desKey, desIV);
            return CommonFunctions.ByteArrayToHexString(d);
        }

        public static String DecryptString(String Data)
        {
            byte[] d = null;
            // Any failure in hex parsing or decryption, such as bad padding from corrupted input,
            // yields an empty string instead of an exception.
            try
            {
                d = CommonFunctions.HexStringToByteArray(Data);
                return DecryptTextFromBytes(d, desKey, desIV);
            }
            catch
            {
                return "";
            }
        }


        public static byte[] EncryptTextToBytes(String Data, byte[] Key, byte[] IV)
        {

            byte[] Result = null;
            MemoryStream msEncrypt = new MemoryStream();
            TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();
            CryptoStream csEncrypt = new CryptoStream(msEncrypt, tdesProvider.CreateEncryptor(Key, IV), CryptoStreamMode.Write);
            StreamWriter txtWriter = new StreamWriter(csEncrypt);

            try
            {
                // WriteLine appends a line break, so the plaintext is longer than Data.
                txtWriter.WriteLine(Data);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Closing the CryptoStream flushes the final padded block into the MemoryStream.
                // ToArray still works on a closed MemoryStream.
                txtWriter.Close();
                csEncrypt.Close();
                msEncrypt.Close();
            }


            Result = msEncrypt.ToArray();

            return Result;
        }


        public static String DecryptTextFromBytes(byte[] data, byte[] Key, byte[] IV)
        {


            MemoryStream msDecrypt = new MemoryStream(data);
            TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, tdesProvider.CreateDecryptor(Key, IV), CryptoStreamMode.Read);
            StreamReader txtReader = new StreamReader(csDecrypt);

            String Result = null;

            try
            {
                // Only the first line comes back, so a Data string that contains a line break is
                // returned cut short.
                Result = txtReader.ReadLine();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                txtReader.Close();
                csDecrypt.Close();
                msDecrypt.Close();
            }

            return Result;
        }


    }
}
