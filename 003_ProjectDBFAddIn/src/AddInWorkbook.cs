using System;
using System.Data;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using WinForms = System.Windows.Forms;

namespace ProjectDBFAddIn
{
    /// <summary>
    /// Shows one DBF file in a single worksheet of a new workbook. While the file is open it holds
    /// a FileStream that lets others read but not write it. If that stream cannot be opened, the
    /// sheet is marked read-only and Save refuses to write.
    /// </summary>
    public class AddInWorkbook : IDisposable
    {
        // The maximum size of recordings array.
        private const int arraySize = 100 * 1000;

        // The maximum size of the worksheet name.
        private const int maxWorksheetNameLength =  31;

        // The pointer to the Excel.
        private ExcelApplication application;

        // The pointer to the current workbook.
        private ExcelWorkbook workbook;

        // The full name of the current DBF file.
        private string fileFullName;

        // The name of the current DBF file.
        private string fileName;

        // The name of the project worksheet.
        private string projectName;

        // The link to the active sheet.
        private Excel.Worksheet activeSheet;

        // The current DBF table.
        private DBFTable table;

        // True when current DBF file is read only.
        private bool readOnly;

        // The file stream of the current DBF file.
        private FileStream fs;

        /// <summary>
        /// Initializes a new instance of the AddInWorkbook class.
        /// </summary>
        /// <param name="excelApplication">
        /// The pointer to the Excel.
        /// </param>
        public AddInWorkbook(ExcelApplication excelApplication)
        {
            application = excelApplication;
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~AddInWorkbook()
        {
            this.Dispose(false) ;
        }

        /// <summary>
        /// Releases all resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true) ;
            GC.SuppressFinalize(this) ;
        }

