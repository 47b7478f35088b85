/*
 * Holds the service's settings in two parts, a registry part and a file part, and lets callers
 * read and set them as one object. The stored properties pass straight through to one part:
 * ConfigFilePath, LogInformationEvents, TimeClientEnabled, ServicePort and LastSyncTime to the
 * registry part, and PollTime and TimeSources to the file part. Each part is loaded and saved on
 * its own. The registry part uses its own Load and Save, and the file part is handled here by XML
 * serialization to a path the caller gives. Equals and Clone cover both parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// All the settings of the Time Synchronization Service: those under the registry Config key and
    /// those in its XML configuration file.
    /// </summary>
    public class ServiceSettings : IEquatable<ServiceSettings>, ICloneable
    {
        private ServiceRegistrySettings _registrySettings;
        private ServiceFileSettings _fileSettings;

        public ServiceSettings()
        {
            _registrySettings = new ServiceRegistrySettings();
            _fileSettings = new ServiceFileSettings();
        }

        /// <summary>
        /// Copies through the two parts' own copy constructors; a null fromSettings throws
        /// NullReferenceException when its fields are read.
        /// </summary>
        public ServiceSettings(ServiceSettings fromSettings)
        {
            _registrySettings = new ServiceRegistrySettings(fromSettings._registrySettings);
            _fileSettings = new ServiceFileSettings(fromSettings._fileSettings);
        }

        public string ConfigFilePath
        {
            get { return _registrySettings.ConfigFilePath; }
            set { _registrySettings.ConfigFilePath = value; }
        }

        public bool LogInformationEvents
        {
            get { return _registrySettings.LogInformationEvents; }
            set { _registrySettings.LogInformationEvents = value; }
        }

        public bool TimeClientEnabled
        {
            get { return _registrySettings.TimeClientEnabled; }
            set { _registrySettings.TimeClientEnabled = value; }
        }

        public int ServicePort
        {
            get { return _registrySettings.ServicePort; }
            set { _registrySettings.ServicePort = value; }
        }

        /// <summary>
        /// Read from and written to the registry at once.
        /// </summary>
        public DateTime LastSyncTime
        {
            get { return _registrySettings.LastSyncTime; }
            set { _registrySettings.LastSyncTime = value; }
        }

        /// <summary>
        /// The last sync time as shown to the user, or NotAvailable when there has been none.
        /// </summary>
        public string LastSyncTimeString
        {
            get
            {
                // The value is read once into a local, so the registry part is asked only once per
                // call. DateTime.MinValue is the marker for no sync, and any other value is
                // formatted by DateTime.ToString in the current culture.
                DateTime lastSyncTime = LastSyncTime;
                return (lastSyncTime == DateTime.MinValue) ? ConfigProgram.GetLocalizedString("NotAvailable") : lastSyncTime.ToString();
            }
        }

        public int PollTime
        {
            get { return _fileSettings.PollTime; }
            set { _fileSettings.PollTime = value; }
        }

        /// <summary>
        /// There is no setter: the time sources are changed by editing the list that the file part
        /// returns.
        /// </summary>
        public List<string> TimeSources
        {
            get { return _fileSettings.TimeSources; }
        }

        public void LoadRegistrySettings()
        {
            _registrySettings.Load();
        }

        public void SaveRegistrySettings()
        {
            _registrySettings.Save();
        }

        /// <summary>
        /// Loads the file settings; any failure throws a LoadSettingsException and keeps the old ones.
        /// </summary>
        public void LoadFileSettings(string path)
        {
            try
            {
                // FileShare.Read lets others read the file while it is parsed, but not write it.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ServiceFileSettings fileSettings = (ServiceFileSettings)new XmlSerializer(typeof(ServiceFileSettings)).Deserialize(stream);
                    // The deserialized settings are marked Loaded and only then swapped in, so a
                    // partly read file never replaces the current file part.
                    fileSettings.Loaded = true;
                    _fileSettings = fileSettings;
                }
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with its own message and kept as the inner exception,
                // whether the file is missing, access is denied or the XML does not match
                // ServiceFileSettings.
                throw new LoadSettingsException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Saves the file settings; any failure throws a SaveSettingsException.
        /// </summary>
        public void SaveFileSettings(string path)
        {
            try
            {
                // FileMode.Create truncates an existing file or makes a new one, and
                // FileShare.None keeps other openers out until the stream is closed.
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(ServiceFileSettings)).Serialize(stream, _fileSettings);
                }
            }
            catch (Exception ex)
            {
                throw new SaveSettingsException(ex.Message, ex);
            }
        }

        public bool Equals(ServiceSettings other)
        {
            if (other == null)
            {
                return false;
            }
            // Both parts must be equal by their own Equals; a null other gives false rather than
            // throwing.
            return _registrySettings.Equals(other._registrySettings) && _fileSettings.Equals(other._fileSettings);
        }

        public object Clone()
        {
            return new ServiceSettings(this);
        }
    }
}
