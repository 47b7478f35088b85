using System;
using System.Runtime.Serialization;
using System.Globalization;
using System.Security.Permissions;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	/// <summary>
	/// Represents an error while saving settings for the Time Synchronization Service.
	/// </summary>
    [Serializable]
	public class SaveSettingsException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class.
        /// </summary>
        public SaveSettingsException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class.
        /// </summary>
        /// <param name="failMessage">The reason why settings failed to save.</param>
        public SaveSettingsException(string failMessage)
            : base(string.Format(CultureInfo.CurrentCulture, ConfigProgram.GetLocalizedString("SaveSettingsFailed"), failMessage))
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class.
        /// </summary>
        /// <param name="failMessage">The reason why settings failed to save.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public SaveSettingsException(string failMessage, Exception innerException)
            : base(string.Format(CultureInfo.CurrentCulture, ConfigProgram.GetLocalizedString("SaveSettingsFailed"), failMessage), innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected SaveSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

    }
}
