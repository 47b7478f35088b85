// Stand-in for the Excel interop assembly (Microsoft.Office.Interop.Excel): an application with its
// workbooks and worksheets kept in memory, raising the application's workbook events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlDBF3 = 8,
        xlDBF4 = 11,
        xlWorkbookNormal = -4143
    }

    public enum XlListObjectSourceType
    {
        xlSrcRange = 1
    }

    public enum XlYesNoGuess
    {
        xlGuess = 0,
        xlYes = 1,
        xlNo = 2
    }

    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);

    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);

    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);

    public class Application
    {
        private CommandBars commandBars = new CommandBars();
        private Workbooks workbooks;

        public Application()
        {
            workbooks = new Workbooks(this);
            // Version is fixed at "11.0" here and can be set, unlike Excel, whose read-only
            // Version reports the installed release.
            Version = "11.0";
            SheetsInNewWorkbook = 3;
        }

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;

        /// <summary>
        /// Excel's version as text, e.g. "11.0"; command bar positions are kept only below 12.
        /// </summary>
        public string Version { get; set; }

        public int SheetsInNewWorkbook { get; set; }

        public CommandBars CommandBars
        {
            get { return commandBars; }
        }

        public Workbooks Workbooks
        {
            get { return workbooks; }
        }

        public Workbook ActiveWorkbook { get; private set; }

        /// <summary>
        /// The cell last selected or activated.
        /// </summary>
        public Range ActiveCell { get; internal set; }

        /// <summary>
        /// Makes wb the active workbook; WorkbookActivate is raised unless none is left.
        /// </summary>
        internal void Activate(Workbook wb)
        {
            ActiveWorkbook = wb;
            if (wb != null && WorkbookActivate != null)
            {
                WorkbookActivate(wb);
            }
        }

        internal void RaiseWorkbookOpen(Workbook wb)
        {
            if (WorkbookOpen != null)
            {
                WorkbookOpen(wb);
            }
        }

        internal bool RaiseWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (WorkbookBeforeClose != null)
            {
                WorkbookBeforeClose(wb, ref cancel);
            }
            return !cancel;
        }

        internal bool RaiseWorkbookBeforeSave(Workbook wb)
        {
            bool cancel = false;
            if (WorkbookBeforeSave != null)
            {
                WorkbookBeforeSave(wb, false, ref cancel);
            }
            return !cancel;
        }
    }

    public class Workbooks : IEnumerable<Workbook>
    {
        private Application application;
        private List<Workbook> workbooks = new List<Workbook>();
        private int created;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// A new workbook "BookN" with SheetsInNewWorkbook sheets; it becomes the active one.
        /// </summary>
        public Workbook Add()
        {
            Workbook wb = new Workbook(application, "Book" + (++created), application.SheetsInNewWorkbook);
            workbooks.Add(wb);
            application.Activate(wb);
            return wb;
        }

        /// <summary>
        /// Opens a dBASE table as Excel does: a workbook named after the file whose sheet holds
        /// the field names in row 1 and a record in each row below; it raises WorkbookOpen with
        /// the dBASE file format and becomes the active one.
        /// </summary>
        public Workbook Open(string Filename)
        {
            // Only a dBASE table is parsed here, unlike Excel, whose Open also reads its own
            // workbook formats and others.
            byte[] file = File.ReadAllBytes(Filename);
            Workbook wb = new Workbook(application, Path.GetFileName(Filename), 1);
            wb.FileFormat = (file[0] & 7) == 4 ? XlFileFormat.xlDBF4 : XlFileFormat.xlDBF3;
            Worksheet sheet = wb.Worksheets[0];
            string name = Path.GetFileNameWithoutExtension(Filename);
            sheet.Name = name.Substring(0, Math.Min(name.Length, Worksheet.MaxNameLength));
            List<int> widths = new List<int>();
            for (int field = 32; file[field] != 0x0D; field += 32)
            {
                sheet.SetCell(1, widths.Count + 1, Encoding.ASCII.GetString(file, field, 11).TrimEnd('\0'));
                widths.Add(file[field + 16]);
            }
            int records = BitConverter.ToInt32(file, 4), start = BitConverter.ToInt16(file, 8), size = BitConverter.ToInt16(file, 10);
            for (int record = 0; record < records; record++)
            {
                int offset = start + record * size + 1;
                for (int column = 0; column < widths.Count; offset += widths[column++])
                {
                    sheet.SetCell(record + 2, column + 1, Encoding.Default.GetString(file, offset, widths[column]).Trim());
                }
            }
            wb.Saved = true;
            workbooks.Add(wb);
            application.RaiseWorkbookOpen(wb);
            application.Activate(wb);
            return wb;
        }

        internal void Remove(Workbook wb)
        {
            workbooks.Remove(wb);
            if (application.ActiveWorkbook == wb)
            {
                application.Activate(workbooks.Count > 0 ? workbooks[workbooks.Count - 1] : null);
            }
        }

        public IEnumerator<Workbook> GetEnumerator()
        {
            return workbooks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return workbooks.GetEnumerator();
        }
    }

    public class Workbook
    {
        private Application application;
        private List<Worksheet> worksheets = new List<Worksheet>();

        internal Workbook(Application application, string name, int sheets)
        {
            this.application = application;
            Name = name;
            Saved = true;
            FileFormat = XlFileFormat.xlWorkbookNormal;
            for (int i = 1; i <= Math.Max(sheets, 1); i++)
            {
                worksheets.Add(new Worksheet(this, "Sheet" + i));
            }
            ActiveSheet = worksheets[0];
        }

        public string Name { get; set; }

        /// <summary>
        /// False once a cell is changed; Save sets it back.
        /// </summary>
        public bool Saved { get; set; }

        public XlFileFormat FileFormat { get; set; }

        public object ActiveSheet { get; set; }

        /// <summary>
        /// This is a zero-based list here, unlike Excel's Worksheets collection, whose indexes
        /// start at 1.
        /// </summary>
        public IList<Worksheet> Worksheets
        {
            get { return worksheets; }
        }

        public Application Application
        {
            get { return application; }
        }

        public void Activate()
        {
            application.Activate(this);
        }

        /// <summary>
        /// Raises WorkbookBeforeSave; unless cancelled, the workbook counts as saved.
        /// </summary>
        public void Save()
        {
            // Nothing is written to disk here; only Saved changes, unlike Excel, whose Save writes
            // the workbook's file.
            if (application.RaiseWorkbookBeforeSave(this))
            {
                Saved = true;
            }
        }

        /// <summary>
        /// Raises WorkbookBeforeClose; unless cancelled, the workbook leaves Workbooks.
        /// </summary>
        public bool Close()
        {
            // This returns whether the workbook closed, unlike Excel's Close, which returns
            // nothing. It also never asks to save changes when Saved is false, as Excel does.
            if (!application.RaiseWorkbookBeforeClose(this))
            {
                return false;
            }
            application.Workbooks.Remove(this);
            return true;
        }
    }

    public class Worksheet
    {
        internal const int MaxNameLength = 31;
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;

        private string name;
        private Dictionary<long, object> cells = new Dictionary<long, object>();
        private Dictionary<int, double> columnWidths = new Dictionary<int, double>();
        private ListObjects listObjects = new ListObjects();

        internal Worksheet(Workbook parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public Workbook Parent { get; private set; }

        public string Name
        {
            get { return name; }
            set
            {
                // Only the length is checked here, unlike Excel, which also rejects a name with
                // characters such as : / ? * [ ] or one used by another sheet.
                if (string.IsNullOrEmpty(value) || value.Length > MaxNameLength)
                {
                    throw new ArgumentException("A sheet name has 1 to 31 characters");
                }
                name = value;
            }
        }

        public Range Cells
        {
            get { return new CellRange(this, 1, 1, MaxRows, MaxColumns, CellRange.Kind.Cells); }
        }

        public ListObjects ListObjects
        {
            get { return listObjects; }
        }

        internal object GetCell(int row, int column)
        {
            object value;
            cells.TryGetValue((long)row * MaxColumns + column, out value);
            return value;
        }

        internal void SetCell(int row, int column, object value)
        {
            long key = (long)row * MaxColumns + column;
            if (value == null || (value is string && (string)value == ""))
            {
                cells.Remove(key);
            }
            else
            {
                cells[key] = value;
            }
            Parent.Saved = false;
        }

        internal double GetColumnWidth(int column)
        {
            double width;
            return columnWidths.TryGetValue(column, out width) ? width : 8.43;
        }

        internal void SetColumnWidth(int column, double width)
        {
            columnWidths[column] = width;
        }
    }

    public class ListObjects
    {
        public ListObject Add(XlListObjectSourceType SourceType, object Source, object LinkSource,
                              XlYesNoGuess XlListObjectHasHeaders, object Destination)
        {
            // All arguments are ignored here, and the table joins no list, unlike Excel, which
            // builds a table over the source range.
            return new ListObject();
        }
    }

    public class ListObject
    {
        public string Name { get; set; }
    }
}
