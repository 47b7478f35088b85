/*
 * Finds the folder the add-in's COM assembly was registered from by scanning CLSID entries in the
 * registry. The machine-wide classes key is searched before the per-user one, and the first CLSID
 * whose description mentions the add-in name and whose InprocServer32 CodeBase names an existing
 * file decides the result.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ProjectDBFAddIn
{
    public static class InstallPath
    {
        /// <summary>
        /// Matched as a substring of each CLSID description, not by equality.
        /// </summary>
        private const string addInName = "ProjectDBFAddIn";

        public static string GetInstallDir()
        {
            String result = null;

            string[] path = { "SOFTWARE", "Classes", "CLSID" };
            RegistryKey key = RegistryUtils.RegistrySubkeyOpen(Registry.LocalMachine, path, false);
            if (key != null)
            {
                result = FindThroughCLSID(key);
                key.Close();
                // The current-user hive is consulted only when the machine key opened but held no
                // match.
                if (result == null)
                {
                    key = RegistryUtils.RegistrySubkeyOpen(Registry.CurrentUser, path, false);
                    if (key != null)
                    {
                        result = FindThroughCLSID(key);
                        key.Close();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when no subkey qualifies; a matching entry whose CodeBase file is missing
        /// is skipped and the scan continues.
        /// </summary>
        private static string FindThroughCLSID(RegistryKey key) {
            foreach (string subkeyName in key.GetSubKeyNames())
            {
                using (RegistryKey subkey = RegistryUtils.RegistrySubkeyOpen(key, subkeyName, false))
                {
                    string description = RegistryUtils.GetStringValue(subkey, "");
                    if (description != null && description.Contains(addInName))
                    {
                        using (RegistryKey pathKey = RegistryUtils.RegistrySubkeyOpen(subkey, "InprocServer32", false))
                        {
                            if (pathKey != null)
                            {
                                string codeBase = RegistryUtils.GetStringValue(pathKey, "CodeBase");
                                if (codeBase != null)
                                {
                                    Uri uri = new Uri(codeBase);
                                    FileInfo fileInfo = new FileInfo(uri.LocalPath);
                                    if (fileInfo.Exists)
                                    {
                                        return fileInfo.DirectoryName;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
