/*
 * Gives the add-in late-bound access to Office command bars, and manages the workbooks it opens
 * and the DBF data behind them. Command bar wrappers make most property reads and writes through
 * reflection with the culture from Connect.GetEnglishCulture, creating a new wrapper for every bar
 * they return. An unmanaged DBF library is started once through InitDBFSingleton, and the SCADA
 * project list is read from master.dbf with a DBFReader query. The last chosen master DBF path and
 * project are stored as strings under the add-in's current-user registry key. Errors are traced
 * with the caller's file and line through LogMessenger before the exception is thrown.
 */
using Microsoft.Win32;
using Microsoft.Office.Core;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using System.Data;
using System.Data.Common;

namespace ProjectDBFAddIn
{
    /// <summary>
    /// Database exception that carries only a message, with no inner exception or error code.
    /// </summary>
    public class DBFException : DbException
    {
        public DBFException(string message) : base(message) { }
    }

    /// <summary>
    /// Wraps one CommandBarControl: Caption, TooltipText, Priority and Visible can only be written,
    /// and Enabled is both read and written, all through InvokeMember with the English culture.
    /// </summary>
    public class ExcelCommandBarControl
    {
        private CommandBarControl control;
        public ExcelCommandBarControl(CommandBarControl control)
        {
            this.control = control;
        }
        public string Caption
        {
            set
            {
                control.GetType().InvokeMember("Caption",
                    BindingFlags.SetProperty, null,
                    control, new object[] { value }, Connect.GetEnglishCulture());
            }
        }
        public string TooltipText
        {
            set
            {
                control.GetType().InvokeMember("TooltipText",
                    BindingFlags.SetProperty, null,
                    control, new object[] { value }, Connect.GetEnglishCulture());
            }
        }
        /// <summary>
        /// The getter unboxes the late-bound result, so it throws InvalidCastException if the call
        /// returns anything but a bool.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return (bool)control.GetType().InvokeMember("Enabled",
                BindingFlags.GetProperty, null,
                control, null, Connect.GetEnglishCulture());
            }
            set
            {
                control.GetType().InvokeMember("Enabled",
                    BindingFlags.SetProperty, null,
                    control, new object[] { value }, Connect.GetEnglishCulture());
            }
        }
        public int Priority
        {
            set
            {
                control.GetType().InvokeMember("Priority",
                    BindingFlags.SetProperty, null,
                    control, new object[] { value }, Connect.GetEnglishCulture());
            }
        }
        public bool Visible
        {
            set
            {
                control.GetType().InvokeMember("Visible",
                    BindingFlags.SetProperty, null,
                    control, new object[] { value }, Connect.GetEnglishCulture());
            }
        }
        /// <summary>
        /// Calls the typed interface directly, not through reflection.
        /// </summary>
        public void SetFocus()
        {
            control.SetFocus();
        }

    }

    /// <summary>
    /// Holds the same COM object twice: as the base control for the shared properties and as a
    /// CommandBarComboBox for list and text members.
    /// </summary>
    public class ExcelCommandBarComboBox : ExcelCommandBarControl
    {
        private CommandBarComboBox comboBox;
        public ExcelCommandBarComboBox(CommandBarComboBox comboBox) : base(comboBox)
        {
            this.comboBox = comboBox;
        }
        /// <summary>
        /// Subscriptions are forwarded to the COM event interface by casting, so a handler must be
        /// removed with the same delegate instance that was added.
        /// </summary>
        public event _CommandBarComboBoxEvents_ChangeEventHandler Change
        {
            add { ((_CommandBarComboBoxEvents_Event)comboBox).Change += value; }
            remove { ((_CommandBarComboBoxEvents_Event)comboBox).Change -= value; }
        }
        public MsoComboStyle Style
        {
            set
            {
                comboBox.GetType().InvokeMember("Style",
                    BindingFlags.SetProperty, null,
                    comboBox, new object[] { value }, Connect.GetEnglishCulture());
            }
        }
        /// <summary>
        /// Text and ListIndex use the typed interface, while ListCount and the indexer below go
        /// through late binding.
        /// </summary>
        public string Text
        {
            get
            {
                return comboBox.Text;
            }
            set
            {
                comboBox.Text = value;
            }
        }
        public void Clear()
        {
            comboBox.Clear();
        }
        public void AddItem(string text, int location)
        {
            comboBox.AddItem(text, location);
        }
        public int ListIndex
        {
            get
            {
                return comboBox.ListIndex;
            }
            set
            {
                comboBox.ListIndex = value;
            }
        }
        public int ListCount
        {
            get
            {
                return (int)comboBox.GetType().InvokeMember("ListCount",
                BindingFlags.GetProperty, null,
                comboBox, null, Connect.GetEnglishCulture());
            }
        }
        /// <summary>
        /// Reads the List property with the index passed unchanged and casts the result to string.
        /// </summary>
        public string this[int index]
        {
            get
            {
                return (string)comboBox.GetType().InvokeMember("List",
                BindingFlags.GetProperty, null,
                comboBox, new object[] { index }, Connect.GetEnglishCulture());
            }
        }
    }

    /// <summary>
    /// Starts the unmanaged DBF library once per process: only the first Init that succeeds stores
    /// an instance, and later calls return without calling dbaInit.
    /// </summary>
    public class InitDBFSingleton
    {
        private static InitDBFSingleton instance = null;
        [DllImport("DBFAccess.dll", CharSet = CharSet.Ansi)]
        private static extern short dbaInit(short handles, bool ansiToOem);
        public static void Init()
        {
            if (instance == null)
            {
                instance = new InitDBFSingleton();
            }
        }
        /// <summary>
        /// If this constructor throws, instance stays null.
        /// </summary>
        protected InitDBFSingleton()
        {
            // An exception from the unmanaged call is logged and rethrown, and a nonzero return
            // code throws, so in both cases the next Init tries again.
            short errorCode = 0;
            try
            {
                // Asks for one handle and passes the ANSI-to-OEM flag from AddInSettings.
                errorCode = dbaInit(1, AddInSettings.TranslateAnsiToOem());
            }
            catch (Exception e)
            {
                string message = String.Format("Exception during call to unmanaged code: {0}", e.Message);
                LogMessenger.SourceCodeRefMessage(message);
                throw;
            }
            // Every nonzero return code is reported as out-of-memory, whatever its value.
            if (errorCode != 0)
            {
                string message = "Not enough memory - could not initialzie work with database";
                LogMessenger.SourceCodeRefMessage(message);
                throw new OutOfMemoryException(message);
            }
        }
    }

    /// <summary>
    /// Ordered list of fields for one row; Fields returns the live list, so callers that change it
    /// change the record.
    /// </summary>
    public class DBFRecord
    {
        private List<DBFField> record = new List<DBFField>();
        public void AddField(DBFField field)
        {
            record.Add(field);
        }
        public List<DBFField> Fields
        {
            get { return record; }
        }
    }

    /// <summary>
    /// Describes one column by name, width and number.
    /// </summary>
    public struct DBFFieldStructure
    {
        public string Name;
        public short Width;
        public uint Number;
        public DBFFieldStructure(string name, short width, uint number)
        {
            Name = name;
            Width = width;
            Number = number;
        }
    };

    public struct DBFField
    {
        public string value;
        public DBFFieldStructure structure;
        public DBFField(DBFFieldStructure structure, string value)
        {
            this.structure = structure;
            this.value = value;
        }
        /// <summary>
        /// A default DBFField has a null value, so calling ToString on it throws
        /// NullReferenceException.
        /// </summary>
        public override string ToString()
        {
            return value.ToString();
        }
    };
	
    /// <summary>
    /// Keeps one AddInWorkbook for each Excel workbook that the add-in opened successfully, keyed
    /// by the Excel workbook object.
    /// </summary>
    public class WorkbooksManager
    {
        private Dictionary<Microsoft.Office.Interop.Excel.Workbook, AddInWorkbook> addInWorkbooks = null;
        private ExcelApplication application = null;

        public WorkbooksManager(ExcelApplication excelApplication)
        {
            addInWorkbooks = new Dictionary<Microsoft.Office.Interop.Excel.Workbook, AddInWorkbook>();
            application = excelApplication;
        }

        /// <summary>
        /// The wrapper is registered under its own Workbook only after Open returns true; on
        /// failure it is disposed and null is returned. Registering a workbook that is already a
        /// key throws ArgumentException from Dictionary.Add.
        /// </summary>
        public AddInWorkbook Open(string dbfName, string projectName)
        {
            AddInWorkbook newWorkbook = new AddInWorkbook(application);
            if (newWorkbook.Open(dbfName, projectName))
            {
                addInWorkbooks.Add(newWorkbook.Workbook, newWorkbook);
                return newWorkbook;
            }
            else
            {
                newWorkbook.Dispose();
                return null;
            }
        }

        public bool HasWorkbook(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            return addInWorkbooks.ContainsKey(wb);
        }

        /// <summary>
        /// Returns null for a workbook the manager did not open.
        /// </summary>
        public AddInWorkbook GetWorkbook(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            if (!HasWorkbook(wb))
                return null;
            return addInWorkbooks[wb];
        }

        /// <summary>
        /// Disposes the wrapper before removing its entry; an unknown workbook is ignored.
        /// </summary>
        public void Remove(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            AddInWorkbook removeWb = GetWorkbook(wb);
            if (removeWb != null)
            {
                removeWb.Dispose();
                addInWorkbooks.Remove(wb);
            }
        }
    }

    /// <summary>
    /// Lists SCADA projects from master.dbf: the constructor checks the given file and keeps only
    /// its directory, and Projects stays empty until RetrieveProjectsList has run.
    /// </summary>
    public class SCADAProjects
    {
        public class SCADAProject
        {
            public string name;
            public string path;
        }
        public SCADAProjects(string pathToMasterDbf)
        {
            FileInfo fileInfo = new FileInfo(pathToMasterDbf);
            if (!fileInfo.Exists)
            {
                string message = String.Format("The file {0} is not exists now", pathToMasterDbf);
                LogMessenger.SourceCodeRefMessage(message);
                throw new FileNotFoundException(message);
            }
            // For example, C:\scada\master.dbf keeps C:\scada. The query below always reads
            // master.dbf in that directory, whatever file name was passed.
            masterDBFPath = fileInfo.DirectoryName;
        }
        public void RetrieveProjectsList()
        {
            DBFReader reader = new DBFReader(masterDBFPath);
            // The selected column order NAME, TITLE, PATH matches the ordinals 0, 1, 2 of
            // MasterDBFColumn used below.
            DbDataReader dataReader = reader.CommandExecute("SELECT NAME, TITLE, PATH FROM master.dbf");
            if (dataReader != null)
            {
                // The list is cleared only when a reader came back, so a null reader leaves the
                // previous projects in place.
                projects.Clear();
                while (dataReader.Read())
                {
                    SCADAProject newProject = new SCADAProject();
                    // Title is preferred over Name: a row with Title "Plant A" and Name "PA" is
                    // listed as "Plant A", and Name is used only when Title is null.
                    if (!dataReader.IsDBNull((int)MasterDBFColumn.Title))
                    {
                        newProject.name = dataReader.GetString((int)MasterDBFColumn.Title);
                    }
                    else if (!dataReader.IsDBNull((int)MasterDBFColumn.Name))
                    {
                        newProject.name = dataReader.GetString((int)MasterDBFColumn.Name);
                    }
                    if (!dataReader.IsDBNull((int)MasterDBFColumn.Path))
                        newProject.path = dataReader.GetString((int)MasterDBFColumn.Path);
                    // A row is skipped if it has no name, no path, or a path to a directory that
                    // does not exist. Two rows with the same display name make Dictionary.Add
                    // throw ArgumentException.
                    if (newProject.name != null && newProject.path != null && Directory.Exists(newProject.path))
                        projects.Add(newProject.name, newProject);
                }
                dataReader.Close();
            }
            reader.Dispose();
        }
        public Dictionary<string, SCADAProject> Projects
        {
            get { return projects; }
        }

        private string masterDBFPath;
        private Dictionary<string, SCADAProject> projects = new Dictionary<string, SCADAProject>();

        /// <summary>
        /// Name, Title and Path give the ordinals of the selected columns.
        /// </summary>
        private enum MasterDBFColumn
        {
            Name,
            Title,
            Path,
            MajorVersion,
            MinorVersion,
            Date,
            Time,
            Privilege,
            Status
        };
    }	
	
    /// <summary>
    /// Reads, saves and removes string values under the add-in's key in HKEY_CURRENT_USER. Each
    /// call opens and closes the key on its own. When the key cannot be opened, reads return null
    /// and saves and removes do nothing.
    /// </summary>
    public static class LastSelectedSettings
    {
        public static string RetrievePathToMasterDBF()
	   {
            return RetrieveValue(pathToMasterDBFKeyName);
	   }

        public static void SavePathToMasterDBF(string newPath)
	   {
            SaveValue(pathToMasterDBFKeyName, newPath);
	   }

        public static void RemoveMasterDBFLocation()
	   {
            RemoveValue(pathToMasterDBFKeyName);
	   }

        public static string RetrieveLastProject()
	   {
            return RetrieveValue(lastProjectKeyName);
	   }

        public static void SaveLastProject(string projectName)
	   {
            SaveValue(lastProjectKeyName, projectName);
	   }

        private static string RetrieveValue(string keyName)
	   {
		 string value = null;
		 RegistryKey regKey = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, Connect.GetAddInRegistryKey(), true);
		 if ( regKey != null )
		 {
			value = RegistryUtils.GetStringValue(regKey, keyName);
			regKey.Close();
		 }
		 return value;
	   }

        private static void SaveValue(string keyName, string value)
	   {
		 RegistryKey regKey = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, Connect.GetAddInRegistryKey(), true);
		 if ( regKey != null )
		 {
			RegistryUtils.SetStringValue(regKey, keyName, value);
			regKey.Close();
		 }
	   }

        private static void RemoveValue(string keyName)
	   {
		 RegistryKey regKey = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, Connect.GetAddInRegistryKey(), true);
		 if ( regKey != null )
		 {
			RegistryUtils.RemoveValue(regKey, keyName);
			regKey.Close();
		 }
	   }
	   
	  /// <summary>
	  /// Registry value names for the master DBF path and the last project.
	  /// </summary>
	  private static string pathToMasterDBFKeyName = "PathToMasterDBF";
	  private static string lastProjectKeyName = "LastProject";
    };
	
	/// <summary>
	/// Sends messages to System.Diagnostics.Trace, so they appear only where trace listeners are
	/// attached.
	/// </summary>
	public static class LogMessenger
	{
	    public static void SimpleMessage(string message)
	    {
	        System.Diagnostics.Trace.WriteLine(message);
	    }
		
	    public static void SourceCodeRefMessage(string message)
	    {
		    // Frame 1 is the method that called SourceCodeRefMessage, so the logged location is
		    // where the error was raised, e.g. "DBFAddIn.cs(187): Not enough memory...". File and
		    // line come from debug symbols, and without them the file name is null and the line is
		    // 0.
		    System.Diagnostics.StackFrame frame = new System.Diagnostics.StackFrame(1, true);
		    SimpleMessage(String.Format("{0}({1}): {2}", frame.GetFileName(), frame.GetFileLineNumber(), message));
	    }
	}
	
    /// <summary>
    /// Builds a Jet OLE DB connection string for a directory of dBASE IV files, e.g.
    /// "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\scada;Extended Properties=dBASE IV".
    /// </summary>
    public class ConnectionStringBuilder
    {
        public enum DatabaseProvider
        {
            Provider_Microsoft_Jet_OLEDB_4_0
        };

        /// <summary>
        /// Defaults to the first enum member, Jet 4.0, because the constructor never sets it.
        /// </summary>
        private DatabaseProvider provider;
        private string dataSource;
        private string extendedProperties = "dBASE IV";

        /// <summary>
        /// Goes through the DataSource setter, so construction fails for a directory that does not
        /// exist.
        /// </summary>
        public ConnectionStringBuilder(string ds)
        {
            DataSource = ds;
        }

        public string ConnectionString
        {
            get
            {
                return String.Format("Provider={0};Data Source={1};Extended Properties={2}", 
                                            ProviderString, DataSource, ExtendedProperties);
            }
        }

        public DatabaseProvider Provider
        {
            get { return provider; }
            set { provider = value; }
        }

        public string DataSource
        {
            get { return dataSource; }
            // Directory.Exists returns false for null or empty input, so these values throw
            // DirectoryNotFoundException as well.
            set
            {
                if (!Directory.Exists(value))
                {
                    string message = String.Format("The directory {0} does not exist", value);
                    LogMessenger.SourceCodeRefMessage(message);
                    throw new DirectoryNotFoundException(message);
                }
                dataSource = value;
            }
        }

        public string ExtendedProperties
        {
            get { return extendedProperties; }
            set { extendedProperties = value; }
        }
        
        /// <summary>
        /// Maps the enum to its provider name and returns an empty string for any value not in the
        /// switch.
        /// </summary>
        protected string ProviderString
        {
            get
            {
                switch (provider)
                {
                    case DatabaseProvider.Provider_Microsoft_Jet_OLEDB_4_0:
                        return "Microsoft.Jet.OLEDB.4.0";
                }
                return "";
            }
        }
    }
    
    /// <summary>
    /// Wraps the CommandBars collection: adding and looking up bars go through late binding, and
    /// each call returns a new ExcelCommandBar wrapper.
    /// </summary>
    public class ExcelCommandBars
    {
        private CommandBars commandBars;
        public ExcelCommandBars(CommandBars commandBars)
        {
            this.commandBars = commandBars;
        }
        /// <summary>
        /// Passes name, position, replace-menu-bar and temporary flags to Add in that order.
        /// </summary>
        public ExcelCommandBar Add(string name, MsoBarPosition position, bool replaceMenuBar, bool temporary)
        {
            return new ExcelCommandBar((CommandBar)commandBars.GetType().InvokeMember("Add",
                BindingFlags.InvokeMethod, null,
                commandBars,
                new object[] {
                    name,
                    position, 
                    replaceMenuBar, 
                    temporary
                }, Connect.GetEnglishCulture()));
        }
        /// <summary>
        /// The index goes to the Item property unchanged, so it can be any value Item accepts, such
        /// as a bar name or number.
        /// </summary>
        public ExcelCommandBar this[object index]
        {
            get
            {
                return new ExcelCommandBar((CommandBar)commandBars.GetType().InvokeMember("Item",
                BindingFlags.GetProperty, null,
                commandBars, new object[] { index }, Connect.GetEnglishCulture()));
            }
        }

    }
}
