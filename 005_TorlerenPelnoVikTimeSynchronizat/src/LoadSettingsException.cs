using System;
using System.Runtime.Serialization;
using System.Globalization;
using System.Security.Permissions;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	/// <summary>
	/// Represents an error while loading settings for the Time Synchronization Service.
	/// </summary>
	[Serializable]
	public class LoadSettingsException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the LoadSettingsException class.
        /// </summary>
        public LoadSettingsException()
            : base()
        {
        }

        /// <summary>
		/// Initializes a new instance of the LoadSettingsException class.
        /// </summary>
		/// <param name="failMessage">The reason why settings failed to load.</param>
		public LoadSettingsException(string failMessage)
			: base(string.Format(CultureInfo.CurrentCulture, ConfigProgram.GetLocalizedString("LoadSettingsFailed"), failMessage))
        {
		}

        /// <summary>
		/// Initializes a new instance of the LoadSettingsException class.
        /// </summary>
		/// <param name="failMessage">The reason why settings failed to load.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
		public LoadSettingsException(string failMessage, Exception innerException)
			: base(string.Format(CultureInfo.CurrentCulture, ConfigProgram.GetLocalizedString("LoadSettingsFailed"), failMessage), innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the LoadSettingsException class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
		protected LoadSettingsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
        {
        }
    }
}
