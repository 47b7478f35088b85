using System;
using System.Text;

namespace Torleren.PelnoVik.RuntimeConfiguration
{
    /// <summary>
    /// Reads [section] key settings from the product INI through DiskAid. Every call reads the
    /// file afresh, so a changed setting is seen by the next call.
    /// </summary>
    public static class TorlerenParameterWrapper
    {
        /// <summary>
        /// Set once a SystemConfigurationWrapper has loaded the INI; reads before that throw
        /// NotInitialisedException.
        /// </summary>
        internal static bool Initialised = false;

        public static string GetEnvStr(string section, string key, string defaultValue)
        {
            if (!Initialised)
            {
                throw new NotInitialisedException();
            }

            StringBuilder value = new StringBuilder(DiskAid.MAX_PATH * 4);
            DiskAid.TorlerenIniReadValueAsString(section, key, value, value.Capacity, defaultValue);
            return value.ToString();
        }

        /// <summary>
        /// A number counts as true when it isn't 0; otherwise true or false as words. Anything else
        /// gives the default.
        /// </summary>
        public static bool GetEnvBoolean(string section, string key, bool defaultValue)
        {
            string value = GetEnvStr(section, key, String.Empty).Trim();
            int number;
            bool flag;

            if (int.TryParse(value, out number))
            {
                return number != 0;
            }
            return bool.TryParse(value, out flag) ? flag : defaultValue;
        }

        public static int GetEnvLong(string section, string key, int defaultValue)
        {
            int number;
            return int.TryParse(GetEnvStr(section, key, String.Empty).Trim(), out number) ? number : defaultValue;
        }
    }
}
