namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// How the service is started, valued as the service's registry Start value. The names are Strings
    /// keys, but for Boot and System, which are never offered.
    /// </summary>
    public enum ServiceStartupType
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }
}
