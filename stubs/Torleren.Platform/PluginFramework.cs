// Stand-in for the Torleren.Platform SDK's plug-in framework (Torleren.Platform.PluginFramework): the
// attributes that mark a service implementation, its state and its start-up failure.
using System;

namespace Torleren.Platform.PluginFramework
{
    /// <summary>Names the service interface a plug-in class implements.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ImplementsServiceAttribute : Attribute
    {
        public ImplementsServiceAttribute(Type serviceType)
        {
        }
    }

    /// <summary>Marks a class as a service implementation for the plug-in loader.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceImplementerAttribute : Attribute
    {
    }

    public enum ServiceState
    {
        Offline,
        Online
    }

    /// <summary>A service failed to start; InnerException holds the cause.</summary>
    public class ServiceInitialisationException : Exception
    {
        public ServiceInitialisationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
