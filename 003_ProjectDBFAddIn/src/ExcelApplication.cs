/*
 * Wraps an Excel Application COM object behind a small surface. Four workbook events are forwarded
 * straight to the underlying object, and the properties are read or set either directly or through
 * late-bound reflection calls. Every late-bound call passes the culture from
 * Connect.GetEnglishCulture(), so it runs under that locale rather than the user's. CommandBars
 * and Workbooks build a new wrapper around the fetched COM collection on every access.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace ProjectDBFAddIn
{
    public class ExcelApplication
    {
        private Excel.Application application;

        public ExcelApplication(Excel.Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Add and remove go straight to the COM event, and the wrapper keeps no list of handlers.
        /// To unsubscribe, pass the same delegate instance that was added.
        /// </summary>
        public event Excel.AppEvents_WorkbookOpenEventHandler WorkbookOpen
        {
            add
            {
                this.application.WorkbookOpen += value;
            }
            remove
            {
                this.application.WorkbookOpen -= value;
            }
        }

        public event Excel.AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose
        {
            add
            {
                this.application.WorkbookBeforeClose += value;
            }
            remove
            {
                this.application.WorkbookBeforeClose -= value;
            }
        }

        public event Excel.AppEvents_WorkbookActivateEventHandler WorkbookActivate
        {
            add
            {
                this.application.WorkbookActivate += value;
            }
            remove
            {
                this.application.WorkbookActivate -= value;
            }
        }

        public event Excel.AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave
        {
            add
            {
                this.application.WorkbookBeforeSave += value;
            }
            remove
            {
                this.application.WorkbookBeforeSave -= value;
            }
        }

        public ExcelCommandBars CommandBars
        {
            get
            {
                // A fresh ExcelCommandBars is created each time this property is read, so two
                // reads return different wrapper objects.
                return new ExcelCommandBars((Office.CommandBars)this.application.GetType().InvokeMember("CommandBars",
                    System.Reflection.BindingFlags.GetProperty, null, this.application, null, Connect.GetEnglishCulture()));
            }
        }

        /// <summary>
        /// Excel reports its version as a string. It is parsed with the same culture used for the
        /// call, so a value like "12.0" is read with that culture's decimal separator.
        /// </summary>
        public double Version
        {
            get
            {
                string version = (string)this.application.GetType().InvokeMember("Version",
                    System.Reflection.BindingFlags.GetProperty, null, this.application, null, Connect.GetEnglishCulture());
                return Convert.ToDouble(version, Connect.GetEnglishCulture());
            }
        }

        public Excel.Workbook ActiveWorkbook
        {
            get
            {
                return this.application.ActiveWorkbook;
            }
        }

        /// <summary>
        /// Write-only. The value is set on the application and applies to workbooks it creates
        /// afterwards.
        /// </summary>
        public int SheetsInNewWorkbook
        {
            set
            {
                this.application.GetType().InvokeMember("SheetsInNewWorkbook",
                    System.Reflection.BindingFlags.SetProperty, null, this.application, new object[] { value }, Connect.GetEnglishCulture());
            }

        }

        public ExcelWorkbooks Workbooks
        {
            get
            {
                return new ExcelWorkbooks(this.application.Workbooks);
            }
        }
    }
}
