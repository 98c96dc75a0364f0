using System.Collections.Generic;

namespace LorroDex
{
    public static class CYTAVOExtensions
    {
        /// <summary>
        /// Closes the open writers and clears the converters and the shared maps of
        /// InputWhile.ParseData, so the next file starts clean.
        /// </summary>
        public static void ClearParseData(Dictionary<string, InputWhile.ParseData> listConverters)
        {
            foreach (Dictionary<string, InputWhile.DataFileStream> list in new[] { InputWhile.ParseData.listFilesOut, InputWhile.ParseData.listFilesPin, InputWhile.ParseData.listFilesExLog })
            {
                foreach (InputWhile.DataFileStream dfs in list.Values)
                {
                    if (dfs.swWriteLine != null)
                        dfs.swWriteLine.Close();
                    dfs.swWriteLine = null;
                }
                list.Clear();
            }
            InputWhile.ParseData.listFilesRsp.Clear();
            listConverters.Clear();
        }
    }
}
