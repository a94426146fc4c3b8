using System;

namespace AirTunesCommon
{
    /// <summary>
    /// Timing request (0x52) or reply (0x53), 32 bytes: header | 4 zero bytes | referenceTime |
    /// receivedTime | sendTime, each an 8-byte NTP time. A reply's referenceTime is the request's
    /// sendTime.
    /// </summary>
    internal class TimingPacket
    {
        public const int SizeOfTimingPacket = 32;
        public RTPHeader header;
        public NTPTime referenceTime;
        public NTPTime receivedTime;
        public NTPTime sendTime;

        public byte[] serialize()
        {
            byte[] bytes = new byte[SizeOfTimingPacket];
            Buffer.BlockCopy(this.header.serialize(), 0, bytes, 0, RTPHeader.SizeOfHeader);
            Buffer.BlockCopy(this.referenceTime.serialize(), 0, bytes, 8, NTPTime.SizeOfNTPTime);
            Buffer.BlockCopy(this.receivedTime.serialize(), 0, bytes, 16, NTPTime.SizeOfNTPTime);
            Buffer.BlockCopy(this.sendTime.serialize(), 0, bytes, 24, NTPTime.SizeOfNTPTime);
            return bytes;
        }

        /// <summary>
        /// Returns null for anything that is not a timing request or reply of 32 bytes or more.
        /// </summary>
        public static TimingPacket deserialize(byte[] bytes)
        {
            RTPHeader header = RTPHeader.ReadPacketHeader(bytes, SizeOfTimingPacket, PayloadType.TimingRequest, PayloadType.TimingResponse);
            if (header == null)
                return null;

            TimingPacket packet = new TimingPacket();
            packet.header = header;
            packet.referenceTime = NTPTime.deserialize(bytes, 8);
            packet.receivedTime = NTPTime.deserialize(bytes, 16);
            packet.sendTime = NTPTime.deserialize(bytes, 24);
            return packet;
        }
    }
}
