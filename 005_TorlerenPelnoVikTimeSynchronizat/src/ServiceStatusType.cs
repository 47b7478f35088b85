namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// State of the service, as the service control manager's (NotInstalled when it is absent). The
    /// names are Strings keys.
    /// </summary>
    public enum ServiceStatusType
    {
        NotInstalled = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }
}
