using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    /// <summary>
    /// Time conversions and the system clock, shared by the time service and the configuration tool.
    /// </summary>
    public static class CommonTimeMethods
    {
        private const int MillisecondsPerHour = 3600000;

        [DllImport("kernel32.dll")]
        private static extern void GetSystemTime(out SystemTime systemTime);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetSystemTime(ref SystemTime systemTime);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SystemTimeToFileTime(ref SystemTime systemTime, out LargeInteger fileTime);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FileTimeToSystemTime(ref LargeInteger fileTime, out SystemTime systemTime);

        /// <summary>
        /// Tells whether the time source is this computer: "localhost", ".", this computer's names, or a
        /// name that resolves to a loopback address or an address of this computer. An unknown or empty
        /// name is not local.
        /// </summary>
        public static bool IsTimeSourceLocal(string timeSourceName)
        {
            if (string.IsNullOrEmpty(timeSourceName))
            {
                return false;
            }

            if ((timeSourceName == ".") ||
                string.Equals(timeSourceName, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(timeSourceName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(timeSourceName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(timeSourceName))
                {
                    if (IPAddress.IsLoopback(address) || IsLocalAddress(address))
                    {
                        return true;
                    }
                }
            }
            catch (SocketException)
            {
                // An unknown name is not this computer.
            }
            catch (ArgumentException)
            {
            }

            return false;
        }

        /// <summary>
        /// Tells whether the address is assigned to one of this computer's network interfaces.
        /// </summary>
        private static bool IsLocalAddress(IPAddress address)
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicastAddress.Address.Equals(address))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static int HoursToMilliseconds(int hours)
        {
            return hours * MillisecondsPerHour;
        }

        /// <summary>
        /// Returns this computer's clock in UTC.
        /// </summary>
        public static SystemTime GetLocalSystemTime()
        {
            SystemTime systemTime;
            GetSystemTime(out systemTime);
            return systemTime;
        }

        /// <summary>
        /// Sets this computer's clock from a time in UTC; false when it could not be set.
        /// </summary>
        public static bool SetLocalSystemTime(SystemTime systemTime)
        {
            return SetSystemTime(ref systemTime);
        }

        /// <summary>
        /// Converts a time to its file time; an invalid time gives zero.
        /// </summary>
        public static LargeInteger SystemTimeToInt64(SystemTime systemTime)
        {
            LargeInteger fileTime;
            if (!SystemTimeToFileTime(ref systemTime, out fileTime))
            {
                fileTime = new LargeInteger();
            }
            return fileTime;
        }

        /// <summary>
        /// Converts a file time to its time; a negative file time gives the zero time.
        /// </summary>
        public static SystemTime Int64ToSystemTime(LargeInteger fileTime)
        {
            SystemTime systemTime;
            if (!FileTimeToSystemTime(ref fileTime, out systemTime))
            {
                systemTime = new SystemTime();
            }
            return systemTime;
        }

        public static DateTime SystemTimeToDateTime(SystemTime systemTime)
        {
            return DateTime.FromFileTimeUtc(SystemTimeToInt64(systemTime).QuadPart);
        }
    }
}
