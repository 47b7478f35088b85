using Torleren.PelnoVik.TimeSynchronization.Configuration.Properties;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// The configuration program; its strings are shared with the service.
    /// </summary>
    public static class ConfigProgram
    {
        /// <summary>
        /// Returns the text of the Strings resource named by key, in the current culture.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            return Strings.ResourceManager.GetString(key, Strings.Culture);
        }
    }
}
