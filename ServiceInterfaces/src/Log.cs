/*
 * Appends timestamped lines to text logs. The first two overloads write to Logs\yyyyMMdd.log under
 * the executing assembly's directory, starting a new file each calendar day; the third writes to a
 * file the caller names. Each call opens the file in append mode with Windows-1251 encoding,
 * writes one line and closes it, all inside one static lock, so writers in the same process do not
 * interleave. Failures never reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace ServiceInterfaces
{
    /// <summary>
    /// Summary description for Log.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// One lock object is shared by all three overloads, so they serialize against each other
        /// as well as against themselves.
        /// </summary>
        private static object objLock = new object();

        /// <summary>
        /// All members are static, so this instance constructor has nothing to set up.
        /// </summary>
        public Log()
        {
        }

        #region static методы записи в лог
        /// <summary>
        /// записываем строку в текущий лог файл в текущим каталоге
        /// </summary>
        public static void WriteLog(string textError)
        {
            // я так полагаю что нужна блокировка - то есть нельзя будет писать одновременно что либо (если записать принято)
            lock (objLock)
            {
                StreamWriter tw =null;
                
                string tTemp;
                DateTime dtNow = DateTime.Now;
                string path;

                try
                {
                    path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (path[path.Length - 1] != '\\')
                    {
                        path += "\\";
                    }

                    path += "Logs";
                    // Creates the Logs folder on first use. The call does nothing when the folder
                    // already exists.
                    Directory.CreateDirectory(path);
                    path += "\\";
                    // The date part of the file name comes from the same DateTime.Now value as the
                    // line's timestamp, so the line lands in the file of its own day.
                    path += dtNow.ToString("yyyyMMdd");
                    path += ".log";
                    // Appending means lines from every run of the day accumulate in one file.
                    tw = new StreamWriter(path, true, Encoding.GetEncoding("Windows-1251"));
                    tTemp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
                    tTemp += " ";
                    tTemp += textError;
                    tw.WriteLine(tTemp);

                }
                catch (Exception exc)
                {
                    // If the failure happened after the file opened, the exception message is
                    // written into the same file. If opening itself failed, tw is null and the
                    // error is silently dropped.
                    if (tw != null)
                    {
                        tTemp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
                        tTemp += " ";
                        tTemp += exc.Message;
                        tw.WriteLine(tTemp);                        
                    }             
                }
                finally
                {
                    // Closing here flushes the line whether or not an exception occurred.
                    if (tw != null)
                    {
                        tw.Close();
                        tw = null;
                    }                    
                }

            }
        }

        public static void WriteLog(string textError, bool date)
        {
            // я так полагаю что нужна блокировка - то есть нельзя будет писать одновременно что либо (если записать принято)
            lock (objLock)
            {
                StreamWriter tw = null;

                string tTemp;
                DateTime dtNow = DateTime.Now;
                string path;

                try
                {
                    path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (path[path.Length - 1] != '\\')
                    {
                        path += "\\";
                    }

                    path += "Logs";
                    Directory.CreateDirectory(path);
                    path += "\\";
                    path += dtNow.ToString("yyyyMMdd");
                    path += ".log";
                    tw = new StreamWriter(path, true, Encoding.GetEncoding("Windows-1251"));
                    tTemp = "";
                    // With date set to false the text is written with no timestamp prefix. An
                    // error line from the catch below still gets one.
                    if (date)
                    {
                        tTemp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
                        tTemp += " ";
                    }
                    tTemp += textError;
                    tw.WriteLine(tTemp);

                }
                catch (Exception exc)
                {
                    if (tw != null)
                    {
                        tTemp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
                        tTemp += " ";
                        tTemp += exc.Message;
                        tw.WriteLine(tTemp);
                    }
                }
                finally
                {
                    if (tw != null)
                    {
                        tw.Close();
                        tw = null;
                    }
                }

            }

        }

        /// <summary>
        /// записываем в лог файл - переданный parnaeq
        /// </summary>
        public static void WriteLog(string sFileName, string textError)
        {
            lock (objLock)
            {
                StreamWriter tw = null;

                string tTemp;
                DateTime dtNow = DateTime.Now;


                try
                {
                    // The caller's path is used as given, with no Logs folder or date in the name,
                    // and the directory is not created when it is missing.
                    tw = new StreamWriter(sFileName, true, Encoding.GetEncoding("Windows-1251"));
                    tTemp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
                    tTemp += " ";
                    tTemp += textError;
                    tw.WriteLine(tTemp);


                }
                catch (Exception exc)
                {
                    if (tw != null)
                    {
                        tTemp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
                        tTemp += " ";
                        tTemp += exc.Message;
                        tw.WriteLine(tTemp);
                    }
                }
                finally
                {
                    if (tw != null)
                    {
                        tw.Close();
                        tw = null;
                    }
                }

            }            

        }
        #endregion
    }
}
