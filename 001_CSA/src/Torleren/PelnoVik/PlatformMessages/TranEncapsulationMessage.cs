using Torleren.Platform.Net;

namespace Torleren.PelnoVik.PlatformMessages
{
    /// <summary>
    /// Carries a native comms-rack packet (its type, bytes and length) over a platform session.
    /// </summary>
    public class TranEncapsulationMessage : IMessage
    {
        public short Type { get; set; }

        public byte[] Data { get; set; }

        public short Length { get; set; }
    }
}
