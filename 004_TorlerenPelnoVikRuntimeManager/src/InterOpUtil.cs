/*
 * Wraps Windows calls and a version library for the runtime manager. The kernel32 calls read a
 * named shared-memory section as an ANSI string, and the user32 calls register and post window
 * messages. GetGlobalObjectString opens, maps, reads, unmaps and closes in a single call, so no
 * handle outlives it. GetTorlerenProcessString only builds the section name for a process ID. Both
 * build methods split Application.ProductVersion on '.', pass its first, second and fourth parts
 * to the version library, and fall back to a default value if any step throws.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Torleren.PelnoVik.RuntimeManager
{
	/// <summary>
    /// This class provides Torleren OCX with mechanism to read shared memory. 
    /// It is achieved with the following steps:
    /// 1) Open the shared memory obejct
    /// 2) Map the shared memory to an accessible memory areas e.g. a pointer
    /// 3) Utilise the pointer based on pre-determined (e.g.  different) offset to retrieve the desired info 
    ///    and convert it into a locally allowable string type.
    /// 4) And lastly, close the memory object.
    /// </summary>
    public static class InterOpUtil
    {
        #region Kernel32.dll functions
        /// <summary>
        /// Returns a mapping handle, or zero when no section with that name can be opened;
        /// GetGlobalObjectString tests for that zero.
        /// </summary>
        [DllImport("kernel32")]
        public static extern uint OpenFileMapping(FileMapAccessFlag dwDesiredAccess,
                                          bool bInheritHandle,
                                          string name);

        /// <summary>
        /// A size of zero maps the section from the given offset to its end.
        /// </summary>
        [DllImport("kernel32")]
        public static extern IntPtr MapViewOfFile(uint hObject,
                                                  FileMapAccessFlag dwDesiredAccess,
                                                  uint dwFileOffsetHigh,
                                                  uint dwFileOffsetLow,
                                                  uint size);

        [DllImport("kernel32")]
        public static extern bool UnmapViewOfFile(IntPtr baseAddress);

        [DllImport("kernel32")]
        public static extern bool CloseHandle(uint hObject);
        #endregion

        #region User32.dll functions
        /// <summary>
        /// The same string gives the same message number in every process of the session, so
        /// cooperating processes can agree on a message without sharing a constant.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string windowMessageString);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AllowSetForegroundWindow(Int32 ProcessId);
        #endregion

        #region CtVersion.dll functions
        [DllImport("CtVersion.dll")]
        private static extern int DllGetBuildType(int majorVersion, int minorVersion, int buildNumber);

        [DllImport("CtVersion.dll")]
        private static extern void DllGetVersionLabel
            (int majorVersion, int minorVersion, int buildNumber, 
             [MarshalAs(UnmanagedType.Bool)] bool debug, StringBuilder versionLabel);
        #endregion

        #region Constants
        // Show window normal
        public const int SW_SHOWNORMAL = 1;
        // Broadcast window message
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        // Copy window message
        public const int WM_COPYDATA = 0x004A;
        #endregion

        #region Other utility methods
        /// <summary>
        /// Returns null when the named section cannot be opened; otherwise returns the text read
        /// from the start of the section.
        /// </summary>
        public static string GetGlobalObjectString(string objectName)
        {
            string value = null;

            uint mapping = OpenFileMapping(FileMapAccessFlag.FILE_MAP_READ, false, objectName);
            if (mapping != 0)
            {
                IntPtr view = MapViewOfFile(mapping, FileMapAccessFlag.FILE_MAP_READ, 0, 0, 0);
                // The string is read up to the first zero byte, so the section must hold
                // zero-terminated ANSI text.
                value = Marshal.PtrToStringAnsi(view);
                // The view is unmapped before its mapping handle is closed, and both happen before
                // returning, so the string is a managed copy.
                UnmapViewOfFile(view);
                CloseHandle(mapping);
            }

            return value;
        }

        public static string GetTorlerenProcessString(int processId)
        {
            // The object name is built from the process id, so with id 1234 this reads
            // "Torleren.Process.1234".
            return GetGlobalObjectString(string.Format("Torleren.Process.{0}", processId));
        }

        /// <summary>
        /// If the product version has fewer than four parts, for example "1.2", indexing the fourth
        /// part throws and the method returns Special.
        /// </summary>
        public static BuildType GetBuildType()
        {
            BuildType buildType = BuildType.Special;
            try
            {
                string[] version = Application.ProductVersion.Split('.');
                // Casting an int to an enum never fails, so a number with no named member comes
                // back as an unnamed BuildType value.
                buildType = (BuildType)DllGetBuildType
                                        (int.Parse(version[0]), int.Parse(version[1]), int.Parse(version[3]));
            }
            catch (Exception)
            {
            }
            return buildType;
        }

        /// <summary>
        /// Returns "Special Build" when anything throws. Otherwise it returns the library's label,
        /// given one of two prefixes.
        /// </summary>
        public static string GetBuildLabel()
        {
            string buildLabel = "Special Build";
            try
            {
                string[] version = Application.ProductVersion.Split('.');
                // The buffer starts with the default text and a capacity of 256 characters, which
                // the library writes into.
                StringBuilder label = new StringBuilder(buildLabel, 256);
                DllGetVersionLabel(int.Parse(version[0]), int.Parse(version[1]), int.Parse(version[3]), false, label);
                buildLabel = label.ToString();

                // Ensure the customer does not see a build label of 6.20.0.0
                string[] labelParts = buildLabel.Split('.');
                int number;
                // Worked example: a library label of "1.2.3" has three numeric parts and becomes
                // "Special Build: 1.2.3". A label such as "1.2 Beta" fails this test and goes on
                // to the next step.
                if (labelParts.Length == 3 && 
                    int.TryParse(labelParts[0], out number) && 
                    int.TryParse(labelParts[1], out number) &&
                    int.TryParse(labelParts[2], out number))
                {
                    buildLabel = "Special Build: " + buildLabel;
                }

                // A label that already starts with the default text is left as it is; any other
                // label, such as "1.2 Beta", becomes "Version 1.2 Beta".
                if (!buildLabel.StartsWith("Special Build"))
                {
                    buildLabel = "Version " + buildLabel;
                }
            }
            catch (Exception)
            {
            }
            return buildLabel;
        }
        #endregion

        #region Enums
        /// <summary>
        /// Only read access is declared, and it is the only access GetGlobalObjectString asks for.
        /// </summary>
        public enum FileMapAccessFlag
        {
            FILE_MAP_READ = 0x02,
        }

        /// <summary>
        /// The numbers are not in declaration order. GetBuildType casts the library's integer
        /// result directly, so each value must equal the number the library returns for that build.
        /// </summary>
        public enum BuildType
        {
            Alpha = 0,
            Beta = 1,
            BetaOffProcess = 4,
            ReleaseCandidate = 2,
            Release = 3, 
            Special = 9,
        }
        #endregion
	}
}
