/*
 * Adds a toolbar to Excel for opening DBF tables as workbooks and writing them back only through
 * the add-in's own buttons. A DBF can be picked directly with a file dialog, or through a chain of
 * three combos: a master.dbf path loads a list of SCADA projects, and a chosen project loads that
 * project's tables, minus an exclusion list. Each combo's change handler enables and refills the
 * next combo, and the `projects` and `tables` fields hold the lists that the handlers later look
 * names up in. Workbooks opened this way are tracked by a WorkbooksManager, which the Excel save,
 * close and activate handlers consult. Toolbar position, the master.dbf path, the last project and
 * the save mode persist between sessions, and `ExcelWorkbooks` creates new workbooks through a
 * late-bound call made under an English culture.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using ProjectDBFAddIn.Resources;

namespace ProjectDBFAddIn
{
	[GuidAttribute("A6465CA5-784E-43FE-A77D-4414CE82D273"),
           ProgId("ProjectDBFAddIn.Connect")]
	public partial class Connect : IDTExtensibility2
	{
        // toolbar's position storing keys
        private const string PositionSubkey = "Position";
        /// <summary>
        /// Names of the DWORD values under the Position subkey; StorePosition writes each one and
        /// RestorePosition reads the same names back, so a rename here orphans previously stored
        /// values.
        /// </summary>
        private const string PositionValue  = "position";
        private const string Top            = "top";
        private const string Left           = "left";
        private const string Height         = "height";
        private const string Width          = "width";
        private const string RowIndex       = "row";

        // AddIn's settings storing registry key
        private static string[] AddInRegistryKey =
                { "SOFTWARE",
                  "Torleren",
                  "ProjectDBFAddIn" };

        // Culture for English language support. Must be invariantly used when invoking
        // functions in Excel OLE API. Hope this is the best way - using system's current
        // locale can lead to exceptions on languages such as Russian.
        private static CultureInfo englishCulture = new CultureInfo("en-US");

        // AddIn's environment
        private ExcelApplication          excelApplication;
        /// <summary>
        /// Toolbar controls are created in OnConnection and stay null until then; every change and
        /// click handler dereferences them, so the handlers must not run before OnConnection has
        /// finished building the toolbar.
        /// </summary>
        private ExcelCommandBarComboBox   pathToMasterDbf;
        private ExcelCommandBarComboBox   scadaProject;
        private ExcelCommandBarComboBox   scadaTable;
        private ExcelCommandBarButton     dbfSaveButton;
        private ExcelCommandBarButton     dbfSaveAsButton;
        private ExcelCommandBarButton     openDBFButton;
        private ExcelCommandBarComboBox   saveSettings;
        private List<Workbook>            dbfWorkbooks = new List<Workbook>();
        /// <summary>
        /// Project list from the last successful load in InitSCADAProjectCombo, null until then;
        /// SCADAProjectChange and InitSCADATablesCombo look up the selected project name in it.
        /// </summary>
        private SCADAProjects             projects;
        /// <summary>
        /// Table list from the last load in InitSCADATablesCombo; SCADATableChange resolves the
        /// picked table name to a file path through it.
        /// </summary>
        private SCADATables               tables;
        private CultureInfo               culture = new CultureInfo("en-US");
        /// <summary>
        /// Tracks the workbooks opened from DBF files; the save, close, activate and button
        /// handlers all decide whether a workbook belongs to the add-in by asking it.
        /// </summary>
        private WorkbooksManager          WbManager;

        // storing toolbar environment
        private Dictionary<string, OpenedFile> files = new Dictionary<string, OpenedFile>();
        /// <summary>
        /// Created in OnConnection, holds every combo and button the add-in adds, and is the bar
        /// whose position is saved and restored.
        /// </summary>
        private ExcelCommandBar addInToolbar;


        // ****************************** //
        // Methods from IDTExtensibility2 //
        // ****************************** //


		public Connect()
		{
            // Set future resources' culture to CultureInfo.CurrentCulture
            ProjectDBFAddIn.Resources.AddInResources.Culture = CultureInfo.CurrentCulture;
		}

        // callback for workbook activating event
        public void WorkbookActivate(Excel.Workbook Wb)
        {
            // Both flags start false, so any workbook the manager does not track leaves both save
            // buttons disabled. The method is also called directly after Save As and after opening
            // a table, so the buttons update without waiting for Excel's own activation event.
            bool enabled     = false;
            bool saveAsReady = false;

            // determine if actve workbook has DBF in association
            AddInWorkbook addInWb = WbManager.GetWorkbook(Wb);
            // A null result means the workbook was not opened through WbManager, for example an
            // ordinary spreadsheet.
            if (addInWb != null)
            {
                // save as button is always enabled for DBF-associated workbooks
                saveAsReady = true;

                // save button should be tuned
                if (!addInWb.ReadOnly)
                {
                    // The tooltip names the DBF file that the Save button will write to.
                    dbfSaveButton.TooltipText = addInWb.FullName;
                    enabled = true;
                }
                else
                {
                    // A read-only DBF keeps Save disabled, and the tooltip appends the read-only
                    // tag so the user sees why; Save As stays available to write a copy elsewhere.
                    dbfSaveButton.TooltipText = addInWb.FullName + " [" + Resources.AddInResources.readOnly + "]";
                }
            }
            else
            {
                // Cleared so that the path of a previously active DBF does not linger on a button
                // that is now disabled.
                dbfSaveButton.TooltipText = null;
            }

            // enable save button only if active workbook has been opened with save command
            dbfSaveButton.Enabled = enabled;
            dbfSaveAsButton.Enabled = saveAsReady;
        }

		/// <summary>
		/// Order matters. The Excel wrapper and WbManager must exist before the events are hooked,
		/// because WorkbookActivate uses WbManager. The toolbar must exist before controls are
		/// added to it. The path combo must be filled, which loads the projects, before
		/// RestoreLastProject, which only searches the items already in the project combo.
		/// </summary>
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
            excelApplication = new ExcelApplication((Excel.Application)application);
            WbManager = new WorkbooksManager(excelApplication);

            // workbook events
            excelApplication.WorkbookActivate    += WorkbookActivate;
            excelApplication.WorkbookBeforeSave  += BeforeSave;
            excelApplication.WorkbookOpen        += OnOpen;
            excelApplication.WorkbookBeforeClose += BeforeClose;

            // add-in's toolbar; OnDisconnection finds it by its name
            addInToolbar = excelApplication.CommandBars.Add(Resources.AddInResources.addInName,
                                                            MsoBarPosition.msoBarTop, false, true);
            addInToolbar.Visible = true;
            addInToolbar.Enabled = true;
            // The stored position is restored only when the version number is below 12;
            // OnDisconnection applies the same test before storing it, so both sides cover the
            // same Excel versions.
            if (excelApplication.Version < 12)
            {
                RestorePosition(addInToolbar);
            }

            // the combos and buttons, captions shown beside them
            pathToMasterDbf = AddComboBox(Resources.AddInResources.pathToMasterDBFComboCaption, PathToMasterDBFChange);
            scadaProject    = AddComboBox(Resources.AddInResources.scadaProjectComboCaption, SCADAProjectChange);
            scadaTable      = AddComboBox(Resources.AddInResources.scadaTableComboCaption, SCADATableChange);
            openDBFButton   = AddButton(Resources.AddInResources.openDBFButtonCaption, OpenDBFClick);
            dbfSaveButton   = AddButton(Resources.AddInResources.saveDBFButtonCaption, SaveDBFClick);
            dbfSaveAsButton = AddButton(Resources.AddInResources.saveAsButtonCaption, SaveAsClick);

            // save buttons wait for a workbook opened from DBF
            dbfSaveButton.Enabled   = false;
            dbfSaveAsButton.Enabled = false;

            // saving mode: items in the order of AddInSettings.SaveSettings
            saveSettings = addInToolbar.Controls.AddComboBox(true);
            // The save mode is kept as a 1-based list position cast to and from
            // AddInSettings.SaveSettings, here and in SaveSettingsChange. An enum value of 1
            // selects the first item, save and reindex, and 2 selects save only. Adding or
            // reordering items, or renumbering the enum, would silently change which mode is
            // stored.
            saveSettings.AddItem(Resources.AddInResources.saveOptionSaveAndReindex, 1);
            saveSettings.AddItem(Resources.AddInResources.saveOptionSaveOnly, 2);
            saveSettings.ListIndex = (int)AddInSettings.GetSaveDBFSettings();
            saveSettings.Change += SaveSettingsChange;

            // last master.dbf path and SCADA project
            InitPathToMasterDbfCombo();
            RestoreLastProject();
		}

        /// <summary>
        /// Creates a label-style combo showing its caption beside the box and hooks the given
        /// change handler; the wrapper is returned so the caller can keep it in a field.
        /// </summary>
        private ExcelCommandBarComboBox AddComboBox(string caption, _CommandBarComboBoxEvents_ChangeEventHandler change)
        {
            ExcelCommandBarComboBox comboBox = addInToolbar.Controls.AddComboBox(true);
            comboBox.Caption = caption;
            comboBox.Style = MsoComboStyle.msoComboLabel;
            comboBox.Change += change;
            return comboBox;
        }

        /// <summary>
        /// Creates a caption-only button and hooks the given click handler.
        /// </summary>
        private ExcelCommandBarButton AddButton(string caption, _CommandBarButtonEvents_ClickEventHandler click)
        {
            ExcelCommandBarButton button = addInToolbar.Controls.AddButton(true);
            button.Caption = caption;
            button.Style = MsoButtonStyle.msoButtonCaption;
            button.Click += click;
            return button;
        }

		/// <summary>
		/// The host raises OnBeginShutdown only when Excel itself shuts down, so for any other
		/// unload it is called here. The toolbar position is then saved, with failures logged
		/// rather than thrown so that disconnection still completes.
		/// </summary>
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
            if (disconnectMode != ext_DisconnectMode.ext_dm_HostShutdown)
            {
                OnBeginShutdown(ref custom);
            }

            // file is closed - store toolbar position in registry
            try
            {
                // row change shortcut's position will be stored, too
                if (excelApplication.Version < 12)
                {
                    // The toolbar is found by the same resource name that OnConnection passed when
                    // creating it, so the two must stay equal.
                    StorePosition(excelApplication.CommandBars[Resources.AddInResources.addInName]);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error storing toolbar's position: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        /// <summary>
        /// Required by IDTExtensibility2; the add-in does nothing on these notifications.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom)
        {
        }
        
        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }


        // ***************** // 
        // Event callbacks   //
        // ***************** // 


        private void BeforeSave(Excel.Workbook wb, bool SaveAsUI, ref bool Cancel)
        {
            // For tracked workbooks, Excel's own save is cancelled whether or not the Save As
            // dialog was requested. A DBF is therefore written only through the add-in's Save and
            // Save As buttons; other workbooks save normally.
            try
            {
                if (WbManager.HasWorkbook(wb))
                {
                    MessageBox.Show(Resources.AddInResources.useSaveDBFButtonMessage,
                                    Resources.AddInResources.addInName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand);

                    // cancel saving
                    Cancel = true;
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error storing toolbar's position: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        private void OnOpen(Excel.Workbook wb)
        {
            try 
            {
                // Warns whenever Excel opens a workbook in dBASE III or IV format; other formats
                // pass silently, and any failure while reading the format is logged instead of
                // being raised into Excel.
                XlFileFormat fileFormat = ExcelWorkbook.FileFormat(wb);
                if (fileFormat == XlFileFormat.xlDBF3 || fileFormat == XlFileFormat.xlDBF4)
                {
                    MessageBox.Show(Resources.AddInResources.openWarning,
                                    Resources.AddInResources.addInName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Error storing toolbar's position: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        private void BeforeClose(Excel.Workbook wb, ref bool cancel)
        {
            // Only tracked workbooks with unsaved changes are prompted. Yes saves and ends the
            // loop, but repeats the question if the save returns false. No marks the workbook
            // saved and lets it close. Cancel stops the close and returns before removal, so the
            // workbook stays tracked.
            AddInWorkbook AddInWb = WbManager.GetWorkbook(wb);
            if (AddInWb != null)
            {
                if (!AddInWb.Saved)
                {
                    while (true)
                    {
                        // ask user to save DBF file
                        DialogResult answer = MessageBox.Show(
                            string.Format(Resources.AddInResources.needSaveChangesMessage, AddInWb.DBFName),
                            Resources.AddInResources.addInName,
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Exclamation);

                        // deal with user answer
                        if (answer == DialogResult.Yes)
                        {
                            // A false result, for example an aborted save, leads to `continue`,
                            // which asks the question again rather than closing with unsaved data.
                            if (AddInWb.Save(true))
                            {
                                break;
                            }
                           
                            // if file saving was aborted - ask once more
                            continue;
                        }
                        else if (answer == DialogResult.No)
                        {
                            AddInWb.Saved = true;
                            break;
                        }
                        else if (answer == DialogResult.Cancel)
                        {
                            // abort closing - dbf file should be saved
                            cancel = true;
                            return;
                        }
                    }
                }

                // Reached when the changes were saved, discarded, or there were none; untracking
                // here keeps the manager from holding a workbook Excel is about to close.
                WbManager.Remove(wb);
            }
        }

        // callback for changing tracked DBF file
        private void PathToMasterDBFChange(CommandBarComboBox ctrl)
        {
            // The combo only ever lists the stored path plus a sentinel item for entering a new
            // one. Picking the sentinel opens a dialog. A cancelled dialog leaves the sentinel
            // selected, so the project combo ends up disabled. A new path is stored, the project
            // combo is cleared, and the path combo is rebuilt with the new path selected.
            try
            {
                // get current value of combobox
                string selectedPath = pathToMasterDbf.Text;

                // get latest master.dbf path
                string storedPath = LastSelectedSettings.RetrievePathToMasterDBF();

                // check if user wants to enter new path
                if (selectedPath == Resources.AddInResources.enterNewPathString)
                {
                    // get new path through file selection dialog
                    OpenFileDialog OpenFileDlg = new OpenFileDialog();
                    OpenFileDlg.Title = Resources.AddInResources.pathToMasterDBFDialogTitle;
                    // The filter pattern matches only files literally named master.dbf, so no
                    // other file can be chosen.
                    OpenFileDlg.Filter = Resources.AddInResources.pathToMasterDBFDialogFilter + "|master.dbf";
                    // The dialog result is not checked; a cancelled dialog leaves FileName empty,
                    // and the branch below handles that case.
                    OpenFileDlg.ShowDialog();
                    string chosenPath = OpenFileDlg.FileName;

                    // parse the result of dialog box work
                    if (string.IsNullOrEmpty(chosenPath))
                    {
                        // no path was chosen - get back selected value
                        pathToMasterDbf.TooltipText = selectedPath;
                    }
                    else
                    {
                        // new path was chosen - store it and reinit project combobox
                        if (storedPath != chosenPath)
                        {
                            // The path is stored only when it differs from the stored one. The
                            // project and table combos are then cleared, since their contents
                            // belonged to the old master.dbf.
                            LastSelectedSettings.SavePathToMasterDBF(chosenPath);

                            // disable project combo
                            EnableProjectCombo(false);
                        }

                        // retrieve master.dbf add it on top of drop-down box
                        InitPathToMasterDbfCombo();
                    }
                }
                else
                {
                    // A normal pick can only be the stored path, so the tooltip shows it in full.
                    pathToMasterDbf.TooltipText = storedPath;
                }

                // Decided from the combo text after the dialog branch has run. If the dialog was
                // cancelled the text is still the sentinel and projects are disabled; if a path
                // was chosen it is the path and projects are enabled and reloaded.
                bool enableProjectCombo = pathToMasterDbf.Text != Resources.AddInResources.enterNewPathString;

                // enable project combo only if path to master.dbf has selected
                EnableProjectCombo(enableProjectCombo);
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during working with pathToMasterDbf combo box: {0}",
                                     e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        // callback for changing current SCADA project
        private void SCADAProjectChange(CommandBarComboBox ctrl)
        {
            try
            {
                // The name is saved even when it is the placeholder item; RestoreLastProject then
                // matches the placeholder on the next start and leaves the table combo disabled.
                string project = scadaProject.Text;

                // save last selected SCADA project name
                LastSelectedSettings.SaveLastProject(project);

                // enable/disable table combo depending on the selection
                bool enableTableCombo =
                    project != Resources.AddInResources.scadaProjectComboText;
                // A real project enables the table combo, which loads its tables; the placeholder
                // clears and disables it.
                EnableTableCombo(enableTableCombo);

                // check if projects are found
                Dictionary<string, SCADAProjects.SCADAProject> projectList = projects.Projects;
                if (projectList != null)
                {
                    // set tooltip
                    if (project == Resources.AddInResources.scadaProjectComboText)
                    {
                        scadaProject.TooltipText = Resources.AddInResources.scadaProjectComboText;
                    }
                    else
                    {
                        // Indexing throws for a name missing from the loaded list. The catch below
                        // logs the exception, and the dropdown is not refreshed in that case.
                        scadaProject.TooltipText = projectList[project].path;
                    }

                    // initialize drop down
                    InitSCADATablesCombo();
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during working with scadaProject combo box: {0}",
                                     e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        // show the path to opened DBF file in tooltip
        private void SCADATableChange(CommandBarComboBox ctrl)
        {
            // The picked name is read before ListIndex is reset, because resetting the index
            // changes the combo's Text back to the placeholder. A name not present in `tables`,
            // such as the placeholder itself, throws on lookup, and the catch rebuilds the list. A
            // failed open also rebuilds the list, since the table may no longer exist.
            try
            {
                string curTable = scadaTable.Text;

                // check if any tables are found
                Dictionary<string, SCADATables.SCADATable> tablesList = tables.Tables;
                if (tablesList != null)
                {
                    // leave opened project name in place of table
                    scadaTable.ListIndex = 1;

                    // retrieve DBF file
                    if (OpenDBFTable(tablesList[curTable].tablePath, scadaProject.Text))
                    {
                        // set tooltip
                        if (curTable == Resources.AddInResources.scadaTableComboText)
                        {
                            scadaTable.TooltipText = Resources.AddInResources.scadaTableComboText;
                        }
                        else
                        {
                            scadaTable.TooltipText = tablesList[curTable].tablePath;
                        }
                    }
                    else
                    {
                        // update scada table list
                        InitSCADATablesCombo();
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during working with scadaTable combo box: {0}",
                                     e.Message);
                LogMessenger.SourceCodeRefMessage(message);

                // update scada table list
                InitSCADATablesCombo();
                // Focus returns to the rebuilt table list so the user can pick again.
                scadaTable.SetFocus();
            }
        }

        // callback for changing saving settings
        private void SaveSettingsChange(CommandBarComboBox ctrl)
        {
            // Stores the 1-based list position as the enum value, which relies on the item order
            // set up in OnConnection.
            AddInSettings.SetSaveDBFSettings((AddInSettings.SaveSettings) saveSettings.ListIndex);
        }

        // DBF saving callback (save provided DBF file to master.dbf or to custom location)
        private void SaveDBFClick(CommandBarButton cmdBarbutton, ref bool cancel)
        {
            // Acts on the active workbook and does nothing when it is not tracked;
            // WorkbookActivate already keeps the button disabled in that case. Reindex failures
            // are reported as a warning, while other save errors are reported as errors; the
            // specific catch must come before the general one.
            AddInWorkbook wb = WbManager.GetWorkbook(excelApplication.ActiveWorkbook);

            if (wb != null)
            {
                try
                {
                    wb.Save(false);
                }
                catch (DBFNDXException e)
                {
                    // The DBF was written but its index could not be rebuilt, hence a warning
                    // rather than an error.
                    string message = string.Format("Exception occured during reindexing: {0}", e.Message);
                    LogMessenger.SourceCodeRefMessage(message);
                    MessageBox.Show(string.Format(Resources.AddInResources.reindexError, wb.DBFName),
                                    Resources.AddInResources.addInName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                }
                catch (Exception e)
                {
                    string message = string.Format("Unknown exception occured during saving DBF table: {0}", e.Message);
                    LogMessenger.SourceCodeRefMessage(message);
                    MessageBox.Show(string.Format(Resources.AddInResources.dbfSaveError, wb.DBFName),
                                    Resources.AddInResources.addInName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
            }
        }

        // DBF saving as... (users select DBF file to save to)
        private void SaveAsClick(CommandBarButton cmdBarbutton, ref bool cancel)
        {
            // A null or empty file name, from a cancelled dialog, does nothing. After a successful
            // Save As, WorkbookActivate recomputes the Save button's tooltip and enabled state
            // from the workbook's new name and read-only flag.
            AddInWorkbook wb = WbManager.GetWorkbook(excelApplication.ActiveWorkbook);
            if (wb != null)
            {
                try
                {
                    // retrieve user input
                    string saveTo = GetSaveAsFileName();
                    if (!string.IsNullOrEmpty(saveTo))
                    {
                        if(wb.SaveAs(saveTo))
                        {
                            WorkbookActivate(wb.Workbook);
                        }
                    }
                }
                catch (DBFNDXException e)
                {
                    string message = string.Format("Exception occured during reindexing: {0}", e.Message);
                    LogMessenger.SourceCodeRefMessage(message);
                    MessageBox.Show(string.Format(Resources.AddInResources.reindexError, wb.DBFName),
                                    Resources.AddInResources.addInName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                }
                catch (Exception e)
                {
                    string message = string.Format("Unknown exception occured during saving DBF table: {0}", e.Message);
                    LogMessenger.SourceCodeRefMessage(message);
                    MessageBox.Show(string.Format(Resources.AddInResources.dbfSaveError, wb.DBFName),
                                    Resources.AddInResources.addInName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }
            }
        }

        // DBF opening callback
        private void OpenDBFClick(CommandBarButton cmdBarbutton, ref bool cancel)
        {
            // Opens any .dbf chosen by the user with no project name, since the file does not come
            // from the SCADA project combo. The result is ignored because OpenDBFTable already
            // activates the workbook on success.
            try
            {
                // open a file dialog
                OpenFileDialog OpenFileDlg = new OpenFileDialog();
                OpenFileDlg.Filter = Resources.AddInResources.dbfFilesFilter + "|*.dbf";
                OpenFileDlg.DefaultExt = "dbf";

                // read the file path
                if (OpenFileDlg.ShowDialog() == DialogResult.OK)
                {
                    OpenDBFTable(OpenFileDlg.FileName, null);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during opening DBF file: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }


        // ****************** // 
        // AddIn environement //
        // ****************** // 


        // make drop-down list for pathToMasterDbf combo
        private void InitPathToMasterDbfCombo()
        {
            // Rebuilds the list as the stored path at position 1, when one exists, followed by the
            // sentinel, and selects position 1. With no stored path only the sentinel exists, so
            // it is selected and the project combo is disabled. With a stored path, that path is
            // selected and the projects are loaded.
            try
            {
                // check if pathToMasterDbf is not null
                if (pathToMasterDbf == null)
                {
                    string message = "pathToMasterDbf combo is null";
                    LogMessenger.SourceCodeRefMessage(message);
                    return;
                }

                // clear combo
                pathToMasterDbf.Clear();

                // fill in master.dbf path list
                string storedPath = LastSelectedSettings.RetrievePathToMasterDBF();
                // Positions in CommandBar combos start at 1, so counting starts at 1 and the
                // sentinel lands at 1 or 2 depending on whether a path is stored.
                int newIndex = 1;
                if (!string.IsNullOrEmpty(storedPath))
                {
                    pathToMasterDbf.AddItem(storedPath, newIndex++);
                }

                // fill in the props for new path choose
                pathToMasterDbf.AddItem(Resources.AddInResources.enterNewPathString, newIndex++);

                // selecte appripriate index
                pathToMasterDbf.ListIndex = 1;

                // tooltip provides current selection
                pathToMasterDbf.TooltipText = pathToMasterDbf.Text;

                // enable project combo only if path has been setted
                bool enableProjectCombo =
                    pathToMasterDbf.Text != Resources.AddInResources.enterNewPathString;
                EnableProjectCombo(enableProjectCombo);
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during working with pathToMasterDbf combo: {0}",
                                     e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        // enable/disable project combo control on add-in toolbar
        private void EnableProjectCombo(bool enable)
        {
            // Enabling also loads the projects. Disabling clears the project combo and cascades to
            // the table combo, so a table can never be chosen without a project.
            if (enable)
            {
                scadaProject.Enabled = true;
                InitSCADAProjectCombo();
            }
            else
            {
                scadaProject.Clear();
                scadaProject.TooltipText = Resources.AddInResources.scadaProjectComboText;
                scadaProject.Enabled = false;

                // be sure that table combo is disabled
                EnableTableCombo(false);
            }
        }

        // enable/disable table combo control on add-in toolbar
        private void EnableTableCombo(bool enable)
        {
            // Enabling also loads the tables of the currently selected project; disabling empties
            // the combo and resets its tooltip to the placeholder text.
            if (enable)
            {
                scadaTable.Enabled = true;
                InitSCADATablesCombo();
            }
            else
            {
                scadaTable.Clear();
                scadaTable.TooltipText = Resources.AddInResources.scadaTableComboText;
                scadaTable.Enabled = false;
            }
        }

        // init drop-down menu for scadaProject combobox
        private void InitSCADAProjectCombo()
        {
            // The combo is reset to the placeholder and the table combo is disabled before
            // anything is loaded. Projects are read only if the combo text equals the stored
            // master.dbf path; otherwise the combo is left with just the placeholder and
            // `projects` keeps its earlier value. A missing directory or file clears the stored
            // path through InvalidPathToMasterDBFHandler.
            try
            {
                // get master.dbf path
                string curPath = pathToMasterDbf.Text;

                // clear combobox
                scadaProject.Clear();

                // add first item
                int index = 1;
                scadaProject.AddItem(Resources.AddInResources.scadaProjectComboText, index++);

                // select first item
                scadaProject.ListIndex = 1;

                // update tooltip
                scadaProject.TooltipText = scadaProject.Text;

                // initialize DBF Table combo
                EnableTableCombo(false);

                // make sure that user hasn't changed master.dbf path
                string storedPath = LastSelectedSettings.RetrievePathToMasterDBF();
                if (storedPath != curPath)
                {
                    // For example, when the path combo shows the sentinel while a path is stored,
                    // the texts differ and loading stops here.
                    return;
                }

                // get list of SCADA projects on the SCADA Studio
                projects = new SCADAProjects(storedPath);
                // May throw DirectoryNotFoundException or FileNotFoundException when master.dbf or
                // its folder has gone; both are caught below.
                projects.RetrieveProjectsList();

                // check if any projects are found and add them to the combobox
                Dictionary<string, SCADAProjects.SCADAProject> projectList = projects.Projects;
                if (projectList != null)
                {
                    // sort the projects list
                    string[] projectNames = new string[projectList.Keys.Count];
                    projectList.Keys.CopyTo(projectNames, 0);
                    // Names are sorted with the default string comparer and appended after the
                    // placeholder, at positions 2 and up.
                    Array.Sort(projectNames);

                    // add it to the dropdown list of combo
                    foreach (string str in projectNames)
                    {
                        scadaProject.AddItem(str, index++);
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
                InvalidPathToMasterDBFHandler();
            }
            catch (FileNotFoundException)
            {
                InvalidPathToMasterDBFHandler();
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during working with scadaProject combo: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        // init drop-down menu for scadaTable combo
        private void InitSCADATablesCombo()
        {
            // Resets the combo to the placeholder and then stops early when no projects are loaded
            // or the selected name is not a loaded project, which covers the placeholder. When the
            // project directory no longer exists, the project combo is reloaded instead, which
            // also disables this combo.
            try
            {
                // get current project name
                string project = scadaProject.Text;

                // clear combobox
                scadaTable.Clear();

                // add first item
                int index = 1;
                scadaTable.AddItem(Resources.AddInResources.scadaTableComboText, index++);

                // select first item
                scadaTable.ListIndex = 1;

                // update tooltip
                scadaTable.TooltipText = scadaTable.Text;

                // find projects are known
                if (projects == null)
                {
                    return;
                }

                // find tables in the project
                Dictionary<string, SCADAProjects.SCADAProject> projectList = projects.Projects;
                if (!projectList.ContainsKey(project))
                {
                    return;
                }
                SCADAProjects.SCADAProject projectInfo = projectList[project];
                if (!Directory.Exists(projectInfo.path))
                {
                    // update projectList
                    InitSCADAProjectCombo();
                    return;
                }
                // Loads the table list from the selected project's directory; the result becomes
                // the lookup used by SCADATableChange.
                tables = new SCADATables(projectInfo.path);
                tables.RetrieveTableList();

                // check if any tables are found
                Dictionary<string, SCADATables.SCADATable> tablesList = tables.Tables;
                if (tablesList != null)
                {
                    // prepare exclude list
                    ExcludeList excludedList = new ExcludeList(InstallPath.GetInstallDir());
                    excludedList.CreateList();

                    // sort the tables list
                    string[] tableNames = new string[tablesList.Count];
                    SCADATables.SCADATable[] tableStructs = new SCADATables.SCADATable[tablesList.Count];
                    tablesList.Keys.CopyTo(tableNames, 0);
                    tablesList.Values.CopyTo(tableStructs, 0);
                    // Sorts the names and reorders the table structs alongside them, so
                    // tableStructs[i] stays paired with tableNames[i] after sorting.
                    Array.Sort(tableNames, tableStructs);

                    // add it to the dropdown list of combo
                    for (int i = 0; i < tableNames.Length; i++)
                    {
                        // Exclusion is tested on the struct's tableName, while the combo shows the
                        // dictionary key, which need not be the same text.
                        if (!excludedList.IsExcludedTable(tableStructs[i].tableName))
                        {
                            scadaTable.AddItem(tableNames[i], index++);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Unknown exception occured during working with scadaTable combo: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
            }
        }

        // register new file in dictionary
        private void AddOpenedFile(string fileName, bool isReadOnly)
        {
            // Re-registering a name replaces the old entry; any stream the old entry held is
            // closed first.
            if (files.ContainsKey(fileName))
            {
                if (files[fileName].fs != null)
                {
                    files[fileName].fs.Close();
                }
                files.Remove(fileName);
            }

            // Writable entries keep the file open for read and write while allowing other readers
            // only, so other processes cannot write it while it is registered. Read-only entries
            // hold neither a FileInfo nor a stream.
            OpenedFile of = new OpenedFile();
            of.readOnly = isReadOnly;
        	if (!of.readOnly) 
            {
        		of.fi = new FileInfo(fileName);
        	    // If the open throws, for a missing or locked file, the exception leaves this
        	    // method with nothing added, and any earlier entry under the same name has already
        	    // been removed.
        	    of.fs = of.fi.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            
            files.Add(fileName, of);
        }

        // invalid value of added item in project combo box custom action
        private void InvalidPathToMasterDBFHandler()
        {
            // Logs the bad path, removes it from storage and rebuilds the path combo. With no
            // stored path that combo shows only the sentinel, so the project and table combos end
            // up disabled, and the call chain stops there rather than recursing.
            string message = string.Format("Wrong Path to master.dbf - directory was removed or cell_text in registry was changed: {0}",
                                 pathToMasterDbf.Text);
            LogMessenger.SourceCodeRefMessage(message);

            // remove invalid value from the registry
            LastSelectedSettings.RemoveMasterDBFLocation();

            // update combo box content
            InitPathToMasterDbfCombo();
        }


        #region Common_Functions

        /// <summary>
        /// Returns the shared static array itself, not a copy, so a caller that modified an element
        /// would change the registry path for every later call.
        /// </summary>
        public static string[] GetAddInRegistryKey()
        {
            return AddInRegistryKey;
        }

        /// <summary>
        /// Opens the add-in key under HKEY_CURRENT_USER for writing, then its Position subkey, and
        /// writes the docking position as the integer value of MsoBarPosition together with row,
        /// coordinates and size.
        /// </summary>
        private void StorePosition(ExcelCommandBar commandBar)
        {
            RegistryKey rkAddInSettings = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser,
                                                    GetAddInRegistryKey(), true);
            // store position in subkey
            RegistryKey rkPositionSubkey = RegistryUtils.RegistrySubkeyOpen(rkAddInSettings,
                                                    PositionSubkey, true);

            RegistryUtils.SetDwordValue(rkPositionSubkey, PositionValue, (int)(commandBar.Position));
            RegistryUtils.SetDwordValue(rkPositionSubkey, Top, commandBar.Top);
            RegistryUtils.SetDwordValue(rkPositionSubkey, Height, commandBar.Height);
            RegistryUtils.SetDwordValue(rkPositionSubkey, Left, commandBar.Left);
            RegistryUtils.SetDwordValue(rkPositionSubkey, Width, commandBar.Width);
            RegistryUtils.SetDwordValue(rkPositionSubkey, RowIndex, commandBar.RowIndex);
        }

        private void RestorePosition(ExcelCommandBar commandBar)
        {
            // Opens the keys read-only and does nothing when the Position subkey is absent. Each
            // value is optional: a missing one leaves that property of the bar unchanged. Docking
            // position and row are applied before coordinates and size.
            RegistryKey rkAddInSettings = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser,
                                                                GetAddInRegistryKey(), false);
            // set position from subkey 
            RegistryKey rkPositionSubkey = RegistryUtils.RegistrySubkeyOpen(rkAddInSettings,
                                                            PositionSubkey, false);

            if (rkPositionSubkey != null)
            {
                int? position = RegistryUtils.GetDwordValue(rkPositionSubkey, PositionValue);
                if (position != null)
                {
                    commandBar.Position = (Microsoft.Office.Core.MsoBarPosition)position;
                }

                int? rowIndex = RegistryUtils.GetDwordValue(rkPositionSubkey, RowIndex);
                if (rowIndex != null)
                {
                    commandBar.RowIndex = (int)rowIndex;
                }

                int? top = RegistryUtils.GetDwordValue(rkPositionSubkey, Top);
                if (top != null)
                {
                    commandBar.Top = (int)top;
                }
                int? left = RegistryUtils.GetDwordValue(rkPositionSubkey, Left);
                if (left != null)
                {
                    commandBar.Left = (int)left;
                }
                int? width = RegistryUtils.GetDwordValue(rkPositionSubkey, Width);
                if (width != null)
                {
                    commandBar.Width = (int)width;
                }
                int? height = RegistryUtils.GetDwordValue(rkPositionSubkey, Height);
                if (height != null)
                {
                    commandBar.Height = (int)height;
                }
            }
        }

        // select last SCADA project in combo box
        private void RestoreLastProject()
        {
            // Runs only when the project combo is enabled, meaning a valid master.dbf path loaded
            // projects. The combo is indexed from 1, hence i + 1. With items [placeholder, A, B]
            // and stored "B", the match is at i = 2 and ListIndex becomes 3. If the name is not
            // found, the selection stays on the placeholder.
            if (scadaProject.Enabled)
            {
                string project = LastSelectedSettings.RetrieveLastProject();
                if (!string.IsNullOrEmpty(project))
                {
                    for (int i = 0; i < scadaProject.ListCount; i++)
                    {
                        if (scadaProject[i + 1] == project)
                        {
                            scadaProject.ListIndex = i + 1;

                            // enable table combo
                            EnableTableCombo(scadaProject.Text !=
                                Resources.AddInResources.scadaProjectComboText);

                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. OverwritePrompt makes the dialog ask before
        /// an existing file is chosen. With RestoreDirectory false, the process's current directory
        /// may be left where the user browsed.
        /// </summary>
        private string GetSaveAsFileName()
        {
            string resultFileName = null;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = Resources.AddInResources.dbfFilesFilter + "|*.dbf";
            saveFileDialog.DefaultExt = "dbf";
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.RestoreDirectory = false;

            // read the file path
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                resultFileName = saveFileDialog.FileName;
            }

            return resultFileName;
        }

        /// <summary>
        /// Returns true only when WbManager.Open produces a workbook. SCADATableChange reloads the
        /// table list on false, and the successful path activates the buttons directly.
        /// </summary>
        private bool OpenDBFTable(string tableName, string projectName)
        {
            bool openedTable = false;
            
            // retrieve DBF file
            AddInWorkbook wb = WbManager.Open(tableName, projectName);
            if (wb != null)
            {
                // even if not focused - workbook should be activated
                WorkbookActivate(wb.Workbook);
                openedTable = true;
            }

            return openedTable;
        }

        #endregion


        // opened file's data
        private class OpenedFile
        {
            /// <summary>
            /// fi and fs are set only for writable files, and the stream stays open until the entry
            /// is replaced in AddOpenedFile.
            /// </summary>
            public FileInfo fi;
            public FileStream fs;
            public bool readOnly;
        }


        // invariant culture retrieval
        public static CultureInfo GetEnglishCulture()
        {
            // Returns the single shared en-US instance on every call; ExcelWorkbooks.Add passes it
            // as the culture of its late-bound call into Excel.
            return englishCulture;
        }
    }

    // ExcelWorkbooks implementation
    public class ExcelWorkbooks
    {
        // Excel object that is being wrapped
        private Workbooks workbooks;

        // Constructor
        public ExcelWorkbooks(Workbooks workbooks)
        {
            // Wraps Excel's Workbooks collection so that calls into it can be made with the
            // English culture.
            this.workbooks = workbooks;
        }

        public ExcelWorkbook Add()
        {
            // Calls Workbooks.Add late-bound with no arguments, which creates a new default
            // workbook. The English culture is passed as the call's culture, and the returned
            // object is cast to Workbook and wrapped.
            return new ExcelWorkbook((Workbook)workbooks.GetType().InvokeMember(
                "Add",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                workbooks,
                null,
                Connect.GetEnglishCulture()));
        }
    }
}
