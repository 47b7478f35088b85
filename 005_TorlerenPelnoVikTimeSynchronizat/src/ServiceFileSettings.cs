using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Represents the settings that are stored in the Time Synchronization Service
    /// configuration file.
    /// </summary>
    public class ServiceFileSettings : IEquatable<ServiceFileSettings>, ICloneable
    {
        #region Private Members
        /// <summary>
        /// Both new instances and Reset start from this value.
        /// </summary>
        private const int _defaultPollTime = 24;

        private int _pollTime = _defaultPollTime; // This value is required, so should be initialized first
        private List<string> _timeSources;
        private bool _loaded;
        #endregion


        #region Constructors
        /// <summary>
        /// Initializes a new collection of ServiceFileSettings.
        /// </summary>
        public ServiceFileSettings()
        {
            _timeSources = new List<string>();
        }

        /// <summary>
        /// Initializes a new collection of ServiceFileSettings from an existing one.
        /// </summary>
        /// <param name="fromSettings">The settings to copy from.</param>
        public ServiceFileSettings(ServiceFileSettings fromSettings)
        {
            _pollTime = fromSettings._pollTime;

            // The list is copied, so editing a clone's time sources leaves the original unchanged.
            _timeSources = new List<string>(fromSettings._timeSources);

            // Loaded is copied but not compared by Equals.
            _loaded = fromSettings._loaded;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets whether settings have loaded.
        /// </summary>
        [XmlIgnore]
        public bool Loaded
        {
            get { return _loaded; }
            set { _loaded = value; }
        }

        public int PollTime
        {
            get { return _pollTime; }
            set { _pollTime = value; }
        }

        /// <summary>
        /// Get-only, so callers and XmlSerializer fill this list in place rather than replacing it.
        /// </summary>
        public List<string> TimeSources
        {
            get { return _timeSources; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Indicates whether the passed in objects is the same as the current one.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>True if the current instance is equal to the other parameter; otherwise, false.</returns>
        public bool Equals(ServiceFileSettings other)
        {
            // Check whether the compared object is null or different. 
            if (other == null)
            {
                return false;
            }

            // Loaded is not compared. Time sources must match in the same order and are compared
            // case-sensitively.
            return (((_pollTime.Equals(other._pollTime))
                && (CompareList(_timeSources, other._timeSources))));
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>A copy of the original instance.</returns>
        public Object Clone()
        {
            return new ServiceFileSettings(this);
        }

        /// <summary>
        /// Resets all config settings to their default values.
        /// </summary>
        public void Reset()
        {
            // Clears the existing list, so references obtained earlier from TimeSources see it
            // empty.
            _pollTime = _defaultPollTime;
            _timeSources.Clear();
            _loaded = false;
        }
        #endregion

        /// <summary>
        /// Two null lists count as unequal. Elements are compared pairwise by position.
        /// </summary>
        private static bool CompareList<T>(IList<T> listA, IList<T> listB) where T : IEquatable<T>
        {
            if (listA == null || listB == null)
                return false;

            if (listA.Count != listB.Count)
                return false;

            bool result = true;

            for (int i = 0; i < listA.Count; i++)
                if (!listA[i].Equals(listB[i]))
                {
                    result = false;
                    break;
                }

            return result;
        }
    }
}
