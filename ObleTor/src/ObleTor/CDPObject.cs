using System;
using System.Collections.Generic;

namespace ObleTor
{
    public class IdxComparer : IComparer<CDPObject>
    {
        private int[] idxSort;
        private char delimiter = '#';
        public IdxComparer(int[] idxSort, char delimiter)
        {
            this.idxSort = idxSort;
            this.delimiter = delimiter;
        }
        public Int32 Compare(CDPObject x, CDPObject y)
        {
            //надо разбить строку по #, катать в соответсвии с idxSort
            //каждое значение справа забить пробелами до длины 260 и сравнить значения.
            // ToString picks sData, sPin or sProc by tSort, so x and y are compared on whichever
            // text their tSort selects.
            string[] dataX = x.ToString().Split(delimiter);
            string s1 = "";
            // Every index in idxSort must be below the field count of the split text, or an
            // IndexOutOfRangeException is thrown.
            foreach (int idx in idxSort)
            {
                // Padding each field to 260 keeps field boundaries aligned. With "AB" then "C"
                // against "A" then "Z", 'B' meets a space in the first field, so the first field
                // decides the order. Fields only stay aligned while they are at most 260
                // characters long.
                s1 = s1 + dataX[idx].PadRight(260);
            }
            string[] dataY = y.ToString().Split(delimiter);
            string s2 = "";
            foreach (int idx in idxSort)
            {
                s2 = s2 + dataY[idx].PadRight(260);
            }
            // string.CompareTo is culture-sensitive, so the order follows the current culture.
            return s1.CompareTo(s2);
        }
    }
    class IdxEqualityComparer : IComparer<CDPObject>
    {
        private int[] idxSort;
        private char delimiter = '#';
        public IdxEqualityComparer(int[] idxSort, char delimiter)
        {
            this.idxSort = idxSort;
            this.delimiter = delimiter;
        }
        public Int32 Compare(CDPObject x, CDPObject y)
        {
            //надо разбить строку по #, катать в соответсвии с idxSort
            string[] dataX = x.ToString().Split(delimiter);
            string s1 = "";
            foreach (int idx in idxSort)
            {
                // Fields are joined with the delimiter, so a result of 0 means every key field is
                // equal.
                s1 = s1 + dataX[idx] + delimiter;
            }
            string[] dataY = y.ToString().Split(delimiter);
            string s2 = "";
            foreach (int idx in idxSort)
            {
                s2 = s2 + dataY[idx] + delimiter;
            }
            return s1.CompareTo(s2);
        }
    }
    public class CDPObject
    {
        public TypeCDPData tStatus = TypeCDPData.Emb;    //Статус замка (встроенный, внешний или пусто)
        public TypeCDPData tSort = TypeCDPData.Emb;      //Тип данных
        public string sData = "";                        //Строка замка
        public string sPin = "";                         //Строка пин-кода
        public string sProc = "";                        //Строка операций
        public CDPObject()
        {
        }
        /// <summary>
        /// This value is what both comparers and RemoveCDPObject split by the delimiter.
        /// </summary>
        public override string ToString()
        {
            switch (tSort)
            {
                case TypeCDPData.Pin:
                    return sPin;
                case TypeCDPData.Proc:
                    return sProc;
                default:
                    return sData;
            }
        }
    }
}
