using System;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// The different Torleren components can reside in a Torleren process
    /// </summary>
    [Flags]
    public enum TorlerenComponentEnum
    {
        /// <summary>
        /// No component, for a string that names none.
        /// </summary>
        UnknownComponent = 0,
        Client = 0x1,
        Report = 0x2,
        Alarm = 0x4,
        Trend = 0x8,
        IOServer = 0x10,
        Connector = 0x20
    }

    public enum TorlerenProcessType
    {
        /// <summary>
        /// Starts at 1, so a zero value is not a valid process type.
        /// </summary>
        Torleren32 = 1,
        Connector
    }
}
