/*
 * Exception for an invalid runtime configuration, thrown for example by
 * TorlerenConfiguration.CheckDuplicateServer when the system configuration reports a duplicate
 * server; each constructor passes its arguments straight to Exception.
 */
using System;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Represents a runtime error with Torleren Configuration file.
    /// </summary>
    public class InvalidConfigurationException : System.Exception
    {
        public InvalidConfigurationException()
            : base()
            {
            }

            public InvalidConfigurationException(string message)
                : base(message)
            {
            }

            public InvalidConfigurationException(string message, System.Exception innerException)
                : base(message, innerException)
            {
                
            }
    }
}
