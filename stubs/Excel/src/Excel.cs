// Stand-in for Microsoft Excel's COM automation (the Microsoft.Office.Interop.Excel assembly), which
// needs an installed Excel that these machines lack. It holds only the types and members that
// 008 TxtToExcelConverter calls: OpenText reads a delimited text file in the given code page into
// a worksheet, AutoFit sizes the columns to their text, and SaveAs writes a real Excel 97-2003
// workbook (.xls, BIFF8) through NPOI.
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;

    public enum XlTextParsingType { xlDelimited }
    public enum XlTextQualifier { xlTextQualifierNone }
    public enum XlFileFormat { xlExcel8 }
    public enum XlSaveAsAccessMode { xlExclusive }

    public class Application
    {
        private readonly Workbooks workbooks = new Workbooks();
        public bool DisplayAlerts { get; set; }
        public bool ScreenUpdating { get; set; }
        public Workbooks Workbooks { get { return workbooks; } }

        public void Quit()
        {
            workbooks.Clear();
        }
    }

    public class Workbooks
    {
        private readonly List<Workbook> list = new List<Workbook>();

        /// <summary>1-based, as in Excel.</summary>
        public Workbook this[object index]
        {
            get { return list[Convert.ToInt32(index) - 1]; }
        }

        internal void Clear()
        {
            list.Clear();
        }

        internal void Remove(Workbook book)
        {
            list.Remove(book);
        }

        /// <summary>
        /// Opens a delimited text file as a new workbook with one sheet. Origin is the code page;
        /// the delimiters are Tab, Semicolon, Comma, Space and, with Other, the first character of
        /// OtherChar. Arguments passed as Missing.Value keep their defaults.
        /// </summary>
        public void OpenText(string Filename, object Origin, object StartRow, object DataType, XlTextQualifier TextQualifier,
                             object ConsecutiveDelimiter, object Tab, object Semicolon, object Comma, object Space,
                             object Other, object OtherChar, object FieldInfo, object TextVisualLayout,
                             object DecimalSeparator, object ThousandsSeparator, object TrailingMinusNumbers, object Local)
        {
            Encoding encoding = IsSet(Origin) ? Encoding.GetEncoding(Convert.ToInt32(Origin)) : Encoding.Default;
            int startRow = IsSet(StartRow) ? Convert.ToInt32(StartRow) : 1;
            List<char> delimiters = new List<char>();
            if (IsTrue(Tab)) delimiters.Add('\t');
            if (IsTrue(Semicolon)) delimiters.Add(';');
            if (IsTrue(Comma)) delimiters.Add(',');
            if (IsTrue(Space)) delimiters.Add(' ');
            if (IsTrue(Other) && IsSet(OtherChar) && OtherChar.ToString().Length > 0) delimiters.Add(OtherChar.ToString()[0]);
            StringSplitOptions options = IsTrue(ConsecutiveDelimiter) ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;

            Worksheet sheet = new Worksheet(Path.GetFileNameWithoutExtension(Filename));
            string[] lines = File.ReadAllLines(Filename, encoding);
            for (int i = startRow - 1; i < lines.Length; i++)
                sheet.Rows.Add(delimiters.Count > 0 ? lines[i].Split(delimiters.ToArray(), options) : new string[] { lines[i] });
            list.Add(new Workbook(this, sheet));
        }

        private static bool IsSet(object value)
        {
            return value != null && value != Missing.Value;
        }

        private static bool IsTrue(object value)
        {
            return IsSet(value) && Convert.ToBoolean(value);
        }
    }

    public class Workbook
    {
        private readonly Workbooks owner;
        private readonly Sheets sheets = new Sheets();
        public bool Saved { get; set; }
        public Sheets Sheets { get { return sheets; } }

        internal Workbook(Workbooks owner, Worksheet sheet)
        {
            this.owner = owner;
            sheets.Add(sheet);
        }

        /// <summary>Writes every sheet as an Excel 97-2003 workbook to Filename.</summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
                           object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode,
                           object ConflictResolution, object AddToMru, object TextCodepage,
                           object TextVisualLayout, object Local)
        {
            HSSFWorkbook book = new HSSFWorkbook();
            foreach (Worksheet ws in sheets.All)
            {
                ISheet sheet = book.CreateSheet(ws.Name);
                for (int r = 0; r < ws.Rows.Count; r++)
                {
                    IRow row = sheet.CreateRow(r);
                    for (int c = 0; c < ws.Rows[r].Length; c++)
                        row.CreateCell(c).SetCellValue(ws.Rows[r][c]);
                }
                foreach (KeyValuePair<int, int> width in ws.ColumnWidths)
                    sheet.SetColumnWidth(width.Key, width.Value);
            }
            using (FileStream fs = new FileStream(Filename.ToString(), FileMode.Create, FileAccess.Write))
                book.Write(fs);
            Saved = true;
        }

        public void Close()
        {
            owner.Remove(this);
        }
    }

    public class Sheets
    {
        internal readonly List<Worksheet> All = new List<Worksheet>();

        /// <summary>1-based, as in Excel.</summary>
        public object this[object index]
        {
            get { return All[Convert.ToInt32(index) - 1]; }
        }

        internal void Add(Worksheet sheet)
        {
            All.Add(sheet);
        }
    }

    public class Worksheet
    {
        internal readonly string Name;
        internal readonly List<string[]> Rows = new List<string[]>();
        internal readonly Dictionary<int, int> ColumnWidths = new Dictionary<int, int>();

        internal Worksheet(string name)
        {
            Name = name;
        }

        /// <summary>All columns of the sheet.</summary>
        public Range Columns
        {
            get { return new Range(this, 0, 255); }
        }
    }

    public class Range
    {
        private readonly Worksheet sheet;
        private readonly int first;
        private readonly int last;

        internal Range(Worksheet sheet, int first, int last)
        {
            this.sheet = sheet;
            this.first = first;
            this.last = last;
        }

        /// <summary>
        /// On a columns range, RowIndex names the columns by letters, "A:K" or "C".
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                string[] bounds = RowIndex.ToString().Split(':');
                return new Range(sheet, ColumnNumber(bounds[0]), ColumnNumber(bounds[bounds.Length - 1]));
            }
        }

        /// <summary>Sizes each column of the range to its longest text.</summary>
        public void AutoFit()
        {
            for (int c = first; c <= last; c++)
            {
                int longest = 0;
                foreach (string[] row in sheet.Rows)
                    if (c < row.Length) longest = Math.Max(longest, row[c].Length);
                if (longest > 0)
                    sheet.ColumnWidths[c] = Math.Min(255, longest + 1) * 256;
            }
        }

        private static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.Trim().ToUpperInvariant())
                n = n * 26 + (ch - 'A' + 1);
            return n - 1;
        }
    }
}
