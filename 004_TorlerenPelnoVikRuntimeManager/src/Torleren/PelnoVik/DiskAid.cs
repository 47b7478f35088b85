/*
 * Declares native entry points in CiDebugHelp.dll for validating, setting and reading the Torleren
 * INI file path, standard folders and INI values. Each getter writes into a caller-supplied
 * StringBuilder, takes a capacity alongside it, and returns an int.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik
{
    /// <summary>
    /// Class to help interop with the disk functions in CI library
    /// </summary>
    public class DiskAid
    {
        /// <summary>
        /// The Windows path length limit, suitable as both the StringBuilder size and the capacity
        /// argument for the path and folder getters.
        /// </summary>
        public const int MAX_PATH = 260;

        [DllImport("CiDebugHelp.dll", EntryPoint = "ValidateTorlerenIniFile")]
        public static extern int ValidateTorlerenIniFile();

        /// <summary>
        /// CharSet.Ansi marshals the managed string as single-byte characters in the system code
        /// page.
        /// </summary>
        [DllImport("CiDebugHelp.dll", EntryPoint = "SetTorlerenIniFilePath",
            CharSet=CharSet.Ansi)]
        public static extern void SetTorlerenIniFilePath(string anIniFilePath);

        /// <summary>
        /// Create the StringBuilder with at least the capacity passed, for example new
        /// StringBuilder(MAX_PATH) with MAX_PATH; the native side writes into that buffer.
        /// </summary>
        [DllImport("CiDebugHelp.dll", EntryPoint = "GetTorlerenIniFilePath",
            CharSet = CharSet.Ansi)]
        public static extern int GetTorlerenIniFilePath(StringBuilder anIniFilePath,
	        int aCapacity);

        [DllImport("CiDebugHelp.dll", EntryPoint = "GetTorlerenBinFolder",
            CharSet = CharSet.Ansi)]
        public static extern int GetTorlerenBinFolder(StringBuilder aTorlerenBinFolder, 
            int aCapacity);
        [DllImport("CiDebugHelp.dll", EntryPoint = "GetTorlerenLogFolder",
            CharSet = CharSet.Ansi)]
        public static extern int GetTorlerenLogFolder(StringBuilder aLogsFolder, 
            int aCapacity);
        [DllImport("CiDebugHelp.dll", EntryPoint = "GetDataFolder",
            CharSet = CharSet.Ansi)]
        public static extern int GetDataFolder(StringBuilder aDataFolder, 
            int aCapacity);
        [DllImport("CiDebugHelp.dll", EntryPoint = "GetConfigFolder",
            CharSet = CharSet.Ansi)]
        public static extern int GetConfigFolder(StringBuilder aConfigFolder, 
            int aCapacity);
        [DllImport("CiDebugHelp.dll", EntryPoint = "GetUserFolder",
            CharSet = CharSet.Ansi)]
        public static extern int GetUserFolder(StringBuilder aUserFolder, 
            int aCapacity);

        /// <summary>
        /// As with the folder getters, the result lands in the StringBuilder, which must have room
        /// for aCapacity characters.
        /// </summary>
        [DllImport("CiDebugHelp.dll", EntryPoint = "TorlerenIniReadValueAsString",
            CharSet = CharSet.Ansi)]
        public static extern int TorlerenIniReadValueAsString(string aSection, 
	        string aKey, StringBuilder aValue, int aCapacity, string aDefaultValue);
    }
}
