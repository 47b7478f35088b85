// Stand-in for the Excel program: a window that registers and creates the COM add-ins of an assembly by their
// ProgId and connects them, shows their command bars as toolbars and the active worksheet as a
// grid, and raises the application's workbook events from its File and Window menus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public class HostForm : Form
    {
        private Excel.Application application = new Excel.Application();
        private List<IDTExtensibility2> addIns = new List<IDTExtensibility2>();
        private Dictionary<CommandBarControl, ToolStripItem> controls = new Dictionary<CommandBarControl, ToolStripItem>();
        private ToolStripMenuItem windowMenu = new ToolStripMenuItem("&Window");
        private DataGridView grid = new DataGridView();
        private ToolStripStatusLabel sheetTab = new ToolStripStatusLabel();
        private Excel.Worksheet shownSheet;
        private bool showing;

        [STAThread]
        public static void Main(string[] args)
        {
            System.Windows.Forms.Application.Run(new HostForm(args[0]));
        }

        /// <summary>
        /// Registers the add-in's class as `regasm /codebase` does before Excel can load it, so that
        /// the add-in finds its install folder through its CLSID.
        /// </summary>
        private static void Register(Type type, string addInPath)
        {
            using (RegistryKey clsid = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\CLSID\" + type.GUID.ToString("B").ToUpperInvariant()))
            using (RegistryKey server = clsid.CreateSubKey("InprocServer32"))
            {
                clsid.SetValue("", type.FullName);
                server.SetValue("CodeBase", new Uri(Path.GetFullPath(addInPath)).AbsoluteUri);
            }
        }

        /// <summary>
        /// Loads the add-ins of the assembly at addInPath: each public class with a ProgId that
        /// implements IDTExtensibility2 is created and connected, as Excel does at its start.
        /// </summary>
        public HostForm(string addInPath)
        {
            Width = 1200;
            Height = 700;
            grid.Dock = DockStyle.Fill;
            grid.CellEnter += CellEnter;
            Controls.Add(grid);
            StatusStrip sheetTabs = new StatusStrip();
            sheetTabs.Items.Add(sheetTab);
            Controls.Add(sheetTabs);

            Array custom = new object[0];
            foreach (Type type in Assembly.LoadFrom(addInPath).GetExportedTypes())
            {
                if (type.IsDefined(typeof(ProgIdAttribute), false) && typeof(IDTExtensibility2).IsAssignableFrom(type))
                {
                    Register(type, addInPath);
                    IDTExtensibility2 addIn = (IDTExtensibility2)Activator.CreateInstance(type);
                    addIn.OnConnection(application, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
                    addIns.Add(addIn);
                }
            }
            foreach (CommandBar bar in application.CommandBars.Where(bar => bar.Visible))
            {
                Controls.Add(Toolbar(bar));
            }

            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add("&Open...", null, (s, e) => Act(OpenFile));
            fileMenu.DropDownItems.Add("&Save", null, (s, e) => Act(() => application.ActiveWorkbook.Save()));
            fileMenu.DropDownItems.Add("&Close", null, (s, e) => Act(() => application.ActiveWorkbook.Close()));
            fileMenu.DropDownItems.Add("E&xit", null, (s, e) => Close());
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(fileMenu);
            menu.Items.Add(windowMenu);
            Controls.Add(menu);

            foreach (IDTExtensibility2 addIn in addIns)
            {
                addIn.OnStartupComplete(ref custom);
            }
            ShowState();
        }

        /// <summary>
        /// A combo shows its caption when its style is a label and raises Change when the user
        /// picks an item, the selected one too; a button raises Click.
        /// </summary>
        private ToolStrip Toolbar(CommandBar bar)
        {
            ToolStrip toolbar = new ToolStrip();
            toolbar.LayoutStyle = ToolStripLayoutStyle.Flow;
            foreach (CommandBarControl control in bar.Controls)
            {
                ToolStripItem item;
                if (control is CommandBarComboBox)
                {
                    CommandBarComboBox combo = (CommandBarComboBox)control;
                    if (combo.Style == MsoComboStyle.msoComboLabel)
                    {
                        toolbar.Items.Add(new ToolStripLabel(combo.Caption));
                    }
                    ToolStripComboBox box = new ToolStripComboBox();
                    box.DropDownStyle = ComboBoxStyle.DropDownList;
                    box.Width = 160;
                    box.DropDownWidth = 400;
                    box.ComboBox.SelectionChangeCommitted += (s, e) => Act(() => combo.Choose(box.SelectedIndex + 1));
                    combo.FocusRequested += (s, e) => box.Focus();
                    item = box;
                }
                else
                {
                    CommandBarButton button = (CommandBarButton)control;
                    item = new ToolStripButton(button.Caption, null, (s, e) => Act(button.Execute));
                }
                controls.Add(control, item);
                toolbar.Items.Add(item);
            }
            return toolbar;
        }

        /// <summary>
        /// Runs a user's action, then shows the state it leaves. As Excel does with a COM add-in,
        /// an exception from an add-in's event handler is not the host's: it is only written out.
        /// </summary>
        private void Act(Action action)
        {
            grid.EndEdit();
            WriteGrid();
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            ShowState();
        }

        private void OpenFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "dBASE files (*.dbf)|*.dbf";
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                application.Workbooks.Open(dialog.FileName);
            }
        }

        /// <summary>
        /// Reads back what the add-ins and the user left: the toolbars' items, selections, states
        /// and tooltips, the open workbooks and the active worksheet.
        /// </summary>
        private void ShowState()
        {
            showing = true;
            foreach (KeyValuePair<CommandBarControl, ToolStripItem> pair in controls)
            {
                pair.Value.Enabled = pair.Key.Enabled;
                pair.Value.ToolTipText = pair.Key.TooltipText;
                CommandBarComboBox combo = pair.Key as CommandBarComboBox;
                if (combo != null)
                {
                    ToolStripComboBox box = (ToolStripComboBox)pair.Value;
                    box.Items.Clear();
                    for (int i = 1; i <= combo.ListCount; i++)
                    {
                        box.Items.Add(combo[i]);
                    }
                    box.SelectedIndex = combo.ListIndex - 1;
                }
            }

            Excel.Workbook active = application.ActiveWorkbook;
            Text = active == null ? "Excel" : "Excel - " + active.Name;
            windowMenu.DropDownItems.Clear();
            foreach (Excel.Workbook wb in application.Workbooks)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(wb.Name, null, (s, e) => Act(wb.Activate));
                item.Checked = wb == active;
                windowMenu.DropDownItems.Add(item);
            }

            grid.Rows.Clear();
            grid.Columns.Clear();
            shownSheet = active == null ? null : (Excel.Worksheet)active.ActiveSheet;
            sheetTab.Text = shownSheet == null ? "" : shownSheet.Name;
            if (shownSheet != null)
            {
                Excel.Range region = shownSheet.Cells[1, 1].CurrentRegion;
                object[,] values = (object[,])region.Value;
                for (int column = 1; column <= region.Columns.Count; column++)
                {
                    Excel.Range cell = shownSheet.Cells[1, column];
                    DataGridViewColumn gridColumn = grid.Columns[grid.Columns.Add(cell.Address, cell.Address.Split('$')[1])];
                    gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                    gridColumn.Width = (int)(cell.ColumnWidth * 7) + 10;
                }
                for (int row = 1; row <= region.Rows.Count; row++)
                {
                    grid.Rows.Add(Enumerable.Range(1, region.Columns.Count).Select(column => values[row, column]).ToArray());
                }
                Excel.Range activeCell = application.ActiveCell;
                if (activeCell != null && activeCell.Worksheet == shownSheet && activeCell.Row < grid.RowCount && activeCell.Column <= grid.ColumnCount)
                {
                    grid.CurrentCell = grid[activeCell.Column - 1, activeCell.Row - 1];
                }
            }
            showing = false;
        }

        /// <summary>
        /// Writes the cells the user changed into the shown sheet. This is done before each action
        /// rather than on CellValueChanged, which Mono's grid raises for the first cell typed into
        /// its new row before that cell holds the value.
        /// </summary>
        private void WriteGrid()
        {
            for (int row = 0; shownSheet != null && row < grid.RowCount; row++)
            {
                for (int column = 0; column < grid.ColumnCount; column++)
                {
                    Excel.Range cell = shownSheet.Cells[row + 1, column + 1];
                    if (Convert.ToString(((object[,])cell.Value)[1, 1]) != Convert.ToString(grid[column, row].Value))
                    {
                        cell.Value = grid[column, row].Value;
                    }
                }
            }
        }

        private void CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (!showing && shownSheet != null)
            {
                shownSheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1].Select();
            }
        }

        /// <summary>
        /// Excel closes each workbook, any of which may stop the quit, then lets its add-ins go.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            grid.EndEdit();
            foreach (Excel.Workbook wb in application.Workbooks.ToList())
            {
                bool closed = false;
                Act(() => closed = wb.Close());
                if (!closed)
                {
                    e.Cancel = true;
                    return;
                }
            }
            Array custom = new object[0];
            foreach (IDTExtensibility2 addIn in addIns)
            {
                addIn.OnBeginShutdown(ref custom);
                addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            }
            base.OnFormClosing(e);
        }
    }
}