        /// <summary>
        /// Releases all current resources.
        /// </summary>
        /// <param name="disposing">
        /// The switch to check if managed resources should be disposed.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                if (table != null) {
                    table.Dispose() ;
                }
                if (fs != null) {
                    fs.Dispose() ;
                }
            }
        }

        /// <summary>
        /// To get the link to the Excel workbook.
        /// </summary>
        public Excel.Workbook Workbook
        {
            get
            {
                return workbook.Workbook ;
            }
        }

        /// <summary>
        /// To save a DBF table.
        /// </summary>
        /// <param name="saveAndClose">
        /// The switch for closing a DBF table.
        /// </param>
        /// <returns>
        /// True if saving was successful.
        /// </returns>
        public bool Save(bool saveAndClose)
        {
            bool ret = false ;

            // readOnly is set when Open could not take the file lock, so writing would go over a
            // file another process holds.
            if (readOnly) {
                WinForms.MessageBox.Show(
                    String.Format(
                        Resources.AddInResources.unableToSaveReadOnly,
                        fileName),
                    Resources.AddInResources.addInName,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
                return ret ;
            }

            // A successful PerformSave disposes fs before Commit, so the lock has to be taken
            // again unless the workbook is about to close.
            ret = this.PerformSave(fileFullName) ;
            if (ret) {
                workbook.Saved = true ;
                if (!saveAndClose) {
                    // Retries until the lock is taken again, showing a message on each failure. It
                    // does not stop by itself while another process keeps the file open.
                    while (!this.OpenStream()) {
                        this.FileLockedError() ;
                    }
                }
            }
            return ret ;
        }

        /// <summary>
        /// To save a DBF table to the specific file.
        /// </summary>
        /// <param name="newName">
        /// The name of the DBF file.
        /// </param>
        /// <returns>
        /// True if db file was created successfully.
        /// </returns>
        public bool SaveAs(string newName)
        {
            bool ret = this.PerformSave(newName) ;
            if (ret) {
                // The saved copy becomes the current file. Its name becomes the sheet name, cut to
                // 31 characters, which is Excel's limit for sheet names.
                fileFullName = newName ;
                fileName = new FileInfo(fileFullName).Name ;
                activeSheet.Name =
                    fileName.Substring(0, Math.Min(fileName.Length, maxWorksheetNameLength)) ;
                workbook.Saved = true ;
                while (!this.OpenStream()) {
                    this.FileLockedError() ;
                }
            }
            return ret ;
        }

        /// <summary>
        /// To perform saving a DBF table.
        /// </summary>
        /// <param name="newName">
        /// The name of the DBF file.
        /// </param>
        /// <returns>
        /// True if db file was created successfully.
        /// </returns>
        private bool PerformSave(string newName)
        {
            bool ret = false ;
            ExcelRange workingRegion =
                new ExcelRange(
                    activeSheet.Cells[1, 1]);
            ExcelRange currentRegion = null ;
            try {
                // CurrentRegion is the block of filled cells around A1, bounded by empty rows and
                // columns, so rows after a blank row are not saved. Any failure here is reported
                // and nothing is written.
                currentRegion =
                    workingRegion.CurrentRegion ;
            } catch (Exception) {
                WinForms.MessageBox.Show(
                    String.Format(
                        Resources.AddInResources.finalizeInputErrorMessage,
                        fileName),
                    Resources.AddInResources.addInName,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
                return ret ;
            }

            // The writer is only created after the column count and header names match the table.
            if (this.CheckStructure(currentRegion)) {
                // The writer is given the current file as the source and newName as the target;
                // for Save both are the same path.
                using (DBFFileWriter dbWriter =
                    new DBFFileWriter(fileFullName, newName))
                {
                    dbWriter.InitTransaction() ;

                    int numberOfRows = currentRegion.Rows.Count ;
                    int numberOfColumns = currentRegion.Columns.Count ;

                    // Cells are read in portions of at most 100,000. With 8 columns that is 12,500
                    // rows per Range.Value call. The zero guard keeps at least one row per
                    // portion.
                    int portionLength = arraySize / numberOfColumns ;
                    if (portionLength == 0) {
                        portionLength = 1 ;
                    }

                    // Row 1 holds the headers, so data starts at row 2. With only a header row no
                    // record is appended.
                    for (int indexOfRow = 2 ;
                         indexOfRow <= numberOfRows ;
                         indexOfRow += portionLength) {

                        string portionStart =
                            new ExcelRange(
                                currentRegion.Cells[indexOfRow, 1]).Address ;
                        int portionLengthCalculated = portionLength ;
                        // Trims the last portion to the rows left. With 30,001 rows and portions
                        // of 12,500, the portions start at 2, 12,502 and 25,002, and the last one
                        // covers 5,000 rows.
                        if (indexOfRow + portionLengthCalculated > numberOfRows) {
                            portionLengthCalculated =
                                numberOfRows - indexOfRow + 1 ;
                        }
                        ExcelRange portionEndRange =
                            new ExcelRange(
                                currentRegion.Cells[
                                    indexOfRow + portionLengthCalculated - 1,
                                    numberOfColumns]) ;

                        string portionEnd = portionEndRange.Address ;
                        ExcelRange range =
                            currentRegion.Range(
                                portionStart,
                                portionEnd) ;
                        // Range.Value returns a 1-based array, hence the +1 on the column index.
                        object[,] fields = range.Value ;

                        int p_upper = fields.GetUpperBound(0) ;
                        int p_lower = fields.GetLowerBound(0) ;
                        for (int indexOfFields = p_lower ;
                             indexOfFields <= p_upper ;
                             indexOfFields++) {

                            dbWriter.AppendRecord() ;
                            for (int indexOfColumns = 0 ;
                                 indexOfColumns < numberOfColumns ;
                                 indexOfColumns++) {

                                // Empty cells come back as null and skip UpdateField.
                                if (fields[indexOfFields, indexOfColumns + 1] != null) {
                                    string wValue =
                                        fields[indexOfFields, indexOfColumns + 1].ToString() ;
                                    // The length of the cell value's ToString() is compared with
                                    // the field width. Returning here leaves Commit unreached for
                                    // the whole save.
                                    if (wValue.Length >
                                        table.Structure[indexOfColumns].Width) {

                                        // Maps the array position back to a sheet row. In a
                                        // portion starting at row 12,502, array row 3 is sheet row
                                        // 12,504.
                                        Excel.Range errRange =
                                            activeSheet.Cells[
                                                indexOfRow + indexOfFields - 1,
                                                indexOfColumns + 1] ;
                                        errRange.Select() ;
                                        errRange.Activate() ;
                                        WinForms.MessageBox.Show(
                                            String.Format(Resources.AddInResources.cellIsTooLongError, errRange.Row, errRange.Column),
                                            Resources.AddInResources.addInName,
                                            WinForms.MessageBoxButtons.OK,
                                            WinForms.MessageBoxIcon.Error);
                                        return ret ;
                                    }
                                    dbWriter.UpdateField(
                                        table.Structure[indexOfColumns].Name,
                                        wValue);
                                }
                            }
                        }
                    }
                    // The lock is released before Commit so the writer can replace the file. Save
                    // and SaveAs take it again afterwards.
                    if (fs != null) {
                        fs.Dispose() ;
                        fs = null ;
                    }
                    dbWriter.Commit() ;
                    workbook.Saved = true ;
                    ret = true;
                }
            }
            return ret ;
        }

        /// <summary>
        /// To perform opening a DBF file for a block exclusive mode.
        /// </summary>
        /// <returns>
        /// True if unblocked opening was successful.
        /// </returns>
        private bool OpenStream()
        {
            try {
                // FileShare.Read lets others read but not write while fs stays open. Every failure
                // returns false so callers can retry or fall back to read-only.
                fs = new FileStream(fileFullName,
                                    FileMode.Open,
                                    FileAccess.ReadWrite,
                                    FileShare.Read);
                readOnly = false ;
            } catch (UnauthorizedAccessException) {
                return false ;
            } catch (System.Security.SecurityException) {
                return false ;
            } catch (IOException) {
                return false ;
            }
            return true ;
        }

        /// <summary>
        /// To open a filelocked error message.
        /// </summary>
        private void FileLockedError()
        {
            WinForms.MessageBox.Show(
                String.Format(
                    Resources.AddInResources.fileLockedError,
                    fileName),
                Resources.AddInResources.addInName,
                WinForms.MessageBoxButtons.OK,
                WinForms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// To check the current DBF table structure.
        /// </summary>
        /// <param name="currentRegion">
        /// The link to the current Excel region.
        /// </param>
        /// <returns>
        /// True if table structure is right.
        /// </returns>
        private bool CheckStructure(ExcelRange currentRegion)
        {
            int columnsNumber = currentRegion.Columns.Count ;
            // The sheet must keep exactly one column per field, in field order.
            if (table.Structure.Count != columnsNumber) {
                WinForms.MessageBox.Show(
                    String.Format(
                        Resources.AddInResources.columnNumberCouldNotChanged,
                        fileName),
                    Resources.AddInResources.addInName,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
                return false;
            }

            ExcelRange titleArea =
                new ExcelRange(
                    currentRegion.Rows[1]) ;
            object[,] fields = titleArea.Value ;
            for (int indexOfColumn = 0 ;
                 indexOfColumn < table.Structure.Count ;
                 indexOfColumn++) {

                // Headers are compared with exact, case-sensitive string equality. An empty header
                // cell counts as changed.
                if ((fields[1, indexOfColumn + 1] == null) ||
                    (fields[1, indexOfColumn + 1].ToString() != table.Structure[indexOfColumn].Name)) {

                    Excel.Range errRange =
                        activeSheet.Cells[1, indexOfColumn + 1];
                    errRange.Select() ;
                    errRange.Activate() ;
                    WinForms.MessageBox.Show(
                        String.Format(
                            Resources.AddInResources.columnNameCouldNotBeChanged,
                            fileName),
                        Resources.AddInResources.addInName,
                        WinForms.MessageBoxButtons.OK,
                        WinForms.MessageBoxIcon.Error) ;
                    return false;
                }
            }
            return true ;
        }

        /// <summary>
        /// To open the Excel workbook from the current DBF table.
        /// </summary>
        /// <param name="tableName">
        /// The name of the DBF file.
        /// </param>
        /// <param name="projectName">
        /// The name of the project where DBF file placed.
        /// </param>
        /// <returns>
        /// True if opening was successful.
        /// </returns>
        public bool Open(string tableName, string projectName)
        {
            try
            {
                fileFullName = tableName;
                fileName = new FileInfo(fileFullName).Name;
                this.projectName = projectName;

                try
                {
                    // The table is opened read-only only to fill the sheet and is closed right
                    // after. The write lock is taken later by OpenStream. An opening failure is
                    // reported as a locked file.
                    table = new DBFTable(fileFullName,
                                              DBFTable.OpeningMode.ModeReadOnly);
                }
                catch (DBFOpeningException)
                {
                    this.FileLockedError();
                    return false;
                }
                // This is an application-wide setting, set here so the new workbook has exactly
                // one sheet.
                application.SheetsInNewWorkbook = 1;

                this.workbook = CreateNewWorkbook();
                this.activeSheet =
                    this.workbook.ActiveSheet;

                string worksheetName = fileName;
                // The "project | file" name is used only if it fits in 31 characters; otherwise
                // the file name alone is used, cut to fit. Project "North" with "roads.dbf" gives
                // "North | roads.dbf", 17 characters.
                if (!String.IsNullOrEmpty(this.projectName) &&
                    (this.projectName + " | " + worksheetName).Length <= maxWorksheetNameLength)
                {
                    worksheetName = this.projectName + " | " + worksheetName;
                }
                this.activeSheet.Name =
                    worksheetName.Substring(
                        0,
                        Math.Min(worksheetName.Length, maxWorksheetNameLength));

                this.DisplayTitle(this.table, this.activeSheet);
                this.DisplayRecords(this.table, this.activeSheet);
                this.table.Close();
                // On Version 12.0 and later the filled block becomes a list object whose first row
                // is the header row.
                if (this.application.Version >= 12.0)
                {
                    // Create an Excel table
                   this.activeSheet.ListObjects.Add(
                        Excel.XlListObjectSourceType.xlSrcRange,
                        Type.Missing,
                        Type.Missing,
                        Excel.XlYesNoGuess.xlYes,
                        Type.Missing).Name = this.workbook.Name;
                }

                // The lock is tried only after the sheet is filled. The read-only suffix is added
                // only when it fits whole, so it is never cut off.
                if (!this.OpenStream())
                {
                    worksheetName = this.activeSheet.Name;
                    if ((worksheetName + " " + Resources.AddInResources.readOnlyAbbreviation).Length <=
                        maxWorksheetNameLength)
                    {
                        this.activeSheet.Name = worksheetName + " " + Resources.AddInResources.readOnlyAbbreviation;
                    }
                    this.FileLockedError();
                    this.readOnly = true;
                }
                // Filling the cells marks the workbook as changed; resetting the flag avoids a
                // save prompt for an unedited table.
                this.Saved = true;
            }
            catch (Exception exp)
            {
                // The error text gets the exception message first and the file name second.
                WinForms.MessageBox.Show(
                    String.Format(
                        String.Format(
                            Resources.AddInResources.unknownError,
                            exp.Message),
                        fileName),
                    Resources.AddInResources.addInName,
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// To set or to get a saved flag for the current workbook.
        /// </summary>
        public bool Saved
        {
            set
            {
                workbook.Saved = value;
            }

            get
            {
                return workbook.Saved;
            }
        }

        /// <summary>
        /// To create a new workbook.
        /// </summary>
        /// <returns>
        /// The link to the new workbook.
        /// </returns>
        private ExcelWorkbook CreateNewWorkbook()
        {
            return this.application.Workbooks.Add();
        }

        /// <summary>
        /// To display a title line of the current DBF table.
        /// </summary>
        /// <param name="table">
        /// The current DBF table.
        /// </param>
        /// <param name="worksheet">
        /// The worksheet where to display a title.
        /// </param>
        private void DisplayTitle(DBFTable table,
                                  Excel.Worksheet worksheet)
        {
            System.Collections.Generic.List<DBFFieldStructure> structure =
                table.Structure;
            ExcelRange fullWorksheet =
                new ExcelRange(worksheet.Cells);
            ExcelRange fieldsRange =
                fullWorksheet.Range(
                    worksheet.Cells[1, 1],
                    (worksheet.Cells[1, structure.Count]));


            // All headers are written in one assignment from a 1×N array. Each column width is set
            // from its field width.
            string[,] titleFields = new string[1, structure.Count];
            for (int indexOfField = 0 ;
                 indexOfField < structure.Count ;
                 indexOfField++) {

                titleFields[0, indexOfField] = structure[indexOfField].Name;
                ExcelRange oneField =
                    fieldsRange[1, indexOfField + 1] ;
                oneField.ColumnWidth = structure[indexOfField].Width;
            }
            fieldsRange.Value = titleFields ;
        }

        /// <summary>
        /// To display the records of the current DBF table.
        /// </summary>
        /// <param name="table">
        /// The DBF table.
        /// </param>
        /// <param name="worksheet">
        /// The worksheet where to display the records.
        /// </param>
        private void DisplayRecords(DBFTable table,
                                    Excel.Worksheet worksheet)
        {
            DBFRecords allRecords = table.FetchRecords() ;
            // Uses the same 100,000-cell portion size as saving. The buffer is allocated once and
            // reused for every portion.
            int portionLength = arraySize / table.Structure.Count ;
            if (portionLength == 0) {
                portionLength = 1 ;
            }
            string[,] partialFields =
                new string[portionLength, table.Structure.Count] ;

            int index = 0 ;
            int currentRecord = 2 ;
            foreach (DBFRecord oneRecord in allRecords) {
                // A full buffer is flushed before the next record is stored. currentRecord is the
                // sheet row of buffer row 0: with 12,500 rows per portion, rows 2 to 12,501 are
                // written first, then from 12,502.
                if (index == portionLength) {
                    this.UpdateExcel(
                        worksheet,
                        partialFields,
                        currentRecord,
                        currentRecord + index - 1,
                        table.Structure.Count) ;
                    index = 0 ;
                    currentRecord += portionLength ;
                }
                int indexOfField = 0 ;
                foreach (DBFField oneField in oneRecord.Fields) {
                    // Field values are stored in the order the record yields them, which must
                    // match the header order.
                    partialFields[index, indexOfField++] =
                        oneField.ToString() ;
                }
                index++ ;
            }
            // The final flush covers only index rows, so buffer rows left from the previous
            // portion are not written. With no records, only the header row is shown.
            if (index > 0) {
                UpdateExcel(worksheet,
                            partialFields,
                            currentRecord,
                            currentRecord + index - 1,
                            table.Structure.Count) ;
            }
        }

        /// <summary>
        /// To display a portion of records.
        /// </summary>
        /// <param name="worksheet">
        /// The link to the worksheet where to display records.
        /// </param>
        /// <param name="fields">
        /// The portion of the records.
        /// </param>
        /// <param name="rangeStart">
        /// The index of the first line.
        /// </param>
        /// <param name="rangeFinished">
        /// The index of the last line.
        /// </param>
        /// <param name="rangeWidth">
        /// The width of the row.
        /// </param>
        private void UpdateExcel(
            Excel.Worksheet worksheet,
            string[,] fields,
            int rangeStart,
            int rangeFinished,
            int rangeWidth)
        {
            ExcelRange fullWorksheet =
                new ExcelRange(worksheet.Cells);
            ExcelRange portionRange =
                fullWorksheet.Range(
                    worksheet.Cells[rangeStart, 1],
                    worksheet.Cells[rangeFinished, rangeWidth]);
            // The whole portion is written in one call; the range size must match the filled part
            // of the array.
            portionRange.Value = fields ;
        }

        /// <summary>
        /// To get the name of the current DBF file without a path.
        /// </summary>
        public string DBFName
        {
            get
            {
                return fileName;
            }
        }

        /// <summary>
        /// To get the full name of the current DBF file.
        /// </summary>
        public string FullName
        {
            get
            {
                return fileFullName;
            }
        }

        /// <summary>
        /// To get if one current DBF file is read only.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return readOnly;
            }
        }
    }
}
