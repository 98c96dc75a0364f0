/*
 * Reads a detail-log on/off setting from the FindFormat key-value settings and builds a log file
 * path from a folder, a file name and a fallback full path, creating the folder on disk along the
 * way.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorroDex
{
    class DetailLog
    {
        private FindFormat ff;
        private bool bDetailLog = true;

        public DetailLog(FindFormat ff)
        {
            this.ff = ff;
            // Logging stays on unless the key exists and its value is FALSE in any letter case.
            if (ff.listKV.ContainsKey("DetailLog") && ff.listKV["DetailLog"].ToUpper() == "FALSE")
            {
                bDetailLog = false;
            }
        }

        private String CreatePath(String sP, String sF, String sFS)
        {
            String sPP = "";
            String sPath = sP;
            String sFilename = sF;
            if (sFS.Length <= 0 && sF.Length <= 0)
            {
                return "";
            }

            // With no folder given, the fallback path's directory is used instead.
            if (sPath.Length <= 0)
            {
                sPath = System.IO.Path.GetDirectoryName(sFS);
            }
            if (sPath.Length > 0 && sPath[sPath.Length - 1] == '\\')
            {
                sPath = sPath.Remove(sPath.Length - 1);
            }

            if (!System.IO.Path.IsPathRooted(sPath))
            {
                // A relative folder such as "logs" becomes "<executable directory>\logs".
                sPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + sPath;
            }

            // The folder is created before the file name is checked, so it can exist even when the
            // method returns "" below.
            System.IO.Directory.CreateDirectory(sPath);
            if (sPath[sPath.Length - 1] != '\\')
            {
                sPath += "\\";
            }
            if (sFilename.Length <= 0)
            {
                // With no file name given, the name part of the fallback path is used.
                sFilename = System.IO.Path.GetFileName(sFS);
            }
            if (sFilename.Length <= 0)
            {
                return "";
            }
            sPP = sPath + sFilename;
            return sPP;
        }
    }
}
