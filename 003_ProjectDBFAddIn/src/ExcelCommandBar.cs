/*
 * Wraps an Office command bar and an Excel workbook so the add-in can read and set their
 * properties, some through the typed interop interfaces and some late-bound through reflection.
 * Late-bound members call InvokeMember on the COM object's runtime type and pass the culture from
 * Connect.GetEnglishCulture, while the bar's position and size go straight to the typed
 * CommandBar. Each wrapper holds only the COM reference given to its constructor and keeps no
 * other state.
 */
using System;
using Extensibility;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Xml.XPath;


namespace ProjectDBFAddIn {
	public class ExcelCommandBar {
		private Microsoft.Office.Core.CommandBar commandBar;
		public ExcelCommandBar(Microsoft.Office.Core.CommandBar commandBar) {
			this.commandBar = commandBar;
		}
		/// <summary>
		/// Name, Protection, Enabled and Visible have setters only, so callers can change these
		/// values through the wrapper but never read them back from it.
		/// </summary>
		public string Name {
			set{ commandBar.GetType().InvokeMember("Name",System.Reflection.BindingFlags.SetProperty,null,commandBar,new object[] {value}, Connect.GetEnglishCulture());}
		}
		public Microsoft.Office.Core.MsoBarProtection Protection {
			set{ commandBar.GetType().InvokeMember("Protection",System.Reflection.BindingFlags.SetProperty,null,commandBar,new object[] {value}, Connect.GetEnglishCulture());}
		}
		public ExcelCommandBarControls Controls {
			// Each read fetches the controls collection late-bound and builds a new
			// ExcelCommandBarControls around it, so two reads never return the same wrapper
			// instance.
			get{ return new ExcelCommandBarControls((Microsoft.Office.Core.CommandBarControls)commandBar.GetType().InvokeMember("Controls",System.Reflection.BindingFlags.GetProperty,null,commandBar,null, Connect.GetEnglishCulture()));}
		}
		public bool Enabled  {
			set{ commandBar.GetType().InvokeMember("Enabled",System.Reflection.BindingFlags.SetProperty,null,commandBar,new object[] {value}, Connect.GetEnglishCulture());}
		}
		public bool Visible {
			set{ commandBar.GetType().InvokeMember("Visible",System.Reflection.BindingFlags.SetProperty,null,commandBar,new object[] {value}, Connect.GetEnglishCulture());}
		}
		public Microsoft.Office.Core.MsoBarPosition Position {
			get{ return commandBar.Position;}
			set{ commandBar.Position = value;}
		}
		public int Top {
			get{ return commandBar.Top;}
			set{ commandBar.Top = value;}
		}
		public int Height {
			get{ return commandBar.Height;}
			set{ commandBar.Height = value;}
		}
		public int Left {
			get{ return commandBar.Left;}
			set{ commandBar.Left = value;}
		}
		public int Width {
			get{ return commandBar.Width;}
			set{ commandBar.Width = value;}
		}
		public int RowIndex {
			get{ return commandBar.RowIndex;}
			set{ commandBar.RowIndex = value;}
		}
	}

	public class ExcelWorkbook {
		private Microsoft.Office.Interop.Excel.Workbook workbook;
		public ExcelWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook) {
			this.workbook = workbook;
		}
		public bool Saved {
			// The boxed late-bound result is unboxed straight to bool.
			get{ return (bool)workbook.GetType().InvokeMember("Saved",System.Reflection.BindingFlags.GetProperty,null,workbook,null, Connect.GetEnglishCulture());}
			set{ workbook.GetType().InvokeMember("Saved",System.Reflection.BindingFlags.SetProperty,null,workbook,new object[] {value}, Connect.GetEnglishCulture());}
		}
		public Microsoft.Office.Interop.Excel.Worksheet ActiveSheet {
			// The cast throws InvalidCastException when the active sheet is not a worksheet, for
			// example a chart sheet.
			get{ return (Microsoft.Office.Interop.Excel.Worksheet)workbook.ActiveSheet; }
		}
		public string Name {
			get{ return workbook.Name; }
		}
		public Microsoft.Office.Interop.Excel.Workbook Workbook {
			get{ return workbook;}
		}
		/// <summary>
		/// Static and taking the raw Workbook rather than an ExcelWorkbook; Convert.ToInt32 turns
		/// the boxed late-bound result into an int, which is then cast to XlFileFormat.
		/// </summary>
		public static Microsoft.Office.Interop.Excel.XlFileFormat FileFormat(Microsoft.Office.Interop.Excel.Workbook wb) {
			return (Microsoft.Office.Interop.Excel.XlFileFormat)Convert.ToInt32(wb.GetType().InvokeMember("FileFormat",System.Reflection.BindingFlags.GetProperty,null,wb,null, Connect.GetEnglishCulture()));
		}
	}

}
