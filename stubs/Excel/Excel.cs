// Stand-in for Excel's COM automation interface (Microsoft.Office.Interop.Excel), which needs Excel
// and COM and is not on these machines. It holds only the members GetRuleResult calls and reads and
// writes real .xlsx files through ClosedXML.
using System;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlLookAt { xlWhole = 1 }

    public enum XlSearchDirection { xlNext = 1 }

    public enum XlReferenceStyle { xlA1 = 1 }

    public class Application
    {
        public Workbooks Workbooks = new Workbooks();

        /// <summary>
        /// There is no Excel process to end; each workbook is released by its own Close.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        /// <summary>
        /// Opens the .xlsx at Filename; a missing file throws, as Excel does. The other arguments are
        /// Excel's options and are left at their defaults.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
                             object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter,
                             object Editable, object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            return new Workbook(new XLWorkbook(Filename));
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook book;

        public Workbook(XLWorkbook book)
        {
            this.book = book;
            Worksheets = new Sheets(book);
        }

        public Sheets Worksheets { get; }

        public void Save()
        {
            book.Save();
        }

        /// <summary>
        /// Releases the workbook without saving it.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            book.Dispose();
        }
    }

    public class Sheets
    {
        private readonly XLWorkbook book;

        public Sheets(XLWorkbook book)
        {
            this.book = book;
        }

        /// <summary>
        /// The sheet at Index, counted from 1.
        /// </summary>
        public object this[int Index]
        {
            get { return new Worksheet(book.Worksheet(Index)); }
        }
    }

    public class Worksheet
    {
        internal readonly IXLWorksheet sheet;

        /// <summary>
        /// What the last Find on this sheet looked for; FindNext goes on with it.
        /// </summary>
        internal object lastFind;

        public Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// The rectangle from the first to the last used cell; A1 on an empty sheet, as in Excel.
        /// </summary>
        public Range UsedRange
        {
            get { return new Range(this, sheet.RangeUsed() ?? sheet.Range("A1")); }
        }

        public Range get_Range(string Cell1)
        {
            return new Range(this, sheet.Range(Cell1));
        }
    }

    public class Rows
    {
        public int Count { get; internal set; }
    }

    public class Range
    {
        private readonly Worksheet owner;
        private readonly IXLRange range;

        public Range(Worksheet owner, IXLRange range)
        {
            this.owner = owner;
            this.range = range;
        }

        public Rows Rows
        {
            get { return new Rows { Count = range.RowCount() }; }
        }

        /// <summary>
        /// The first cell's value: null when empty, a double for a number or date, a bool, else its
        /// text. A written value is stored as it is given.
        /// </summary>
        public object Value2
        {
            get
            {
                XLCellValue value = range.FirstCell().Value;
                if (value.IsBlank)
                    return null;
                if (value.IsUnifiedNumber)
                    return value.GetUnifiedNumber();
                if (value.IsBoolean)
                    return value.GetBoolean();
                return value.ToString();
            }
            set { range.FirstCell().Value = XLCellValue.FromObject(value); }
        }

        public string get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle, object External, object RelativeTo)
        {
            return range.FirstCell().Address.ToStringFixed();
        }

        /// <summary>
        /// The first cell of the range, row by row, whose whole text equals What, ignoring case;
        /// null when none does. Only the whole-cell, forward search is supported.
        /// </summary>
        public Range Find(object What, object After, object LookIn, XlLookAt LookAt, object SearchOrder,
                          XlSearchDirection SearchDirection, object MatchCase, object MatchByte, object SearchFormat)
        {
            owner.lastFind = What;
            return Search(null);
        }

        /// <summary>
        /// The next cell after After, row by row, that matches the sheet's last Find. Past the last
        /// match it wraps around to the first; null when none matches.
        /// </summary>
        public Range FindNext(object After)
        {
            return Search(((Range)After).range.FirstCell().Address);
        }

        private Range Search(IXLAddress after)
        {
            string what = owner.lastFind.ToString();
            IXLCell[] hits = range.CellsUsed()
                .Where(c => string.Equals(c.GetString(), what, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Address.RowNumber).ThenBy(c => c.Address.ColumnNumber).ToArray();
            IXLCell hit = null;
            if (after != null)
                hit = hits.FirstOrDefault(c => c.Address.RowNumber > after.RowNumber
                    || (c.Address.RowNumber == after.RowNumber && c.Address.ColumnNumber > after.ColumnNumber));
            hit = hit ?? hits.FirstOrDefault();
            return hit == null ? null : new Range(owner, hit.AsRange());
        }
    }
}
