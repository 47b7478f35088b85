namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Custom commands of the Time Synchronization Service (in 128..255, the range of service custom
    /// commands).
    /// </summary>
    public enum ServiceCommand
    {
        SyncNow = 128,
        ConfigChanged = 129,
    }
}
