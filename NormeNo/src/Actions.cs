/*
 * Runs host-requested actions and, before a root file is opened, repairs an XML file that lacks a
 * single root element. Run dispatches on the action name and maps the outcome to a result code.
 * For BEFOREOPENROOT it calls LoadXml, which parses the file and, on a root-related failure,
 * rewrites it wrapped in an XMLData element.
 */
using System;
using System.Text;
using System.Xml;
using ServiceInterfaces;
using System.IO;

namespace NormeNo
{
  public class Actions:IAdditionalActions
  {
      /// <summary>
      /// Result codes returned by Run: OK when an action completes, DONE for EditSettings, ERR when
      /// an exception reaches Run.
      /// </summary>
      private const uint TY_RESULT_OK = 0;
      private const uint TY_RESULT_DONE = 1;
      private const uint TY_RESULT_ERR = 2;

      public uint Run(string action, string sdata, XmlNode nodeData, XmlNode nodeSettings, object inputConvert, object fFormat, out object data, out string errMessage)
      {
          data = null; errMessage = "";
          uint ret = TY_RESULT_OK;
          try
          {
              switch (action)
              {
                  case "EditSettings": { ret = TY_RESULT_DONE; break; }
                  case "BEFOREOPENROOT": { LoadXml(sdata); break; }
                  // Unknown actions throw, so Run reports ERR with this message instead of
                  // returning OK.
                  default: throw new Exception("Действие '" + action + "' не реализовано");
              }

          }
          catch (Exception Ex)
          {
              // An exception turns OK into ERR, and its message is used only if no message was set
              // earlier.
              if (ret == TY_RESULT_OK) ret = TY_RESULT_ERR;
              if (errMessage.Length <= 0) errMessage = Ex.Message;

          }
          return ret;
      }

      private void LoadXml(string sdata)
      {
          try
          {
              XmlDocument doc = new XmlDocument();
              doc.XmlResolver = null;
              doc.Load(sdata);
          }
          catch (Exception Ex)
          {
              // The check relies on the exception's message text containing the Russian or English
              // root wording; any other parse error is rethrown.
              if ((Ex.Message.IndexOf("корн") < 0) && (Ex.Message.IndexOf("root") < 0)) throw Ex;
              StreamWriter file = null;
              StreamReader fileRead = null;
              try
              {
                  
                  // Temp and backup files sit beside the source, e.g. C:\d\a.xml gives
                  // C:\d\Tmp_a.xml and C:\d\a.sav.
                  string tmpFile = Path.GetDirectoryName(sdata) + "\\Tmp_" + Path.GetFileName(sdata);
                  string savFile=Path.GetDirectoryName(sdata) + "\\" + Path.GetFileNameWithoutExtension(sdata) + ".sav";
                  
                  file = new StreamWriter(tmpFile, false, Encoding.GetEncoding("Windows-1251"));
                  file.WriteLine("<?xml version=\"1.0\" encoding=\"windows-1251\"?>");
                  file.WriteLine("<XMLData>");
                  string str = "";
                  fileRead = new StreamReader(sdata, Encoding.GetEncoding(1251));
                  // Peek returns -1 at end of stream, so every line of the original is copied
                  // unchanged inside the new root.
                  while (fileRead.Peek() > -1)
                  {
                      str = fileRead.ReadLine();
                      file.WriteLine(str);
                  }
                  file.WriteLine("</XMLData>");
                  file.Flush();
                  file.Close();
                  file = null;

                  fileRead.Close();
                  fileRead = null;
                  // tmpFile must be fully written and both streams closed before this call, because
                  // File.Replace needs the files unlocked. The .sav backup exists only for the
                  // swap and is removed right after.
                  File.Replace(tmpFile, sdata, savFile);
                  File.Delete(savFile);
              }
              catch (Exception ExIN) { throw ExIN; }
              finally
              {
                  if (file != null) file.Close(); file = null;
                  if (fileRead != null) fileRead.Close(); fileRead = null;

              }

          }
      }

  }
}
