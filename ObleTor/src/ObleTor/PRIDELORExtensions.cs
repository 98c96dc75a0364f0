/*
 * Removes from a list every CDPObject whose key matches x's key, where a key is the ToString
 * fields at the idxID positions joined by the delimiter. Matches are first set to null, then all
 * nulls are dropped in one RemoveAll pass.
 */
using System;
using System.Collections.Generic;

namespace ObleTor
{
    public static class PRIDELORExtensions
    {
        public static void RemoveCDPObject(this List<CDPObject> list, CDPObject x, int[] idxID,
                                          char delimiter)
        {
            string[] dataX = x.ToString().Split(delimiter);
            string xKey = "";
            string yKey = "";
            int i = 0;
            for(i = 0; i < idxID.Length; i++)
            {
                // The trailing delimiter keeps split fields apart, so "a","bc" gives "a#bc#", not
                // "ab#c#".
                xKey = xKey + dataX[idxID[i]] + delimiter;
            }
            for (int j = 0; j < list.Count; j++)
            {
                dataX = list[j].ToString().Split(delimiter);
                yKey = "";
                for(i = 0; i < idxID.Length; i++)
                {
                    yKey = yKey + dataX[idxID[i]] + delimiter;
                }
                if(xKey == yKey)
                {
                    // Nulling instead of removing keeps the indices stable while j walks the list.
                    list[j] = null;
                }
            }
            list.RemoveAll(FindNullCDPObject);
            return;
        }
        private static bool FindNullCDPObject(CDPObject obj)
        {
            if (obj == null)
                return true;
            return false;
        }
    }
}
