/*
 * Loads runtime startup settings from the command line and the INI-backed parameter store, and
 * works out which processes should run. ResetConfiguration parses the arguments, sets the INI and
 * app config file paths, builds a SystemConfigurationWrapper and caches the settings; the
 * constructor calls it, and later calls rebuild the state. ProcessDetails lazily builds the
 * process list by matching running processes, found through InterOpUtil, against the configured
 * component list, and HasConfigurationChanged repeats that comparison against a fresh
 * configuration. The project signature comes from the running system when available, and otherwise
 * from the project's web signature file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Torleren.PelnoVik.RuntimeConfiguration;
using Torleren.PelnoVik.RuntimeManager.Resources;
using System.Windows.Forms;
using System.IO;
using Microsoft.VisualBasic.Devices;


namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// This class loads the INI settings for startup
    /// </summary>
    public class TorlerenConfiguration : ITorlerenConfiguration
    {
        #region Constant Member Variables
        /// <summary>
        /// Name of the global object that is queried on the running system for the project
        /// signature.
        /// </summary>
        private const String TORLEREN_PROJECT_SIGNATURE = "CITECTPROJECTSIGNATURE";
        #endregion
        #region Member Variables
        /// <summary>
        /// Private copy of the arguments after parsing, with -N entries blanked and spaced paths
        /// quoted; CommandLineArgs returns this copy.
        /// </summary>
        private String[] commandLineArgs = null;
        /// <summary>
        /// Starts as a bare file name; each successful reset places it in the project run folder.
        /// </summary>
        private String webSignaturePath = @"websignature.xml";
        private String originalWebSignature = null;
        /// <summary>
        /// Cache for ProcessDetails; null means it is built on the next access, and a successful
        /// reset sets it back to null.
        /// </summary>
        List<TorlerenProcessDetails> processDetails = null;
        /// <summary>
        /// Owned by this class: each ResetConfiguration call disposes it and replaces it.
        /// </summary>
        private SystemConfigurationWrapper systemConfig = null;
        private string binPath;
        private string projectPath;
        /// <summary>
        /// Not cleared on reset, so a path given by an earlier -i argument is applied again when
        /// later arguments have none.
        /// </summary>
        private string iniPath = "";
        private bool multiProcess;
        /// <summary>
        /// Cleared by a -N or /N argument, and set back to true at the start of each reset.
        /// </summary>
        private bool startProcesses = true;
        private bool accessShutdown = true;
        private bool accessKernel = true;
        private bool accessCancel = false;
        private bool exitAfterShutdown = true;
        /// <summary>
        /// In seconds; a negative value means no automatic restart.
        /// </summary>
        private int autoRestartTrigger;
        private int notRespondingRetries;
        #endregion

        #region Constructor
        /// <summary>
        /// Loads everything through ResetConfiguration, the same path that later reloads use.
        /// </summary>
        public TorlerenConfiguration(String[] cmdLineArgs)
        {
            ResetConfiguration(cmdLineArgs);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get the INI file path.
        /// </summary>
        public String INIPath
        {
            get { return iniPath; }
        }
        /// <summary>
        /// Allow access to shutdown.
        /// </summary>
        public bool AccessShutdown
        {
            get { return accessShutdown; }
        }
        /// <summary>
        /// Allow access to Torleren.exe kernal display.
        /// </summary>
        public bool AccessKernel
        {
            get { return accessKernel; }
        }
        /// <summary>
        /// Can Torleren process be cancelled while interminate state.
        /// </summary>
        public bool AccessCancel
        {
            get { return accessCancel; }
        }
        /// <summary>
        /// Get the bin path for torleren exe.
        /// </summary>
        public string BinPath
        {
            get { return binPath; }
        }
        /// <summary>
        /// Get the project path.
        /// </summary>
        public string ProjectPath
        {
            get { return projectPath; }
        }

        /// <summary>
        /// Shutdown this process after Torleren processes have shutdown.
        /// </summary>
        public bool ExitAfterShutdown
        {
            get { return exitAfterShutdown; }
        }

        /// <summary>
        /// Check if the project is compiled or not.
        /// </summary>
        public bool Compiled
        {
            // A project counts as compiled when the run path read at the last successful reset is
            // not empty.
            get { return ProjectPath != null && ProjectPath.Length > 0; }
        }

        /// <summary>
        /// Query the project name.
        /// </summary>
        public string ProjectName
        {
            get 
            { 
                // Read from the parameter store on every access and never cached at reset.
                return TorlerenParameterWrapper.GetEnvStr("CTEDIT", "LASTDATABASE", String.Empty);
            }
        }

        /// <summary>
        /// Shows if Torleren is running in multi process mode or single process mode.
        /// </summary>
        public bool MultiProcess
        {
            get { return multiProcess; }
        }

        /// <summary>
        /// Whether to start Torleren processes.
        /// </summary>
        public bool StartProcesses
        {
            get { return startProcesses; }
        }
        /// <summary>
        /// The auto restart trigger in seconds. TimeSpan.MinValue means no auto restart.
        /// </summary>
        public TimeSpan AutoRestartTrigger
        {
            get 
            { 
                // Any negative value, not only -1, maps to TimeSpan.MinValue; the default of 3600
                // gives a span of one hour.
                if (autoRestartTrigger < 0) // -1
                {
                    return TimeSpan.MinValue; // -1 in sec means manual restart
                }
                return TimeSpan.FromSeconds(autoRestartTrigger);
            }
        }
        /// <summary>
        /// The number of retries before we process state not responding.
        /// </summary>
        public int NotRespondingRetries
        {
            get { return notRespondingRetries; }
        }

        /// <summary>
        /// Gets the supplied command line args.
        /// </summary>
        public string[] CommandLineArgs { get { return commandLineArgs; } }

        /// <summary>
        /// Gets the process info.
        /// </summary>
        public List<TorlerenProcessDetails> ProcessDetails
        {
            get
            {
                // Built on first access and kept until a successful ResetConfiguration clears it;
                // HasConfigurationChanged also reads it.
                if (processDetails == null)
                {
                    processDetails = loadProcessInfo();
                }
                return processDetails;
            }
        }

        /// <summary>
        /// Gets the project timestamp.
        /// </summary>
        public String ProjectTimestamp
        {
            // Reads the signature file on every access, so the result reflects the file's current
            // contents and not the value stored at reset.
            get { return loadProjectSignatureFromFile(); }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns true when some process in the cached list has no match in a freshly loaded
        /// configuration; processes that are only newly configured do not count as a change. Builds
        /// the cache first if it is null.
        /// </summary>
        public virtual bool HasConfigurationChanged()
        {
            List<TorlerenProcessDetails> details = ProcessDetails;
            List<TorlerenProcessDetails> newDetails = loadProcessInfoFromConfiguration();

            return !isSubsetOfAllProcessList(details, newDetails);
        }

        /// <summary>
        /// Compares the run path stored at the last reset with the current RUN value using an
        /// ordinal, case-sensitive comparison, so a path that differs only in letter case counts as
        /// changed.
        /// </summary>
        public bool HasProjectChanged()
        {
            return ProjectPath != TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", "");
        }

        /// <summary>
        /// Read all the application settings and store them in local variables.
        /// </summary>
        public void ResetConfiguration(String[] cmdLineArgs)
        {
            // Reset first so that a -N from an earlier call does not carry over.
            startProcesses = true;
            
            // The previous wrapper is released before a new one is built below; if Initialise then
            // fails, the new wrapper stays but the cached settings keep their old values.
            if (systemConfig != null)
            {
                systemConfig.Dispose();
                systemConfig = null;
            }
            
            // Cloned so that blanking and quoting arguments never changes the caller's array; null
            // becomes an empty array.
            commandLineArgs = cmdLineArgs == null ? new String[] { } : (string[])cmdLineArgs.Clone();
            for (int iArg = 0; iArg < commandLineArgs.Length; iArg++)
            {
                string arg = commandLineArgs[iArg].Trim();

                // Example: -i"C:\a b\x.ini" splits on the quotes into an empty string, the path
                // and an empty string, so ini[1] is used; -iC:\x.ini has no quotes, so ini[0] is
                // used. The argument must be longer than three characters, and it is still kept
                // and quoted below.
                if (arg.Length > 3 && (arg[0] == '-' || arg[0] == '/') && (arg[1] == 'i' || arg[1] == 'I'))
                {
                    string[] ini = arg.Substring(2).Split(new Char[] { '"' });
                    iniPath = ini.Length > 1 ? ini[1] : ini[0];
                }
                else if (arg.Length > 1 && (arg[0] == '-' || arg[0] == '/') && (arg[1] == 'N' || arg[1] == 'n'))
                {
                    // Any argument that starts with -N or /N, whatever follows, is blanked and
                    // skipped so it is not passed on, and it turns off process start.
                    commandLineArgs[iArg] = String.Empty;
                    startProcesses = false;
                    continue;
                }

                // Runs after the -i check, which parses the trimmed argument before any quotes are
                // added.
                commandLineArgs[iArg] = fixupParameter(arg);
            }

            // The INI path is set before validation so that the check below uses it.
            if(iniPath.Length > 0)
            {
                DiskAid.SetTorlerenIniFilePath(iniPath);
            }

            DiskAid.ValidateTorlerenIniFile();

            // The StringBuilders give the native calls buffers of MAX_PATH size to fill.
            StringBuilder iniFilePath = new StringBuilder(DiskAid.MAX_PATH);
            DiskAid.GetTorlerenIniFilePath(iniFilePath, iniFilePath.Capacity);
            StringBuilder configFolder = new StringBuilder(DiskAid.MAX_PATH);
            // When the call returns a positive value, the app domain's configuration file is
            // pointed at a file in that folder named after the executable with .config appended.
            if (DiskAid.GetConfigFolder(configFolder, configFolder.Capacity) > 0)
            {
                string configFile = Path.GetFileName(Application.ExecutablePath) + "." + "config";
                string fullPath = Path.Combine(configFolder.ToString(), configFile);
                AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", fullPath);
            }
            systemConfig = new SystemConfigurationWrapper(iniFilePath.ToString(), string.Empty);
            // The settings below change only when initialisation succeeds; on failure the values
            // from the previous reset, or the field defaults, remain and the process cache is not
            // cleared.
            if (systemConfig.Initialise())
            {
                processDetails = null;
                binPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "BIN", Application.StartupPath);
                projectPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", String.Empty);
                // Only the file name is taken, so repeated resets keep the file directly under the
                // current run path and do not nest paths.
                webSignaturePath = Path.Combine(projectPath, Path.GetFileName(webSignaturePath));

                multiProcess = systemConfig.IsMultiProcess();
                accessShutdown = TorlerenParameterWrapper.GetEnvBoolean("Debug", "Shutdown", true);
                accessKernel = TorlerenParameterWrapper.GetEnvBoolean("Debug", "Menu", false);
                accessCancel = TorlerenParameterWrapper.GetEnvBoolean("Page", "StartUpCancel", true);
                exitAfterShutdown = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "ExitAfterShutdown", true);
                autoRestartTrigger = TorlerenParameterWrapper.GetEnvLong("RuntimeManager", "AutoRestartTrigger", 3600);
                notRespondingRetries = TorlerenParameterWrapper.GetEnvLong("RuntimeManager", "NotRespondingRetries", 3);
                // Example: a configured 0 or 1 becomes 2, and values of 3 and above are kept.
                notRespondingRetries = notRespondingRetries < 2 ? 2 : notRespondingRetries;   // bottom limit set to 2

                // Taken from the running system first, falling back to the signature file whose
                // path was set just above.
                originalWebSignature = loadProjectSignature();
            }
        }

        /// <summary>
        /// Wraps the text after a two-character switch in quotes when it contains a space and
        /// neither its third nor its last character is already a quote. Example: -iC:\My Dir\a.ini
        /// becomes -i"C:\My Dir\a.ini"; arguments of four characters or fewer are left as they are.
        /// </summary>
        private string fixupParameter(string s)
        {
            string sRet = s;

            if (s.Length > 4 && (s[0] == '-' || s[0] == '/') && s.IndexOf(' ') > 0 && s[2] != '"' && s[s.Length - 1] != '"')
            {
                // ::ValidateTorlerenIniFile() does valid checks, that cannot handdle the path with spaces
                // automaticlly add the quotes to fix the issue
                sRet = String.Format("{0}{1}\"{2}\"", s[0], s[1], s.Substring(2));
            }
            return sRet;
        }

        /// <summary>
        /// If any running process matches no configured one, the running list is returned
        /// unchanged. Otherwise the configured list is returned, with CPU and process ID copied
        /// from each matching running process; configured entries with no running match keep
        /// process ID 0.
        /// </summary>
        private List<TorlerenProcessDetails> loadProcessInfo()
        {
            List<TorlerenProcessDetails> runDetails = loadProcessInfoFromRunningProcess();
            List<TorlerenProcessDetails> confDetails = loadProcessInfoFromConfiguration();

            if (!isSubsetOfAllProcessList(runDetails, confDetails))
            {
                return runDetails;
            }
            return mergeProcessSettings(runDetails, confDetails);
        }

        /// <summary>
        /// Throws InvalidConfigurationException when the system configuration reports a duplicate
        /// server; it needs the wrapper that ResetConfiguration created.
        /// </summary>
        public void CheckDuplicateServer()
        {
            if (systemConfig.IsMyDuplicateServer())
            {
                throw new InvalidConfigurationException(UIResources.strDuplicateServer);
            }
        }

        /// <summary>
        /// Builds one entry for each connector that is not internal and skips internal ones. Client
        /// and server components go into a Torleren32 entry: a new entry for each component in
        /// multi-process mode, and otherwise one shared entry created with the first component's
        /// CPU. Process IDs stay 0 until they are merged with running processes.
        /// </summary>
        private List<TorlerenProcessDetails> loadProcessInfoFromConfiguration()
        {
            List<TorlerenProcessDetails> list = new List<TorlerenProcessDetails>();

            List<TorlerenComponentWrapper> compList = systemConfig.GetMyComponentList();
            if (compList != null && compList.Count > 0)
            {
                TorlerenProcessDetails torlerenProcess = null;
                foreach (TorlerenComponentWrapper entry in compList)
                {
                    int iCpu = entry.GetCPU();
                    // These are exact type tests, so an object of a subclass of a wrapper type
                    // does not match these branches.
                    if (entry.GetType() == typeof(TorlerenConnectorWrapper))
                    {
                        // Connector.
                        TorlerenConnectorWrapper conn = entry as TorlerenConnectorWrapper;
                        if (!conn.GetInternal())
                        {
                            // A connector component is named as cluster.name.
                            String compStr = String.Format("{0}.{1}", conn.GetCluster(), conn.GetName());
                            TorlerenProcessDetails connectorDetails = new TorlerenProcessDetails(iCpu, 0, TorlerenProcessType.Connector);
                            connectorDetails.AddComponent(new TorlerenComponent(compStr, TorlerenComponentEnum.Connector));
                            list.Add(connectorDetails);
                        }
                    }
                    else
                    {
                        // Server.
                        if (multiProcess || torlerenProcess == null)
                        {
                            torlerenProcess = new TorlerenProcessDetails(iCpu, 0, TorlerenProcessType.Torleren32);
                            list.Add(torlerenProcess);
                        }

                        if (entry.GetType() == typeof(TorlerenClientWrapper))
                        {
                            TorlerenClientWrapper cli = entry as TorlerenClientWrapper;
                            torlerenProcess.AddComponent(new TorlerenComponent(cli.GetName(), TorlerenComponentEnum.Client));
                        }
                        else if (entry.GetType() == typeof(TorlerenServerWrapper))
                        {
                            TorlerenServerWrapper svr = entry as TorlerenServerWrapper;
                            String compStr = String.Format("{0}.{1}",svr.GetCluster(), svr.GetName());
                            // A server type other than the four mapped below stays tagged as
                            // Client.
                            TorlerenComponentEnum compEnumType = TorlerenComponentEnum.Client;
                            switch (svr.GetType())
                            {
                                case ServerTypeWrapper.mlFAULT:
                                    compEnumType = TorlerenComponentEnum.Alarm;
                                    break;
                                case ServerTypeWrapper.mlIO:
                                    compEnumType = TorlerenComponentEnum.IOServer;
                                    break;
                                case ServerTypeWrapper.mlREPORT:
                                    compEnumType = TorlerenComponentEnum.Report;
                                    break;
                                case ServerTypeWrapper.mlTREND:
                                    compEnumType = TorlerenComponentEnum.Trend;
                                    break;
                                default:
                                    break;
                            }
                            torlerenProcess.AddComponent(new TorlerenComponent(compStr, compEnumType));
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Scans every OS process and keeps each one for which InterOpUtil returns a
        /// comma-separated component string; null means it is not a Torleren process. Each kept
        /// process becomes one entry whose type comes from its first component and whose CPU is the
        /// lowest set bit of its affinity mask.
        /// </summary>
        private List<TorlerenProcessDetails> loadProcessInfoFromRunningProcess()
        {
            List<TorlerenProcessDetails> list = new List<TorlerenProcessDetails>();

            try
            {
                // This code must be wrapped as if Torleren32 process doesn't initialise we may not be able to check processes.
                Process[] procs = Process.GetProcesses();
                foreach (Process process in procs)
                {
                    String processString = InterOpUtil.GetTorlerenProcessString(process.Id);
                    if (processString != null)
                    {
                        String[] componentStrings = processString.Split(new char[] { ',' });
                        if (componentStrings.Length > 0)
                        {
                            int iCpu = processorAffinityToCpu(process.ProcessorAffinity);
                            TorlerenProcessType torlerenProcessType = (TorlerenComponent.GetComponentType(componentStrings[0]) == TorlerenComponentEnum.Connector) ? TorlerenProcessType.Connector : TorlerenProcessType.Torleren32;
                            // Reuses an entry that already holds this process ID, so its
                            // components are not split across duplicate entries.
                            TorlerenProcessDetails detail = findTorlerenProcess(process.Id, list);
                            if (detail == null)
                            {
                                detail = new TorlerenProcessDetails(iCpu, process.Id, torlerenProcessType);
                                list.Add(detail);
                            }
                            foreach (String component in componentStrings)
                            {
                                detail.Components.Add(new TorlerenComponent(component));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore error.
            }

            // Any exception ends the scan, and the entries gathered before it are returned.
            return list;
        }

        /// <summary>
        /// Returns true when each entry of list has a match in listAll by IsMatchProcess; a null or
        /// empty list counts as a subset, and extra entries in listAll do not matter.
        /// </summary>
        private bool isSubsetOfAllProcessList(List<TorlerenProcessDetails> list, List<TorlerenProcessDetails> listAll)
        {
            bool isSubset = true;

            if (list != null)
            {
                foreach (TorlerenProcessDetails entry in list)
                {
                    if (findTorlerenProcess(entry, listAll) == null)
                    {
                        isSubset = false;
                        break;
                    }
                }
            }

            return isSubset;
        }

        /// <summary>
        /// Copies CPU and process ID from each entry of list into its match in listAll, changing
        /// those objects in place, and returns listAll; entries of list that have no match are
        /// dropped.
        /// </summary>
        private List<TorlerenProcessDetails> mergeProcessSettings(List<TorlerenProcessDetails> list, List<TorlerenProcessDetails> listAll)
        {
            if (list != null)
            {                
                foreach (TorlerenProcessDetails entry in list)
                {
                    TorlerenProcessDetails entryAll = findTorlerenProcess(entry, listAll);
                    if(entryAll != null)
                    {
                        entryAll.Cpu = entry.Cpu;
                        entryAll.ProcessId = entry.ProcessId;
                    }
                }
            }

            return listAll;
        }

        /// <summary>
        /// Returns the first entry of list that process.IsMatchProcess accepts, or null when there
        /// is none or when list is null.
        /// </summary>
        private TorlerenProcessDetails findTorlerenProcess(TorlerenProcessDetails process, List<TorlerenProcessDetails> list)
        {
            TorlerenProcessDetails foundProcess = null;

            if (list != null)
            {
                foreach (TorlerenProcessDetails entry in list)
                {
                    if (process.IsMatchProcess(entry))
                    {
                        foundProcess = entry;
                        break;
                    }
                }
            }

            return foundProcess;
        }

        /// <summary>
        /// Returns the first entry with the given process ID, or null when there is none or when
        /// list is null.
        /// </summary>
        private TorlerenProcessDetails findTorlerenProcess(int processId, List<TorlerenProcessDetails> list)
        {
            TorlerenProcessDetails foundProcess = null;

            if (list != null)
            {
                foreach (TorlerenProcessDetails entry in list)
                {
                    if (entry.ProcessId == processId)
                    {
                        foundProcess = entry;
                        break;
                    }
                }
            }

            return foundProcess;
        }

        /// <summary>
        /// Returns the index of the lowest set bit of the affinity mask. Example: mask 12, binary
        /// 1100, is shifted twice, which gives CPU 2.
        /// </summary>
        private int processorAffinityToCpu(IntPtr affinity)
        {
            int cpu = 0;
            long aff = affinity.ToInt64();

            // A zero mask yields CPU 0.
            while (aff != 0 && (aff & 0x01) == 0)
            {
                aff >>= 1;
                cpu++;
            }

            return cpu;
        }

        private String loadProjectSignature()
        {
            String result = loadProjectSignatureFromRunningTorleren();
            // A null result from the running system sends the lookup to the signature file.
            if (result == null)
            {
                result = loadProjectSignatureFromFile();
            }

            return result;
        }

        private String loadProjectSignatureFromRunningTorleren()
        {
            return InterOpUtil.GetGlobalObjectString(TORLEREN_PROJECT_SIGNATURE);
        }

        /// <summary>
        /// Returns the text between &lt;systemfile&gt; and &lt;/systemfile&gt; on the first line
        /// that holds both tags, or null when the file is missing or has no such line. Example:
        /// &lt;systemfile&gt;ABC&lt;/systemfile&gt; splits into an empty string, ABC and an empty
        /// string, which gives ABC.
        /// </summary>
        private String loadProjectSignatureFromFile()
        {
            String sig = null;
            if (File.Exists(webSignaturePath))
            {
                // The using block closes the reader on break and when an exception is thrown.
                using (StreamReader reader = File.OpenText(webSignaturePath))
                {
                    String[] splitKey = { "<systemfile>", "</systemfile>" };

                    String line = reader.ReadLine();
                    while (line != null)
                    {
                        String[] split = line.Split(splitKey, StringSplitOptions.None);
                        if (split.Length >= 3)
                        {
                            sig = split[1];
                            break;
                        }
                        line = reader.ReadLine();
                    }
                }
            }
            return sig;
        }
        #endregion
    }
}
