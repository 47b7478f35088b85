using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    /// <summary>
    /// A 64-bit file time, as the Win32 LARGE_INTEGER / FILETIME: 100-nanosecond ticks since
    /// 1 January 1601 UTC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LargeInteger
    {
        public long QuadPart;
    }
}
