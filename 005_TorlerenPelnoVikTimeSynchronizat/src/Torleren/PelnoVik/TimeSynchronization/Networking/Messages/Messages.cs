using System.Net.Sockets;

namespace Torleren.PelnoVik.TimeSynchronization.Networking.Messages
{
    /// <summary>
    /// Asks a time server for its time: the single byte <see cref="Code"/>. Any number of requests may be
    /// sent on one connection, each waiting for its answer.
    /// </summary>
    internal static class TimeRequest
    {
        public const byte Code = 0x01;
        public const int Length = 1;

        public static byte[] ToBytes()
        {
            return new byte[] { Code };
        }
    }

    /// <summary>
    /// Answers a <see cref="TimeRequest"/>: the byte <see cref="Code"/>, then the server's clock in UTC as
    /// the eight <see cref="SystemTime"/> fields in order, each a little-endian 16-bit number.
    /// </summary>
    internal static class TimeResponse
    {
        public const byte Code = 0x02;
        public const int Length = 17;

        public static byte[] ToBytes(SystemTime time)
        {
            ushort[] fields = { time.Year, time.Month, time.DayOfWeek, time.Day, time.Hour, time.Minute, time.Second, time.Milliseconds };
            byte[] message = new byte[Length];
            message[0] = Code;
            for (int i = 0; i < fields.Length; i++)
            {
                message[1 + i * 2] = (byte)fields[i];
                message[2 + i * 2] = (byte)(fields[i] >> 8);
            }
            return message;
        }

        /// <summary>
        /// Reads the time from an answer; false when the message is not an answer.
        /// </summary>
        public static bool TryParse(byte[] message, ref SystemTime time)
        {
            if ((message.Length != Length) || (message[0] != Code))
            {
                return false;
            }
            time.Year = Field(message, 0);
            time.Month = Field(message, 1);
            time.DayOfWeek = Field(message, 2);
            time.Day = Field(message, 3);
            time.Hour = Field(message, 4);
            time.Minute = Field(message, 5);
            time.Second = Field(message, 6);
            time.Milliseconds = Field(message, 7);
            return true;
        }

        private static ushort Field(byte[] message, int index)
        {
            return (ushort)(message[1 + index * 2] | (message[2 + index * 2] << 8));
        }
    }

    internal static class Message
    {
        /// <summary>
        /// Receives a whole message of buffer.Length bytes; false when the connection closes first.
        /// </summary>
        public static bool Receive(Socket socket, byte[] buffer)
        {
            int received = 0;
            while (received < buffer.Length)
            {
                int count = socket.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
                if (count == 0)
                {
                    return false;
                }
                received += count;
            }
            return true;
        }
    }
}
