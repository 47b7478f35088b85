using System;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using Torleren.PelnoVik.TimeSynchronization.Configuration.Properties;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// The configuration program; its strings are shared with the service.
    /// </summary>
    public static class ConfigProgram
    {
        /// <summary>
        /// The product INI given with -i&lt;path&gt;, or "".
        /// </summary>
        private static string _iniFilePath = "";

        /// <summary>
        /// Checks the operating system, the user's rights and the INI given, loads the settings (the
        /// defaults where the configuration file can't be loaded) and shows them.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Windows NT, or Unix under Mono.
            if ((Environment.OSVersion.Platform != PlatformID.Win32NT) && (Environment.OSVersion.Platform != PlatformID.Unix))
            {
                UserInterface.ShowMessage(GetLocalizedString("IncompatibleOS"), GetLocalizedString("IncompatibleOSMessage"), MessageBoxIcon.Error);
                return;
            }

            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                UserInterface.ShowMessage(GetLocalizedString("AdminRights"), GetLocalizedString("AdminRightsMessage"), MessageBoxIcon.Error);
                return;
            }

            _iniFilePath = "";
            foreach (string arg in args)
            {
                if ((arg.Length > 2) && ((arg[0] == '-') || (arg[0] == '/')) && (char.ToLowerInvariant(arg[1]) == 'i'))
                {
                    _iniFilePath = arg.Substring(2).Trim('"');
                }
            }
            if ((_iniFilePath.Length > 0) && !ValidIniSpecified)
            {
                UserInterface.ShowMessage(GetLocalizedString("Error"), GetLocalizedString("InvalidINIFile"), MessageBoxIcon.Error);
                return;
            }

            ServiceSettings settings = new ServiceSettings();
            settings.LoadRegistrySettings();
            if (settings.ConfigFilePath.Length > 0)
            {
                try
                {
                    settings.LoadFileSettings(settings.ConfigFilePath);
                }
                catch (LoadSettingsException ex)
                {
                    string reason = File.Exists(settings.ConfigFilePath) ? ex.Message : GetLocalizedString("FileNotExist");
                    UserInterface.ShowMessage(GetLocalizedString("ErrorLoadingConfig"),
                        reason + "\n\n" + GetLocalizedString("RevertToDefault"), MessageBoxIcon.Warning);
                }
            }

            Application.Run(new FormConfig(settings));
        }

        /// <summary>
        /// Whether an INI was given with -i and DiskAid finds it valid; false when its DLL is missing.
        /// </summary>
        public static bool ValidIniSpecified
        {
            get
            {
                if (_iniFilePath.Length == 0)
                {
                    return false;
                }
                try
                {
                    DiskAid.SetTorlerenIniFilePath(_iniFilePath);
                    return DiskAid.ValidateTorlerenIniFile() != 0;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the text of the Strings resource named by key, in the current culture.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            return Strings.ResourceManager.GetString(key, Strings.Culture);
        }
    }
}
