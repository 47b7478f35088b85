/*
 * Wraps an Excel Range so the add-in can read addresses, move to related ranges, and read or write
 * cell values. Most members go through late-bound reflection calls under the culture from
 * Connect.GetEnglishCulture(). Members that return a range give back a new ExcelRange around the
 * result, while Rows, Columns and Cells return the raw Excel.Range.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ProjectDBFAddIn
{
    public class ExcelRange
    {
        private Excel.Range range;

        public ExcelRange(Excel.Range range)
        {
            this.range = range;
        }

        public string Address
        {
            get
            {
                return (string)this.range.GetType().InvokeMember("Address",
                    System.Reflection.BindingFlags.GetProperty, null, this.range, null, Connect.GetEnglishCulture());
            }
        }

        /// <summary>
        /// CurrentRegion is Excel's block of filled cells around this range, bounded by empty rows
        /// and columns. This lets a table's size be found from a single anchor cell.
        /// </summary>
        public ExcelRange CurrentRegion
        {
            get
            {
                return new ExcelRange((Excel.Range)this.range.GetType().InvokeMember("CurrentRegion",
                    System.Reflection.BindingFlags.GetProperty, null, this.range, null, Connect.GetEnglishCulture()));
            }

        }

        public Excel.Range Rows
        {
            get
            {
                return this.range.Rows;
            }
        }

        public Excel.Range Columns
        {
            get
            {
                return this.range.Columns;
            }

        }

        public Excel.Range Cells
        {
            get
            {
                return (Excel.Range)this.range.GetType().InvokeMember("Cells",
                    System.Reflection.BindingFlags.GetProperty, null, this.range, null, Connect.GetEnglishCulture());
            }
        }

        public ExcelRange Range(object startAddress, object endAddress)
        {
            // Both corners are resolved relative to this range. For example, Range("A1", "B2") on
            // a range that starts at C3 gives C3:D4.
            return new ExcelRange((Excel.Range)this.range.GetType().InvokeMember("Range",
                    System.Reflection.BindingFlags.GetProperty, null, this.range, new object[] { startAddress, endAddress }, Connect.GetEnglishCulture()));
        }


        /// <summary>
        /// Excel passes the values of a multi-cell range as a two-dimensional array indexed from 1.
        /// Callers index it as [row, column], starting at 1.
        /// </summary>
        public object[,] Value
        {
            get
            {
                return (object[,])this.range.GetType().InvokeMember("Value",
                       System.Reflection.BindingFlags.GetProperty, null, this.range, null, Connect.GetEnglishCulture());
            }
            set
            {
                this.range.GetType().InvokeMember("Value",
                    System.Reflection.BindingFlags.SetProperty, null, this.range, new object[] { value }, Connect.GetEnglishCulture());

            }
        }

        /// <summary>
        /// Indices start at 1 and are relative to this range's top-left cell, so [1, 1] is that
        /// cell itself.
        /// </summary>
        public ExcelRange this[int i, int j]
        {
            get
            {
                return new ExcelRange((Excel.Range)this.range[i, j]);
            }
        }

        public int ColumnWidth
        {
            set
            {
                this.range.GetType().InvokeMember("ColumnWidth",
                       System.Reflection.BindingFlags.SetProperty, null, this.range, new object[] { value }, Connect.GetEnglishCulture());

            }
        }
    }
}
