/*
 * Keeps a countdown in an existing file beside the executing assembly, at a caller-chosen offset.
 * The record there is a 4-byte length followed by the encrypted text of prefix plus count as hex.
 * SetData writes the record, and CheckData verifies it, decrements it and rewrites it in place.
 * Both return 0 on success, or 1 with the exception message in errMessage.
 */
using System;
using System.IO;
using System.Reflection;
using ServiceInterfaces;

namespace DataValidate
{    
    public class DValid : IDataValidate
    {
        public UInt32 SetData(String name, String prefix, UInt32 pos, UInt32 count, out String errMessage)
        {
            errMessage = "";
            try
            {
                FileStream fs = null;

                try
                {
                    // The name is resolved against the assembly's directory, not the working
                    // directory. FileMode.Open makes a missing file an error.
                    String un = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (un[un.Length - 1] != '\\')
                        un += "\\";
                    un += name;

                    fs = File.Open(un, FileMode.Open, FileAccess.ReadWrite);
                    fs.Position = (Int64)pos;
                    String data = "";

                    byte[] b = CommonFunctions.UintToByteArray(count);
                    data = CryptoSettings.EncryptString(prefix + CommonFunctions.ByteArrayToHexString(b));
                    byte[] b1 = CommonFunctions.HexStringToByteArray(data);
                    // The length is stored first because it varies with the prefix. CheckData
                    // accepts at most 64, and since padding always adds bytes, the prefix, eight
                    // digits and line break must total at most 63 bytes.
                    byte[] b2 = CommonFunctions.UintToByteArray((UInt32)b1.Length);
                    byte[] b3 = new byte[b2.Length + b1.Length];
                    Array.Copy(b2, 0, b3, 0, b2.Length);
                    Array.Copy(b1, 0, b3, b2.Length, b1.Length);
                    fs.Write(b3, 0, b3.Length);
                    fs.Flush();
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    if(fs != null)
                    {
                        fs.Close();
                        fs = null;
                    }
                }
            }
            catch (Exception e)
            {
                errMessage = e.Message;
                return 1;
            }
            return 0;
        }
        public UInt32 CheckData(String name, String prefix, UInt32 pos, out String errMessage)
        {
            errMessage = "";
            try
            {
                FileStream fs = null;

                try
                {
                    String un = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (un[un.Length - 1] != '\\')
                        un += "\\";
                    un += name;

                    fs = File.Open(un, FileMode.Open, FileAccess.ReadWrite);
                    fs.Position = (Int64)pos;

                    byte[] b = new byte[4];
                    fs.Read(b, 0, 4);
                    int n = (int)CommonFunctions.ByteArrayToUint(b);

                    // Rejects a corrupted length before it can size the buffer.
                    if (n < 0 || n > 64)
                       throw new Exception("Неверный формат длины заголовка.");                    

                    b = new byte[n];
                    fs.Read(b, 0, n);
                    String data = "";
                    data = CommonFunctions.ByteArrayToHexString(b);
                    // A decryption failure gives an empty string here, which fails the prefix
                    // check for any non-empty prefix.
                    data = CryptoSettings.DecryptString(data);
                    if(!data.StartsWith(prefix))
                        throw new Exception("Неверный формат заголовка.");

                    // Ensures the Substring below has all eight hex digits of the counter.
                    if (data.Length < prefix.Length + 8)
                        throw new Exception("Неверная длина заголовка.");

                    data = data.Substring(prefix.Length, 8);
                    b = CommonFunctions.HexStringToByteArray(data);
                    n = (int)CommonFunctions.ByteArrayToUint(b);
                    // Example: a stored count of 3 becomes 2 and the call succeeds. After three
                    // calls the stored 0 becomes -1, the exception is raised, and nothing is
                    // written back.
                    n--;
                    if (n < 0)
                        throw new Exception("Лимит исчерпан.");

                    b = CommonFunctions.UintToByteArray((UInt32)n);
                    data = CryptoSettings.EncryptString(prefix + CommonFunctions.ByteArrayToHexString(b));
                    byte[] b1 = CommonFunctions.HexStringToByteArray(data);
                    b = CommonFunctions.UintToByteArray((UInt32)b1.Length);
                    byte[] b2 = new byte[b.Length + b1.Length];
                    Array.Copy(b, 0, b2, 0, b.Length);
                    Array.Copy(b1, 0, b2, b.Length, b1.Length);
                    // The reads moved the position past the record, so it is reset. The new
                    // plaintext has the same length as the old one, so the rewritten record covers
                    // exactly the same bytes.
                    fs.Position = (Int64)pos;
                    fs.Write(b2, 0, b2.Length);
                    fs.Flush();
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs = null;
                    }
                }
            }
            catch (Exception e)
            {
                errMessage = "Проверка запуска : " + e.Message;
                return 1;
            }
            return 0;
        }
    }
}
