/*
 * Declares P/Invoke entry points into one native library for locating an INI file and several
 * folders, and for reading INI values as strings.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik
{
	public class DiskAid
	{

		/// <summary>
		/// Windows path-length limit, a size that suits the StringBuilder buffers passed below.
		/// </summary>
		public const int MAX_PATH = 260;

		[DllImport("CiDebugHelp.dll")]
		public static extern int ValidateTorlerenIniFile();


		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern void SetTorlerenIniFilePath(string anIniFilePath);

		/// <summary>
		/// Each StringBuilder is an output buffer filled by the native side, with its size passed
		/// as aCapacity; CharSet.Ansi marshals text as ANSI.
		/// </summary>
		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int GetTorlerenIniFilePath(System.Text.StringBuilder anIniFilePath, int aCapacity);

		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int GetTorlerenBinFolder(System.Text.StringBuilder aTorlerenBinFolder, int aCapacity);

		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int GetTorlerenLogFolder(System.Text.StringBuilder aLogsFolder, int aCapacity);

		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int GetDataFolder(System.Text.StringBuilder aDataFolder, int aCapacity);

		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int GetConfigFolder(System.Text.StringBuilder aConfigFolder, int aCapacity);

		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int GetUserFolder(System.Text.StringBuilder aUserFolder, int aCapacity);

		/// <summary>
		/// The section, key and aDefaultValue go in as ANSI strings, and the value comes back
		/// through the buffer.
		/// </summary>
		[DllImport("CiDebugHelp.dll", CharSet = CharSet.Ansi)]
		public static extern int TorlerenIniReadValueAsString(string aSection, string aKey, System.Text.StringBuilder aValue, int aCapacity, string aDefaultValue);
	
	}
}
