// Stand-in for Excel's Range: a block of cells of one worksheet, addressed from 1.
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    public interface Range
    {
        /// <summary>
        /// The cell at row and column counted from this range's top-left cell; with one index, the
        /// row of a Rows range, the column of a Columns range, else the cell counted along rows.
        /// </summary>
        Range this[object RowIndex, object ColumnIndex = null] { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range Cells { get; }
        int Count { get; }
        int Row { get; }
        int Column { get; }
        string Address { get; }
        Range CurrentRegion { get; }
        object Value { get; set; }
        double ColumnWidth { get; set; }
        Worksheet Worksheet { get; }
        void Select();
        void Activate();
    }

    /// <summary>
    /// Value reads a 1-based object[,] (null for an empty cell) and writes the part of an array
    /// that overlaps the range, or one value into every cell.
    /// </summary>
    public class CellRange : Range
    {
        internal enum Kind { Cells, Rows, Columns }

        private Worksheet sheet;
        private int top, left, bottom, right;
        private Kind kind;

        internal CellRange(Worksheet sheet, int top, int left, int bottom, int right, Kind kind)
        {
            this.sheet = sheet;
            this.top = Math.Min(top, bottom);
            this.left = Math.Min(left, right);
            this.bottom = Math.Max(top, bottom);
            this.right = Math.Max(left, right);
            this.kind = kind;
        }

        Range Range.this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int first = Convert.ToInt32(RowIndex);
                if (ColumnIndex != null && !(ColumnIndex is System.Reflection.Missing))
                {
                    return Cell(top + first - 1, left + Convert.ToInt32(ColumnIndex) - 1);
                }
                if (kind == Kind.Rows)
                {
                    return new CellRange(sheet, top + first - 1, left, top + first - 1, right, Kind.Cells);
                }
                if (kind == Kind.Columns)
                {
                    return new CellRange(sheet, top, left + first - 1, bottom, left + first - 1, Kind.Cells);
                }
                int width = right - left + 1;
                return Cell(top + (first - 1) / width, left + (first - 1) % width);
            }
        }

        /// <summary>
        /// The block spanning Cell1 and Cell2, each a Range or an address such as "$B$2" counted
        /// from this range's top-left cell.
        /// </summary>
        [IndexerName("Range")]
        public Range this[object Cell1, object Cell2]
        {
            get
            {
                CellRange first = Resolve(Cell1);
                CellRange last = Cell2 == null || Cell2 is System.Reflection.Missing ? first : Resolve(Cell2);
                return new CellRange(sheet, Math.Min(first.top, last.top), Math.Min(first.left, last.left),
                                     Math.Max(first.bottom, last.bottom), Math.Max(first.right, last.right), Kind.Cells);
            }
        }

        public Range Rows
        {
            get { return new CellRange(sheet, top, left, bottom, right, Kind.Rows); }
        }

        public Range Columns
        {
            get { return new CellRange(sheet, top, left, bottom, right, Kind.Columns); }
        }

        public Range Cells
        {
            get { return new CellRange(sheet, top, left, bottom, right, Kind.Cells); }
        }

        public int Count
        {
            get
            {
                if (kind == Kind.Rows)
                {
                    return bottom - top + 1;
                }
                if (kind == Kind.Columns)
                {
                    return right - left + 1;
                }
                return (bottom - top + 1) * (right - left + 1);
            }
        }

        public int Row
        {
            get { return top; }
        }

        public int Column
        {
            get { return left; }
        }

        public Worksheet Worksheet
        {
            get { return sheet; }
        }

        public string Address
        {
            get
            {
                string address = CellAddress(top, left);
                return top == bottom && left == right ? address : address + ":" + CellAddress(bottom, right);
            }
        }

        /// <summary>
        /// The block around this range bounded by empty rows and columns.
        /// </summary>
        public Range CurrentRegion
        {
            get
            {
                int t = top, l = left, b = bottom, r = right;
                bool grown = true;
                while (grown)
                {
                    int size = b + r - t - l;
                    while (t > 1 && AnyFilled(t - 1, l - 1, t - 1, r + 1)) t--;
                    while (b < Worksheet.MaxRows && AnyFilled(b + 1, l - 1, b + 1, r + 1)) b++;
                    while (l > 1 && AnyFilled(t - 1, l - 1, b + 1, l - 1)) l--;
                    while (r < Worksheet.MaxColumns && AnyFilled(t - 1, r + 1, b + 1, r + 1)) r++;
                    grown = b + r - t - l != size;
                }
                return new CellRange(sheet, t, l, b, r, Kind.Cells);
            }
        }

        public object Value
        {
            // Even a one-cell range reads as a 1-by-1 object[,] here, where Excel's Value gives
            // the single value itself.
            get
            {
                object[,] values = (object[,])Array.CreateInstance(typeof(object),
                    new int[] { bottom - top + 1, right - left + 1 }, new int[] { 1, 1 });
                for (int row = top; row <= bottom; row++)
                {
                    for (int column = left; column <= right; column++)
                    {
                        values[row - top + 1, column - left + 1] = sheet.GetCell(row, column);
                    }
                }
                return values;
            }
            // Where an array is smaller than the range, the cells outside it are left unchanged
            // here, whereas Excel fills them with #N/A.
            set
            {
                Array values = value as Array;
                for (int row = top; row <= bottom; row++)
                {
                    for (int column = left; column <= right; column++)
                    {
                        if (values == null)
                        {
                            sheet.SetCell(row, column, value);
                        }
                        else if (row - top < values.GetLength(0) && column - left < values.GetLength(1))
                        {
                            sheet.SetCell(row, column, values.GetValue(values.GetLowerBound(0) + row - top,
                                                                       values.GetLowerBound(1) + column - left));
                        }
                    }
                }
            }
        }

        public double ColumnWidth
        {
            // Reads the width of the leftmost column only, where Excel returns Null unless all
            // columns of the range have one width.
            get { return sheet.GetColumnWidth(left); }
            set
            {
                for (int column = left; column <= right; column++)
                {
                    sheet.SetColumnWidth(column, value);
                }
            }
        }

        public void Select()
        {
            // Only moves ActiveCell to the range's top-left cell; Excel also makes the whole range
            // the selection, and fails when the sheet is not the active one.
            sheet.Parent.Application.ActiveCell = Cell(top, left);
        }

        public void Activate()
        {
            sheet.Parent.ActiveSheet = sheet;
            Select();
        }

        private CellRange Cell(int row, int column)
        {
            return new CellRange(sheet, row, column, row, column, Kind.Cells);
        }

        private bool AnyFilled(int t, int l, int b, int r)
        {
            for (int row = Math.Max(t, 1); row <= Math.Min(b, Worksheet.MaxRows); row++)
            {
                for (int column = Math.Max(l, 1); column <= Math.Min(r, Worksheet.MaxColumns); column++)
                {
                    if (sheet.GetCell(row, column) != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private CellRange Resolve(object cell)
        {
            if (cell is CellRange)
            {
                return (CellRange)cell;
            }
            string[] parts = ((string)cell).Replace("$", "").ToUpperInvariant().Split(':');
            CellRange first = null;
            foreach (string part in parts)
            {
                int i = 0, column = 0;
                for (; i < part.Length && char.IsLetter(part[i]); i++)
                {
                    column = column * 26 + part[i] - 'A' + 1;
                }
                CellRange one = Cell(top + int.Parse(part.Substring(i)) - 1, left + column - 1);
                first = first == null ? one : new CellRange(sheet, first.top, first.left, one.bottom, one.right, Kind.Cells);
            }
            return first;
        }

        private static string CellAddress(int row, int column)
        {
            string letters = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                letters = (char)('A' + (column - 1) % 26) + letters;
            }
            return "$" + letters + "$" + row;
        }
    }
}
