using System;

namespace Torleren.PelnoVik.RuntimeConfiguration
{
    /// <summary>
    /// Thrown when the configuration is used before it has been loaded by a successful Initialise.
    /// </summary>
    public class NotInitialisedException : Exception
    {
        public NotInitialisedException()
            : base("The PelnoVik configuration has not been initialised.")
        {
        }
    }
}
