using System;

namespace AirTunesCommon
{
    /// <summary>
    /// Resend request (type 0x55, 8 bytes): header | first missed sequence number | count.
    /// </summary>
    internal class ResendPacket
    {
        public const int SizeOfResendPacket = 8;
        public RTPHeader header = new RTPHeader();
        public ushort missedSeqNumber;
        public ushort count;

        public byte[] serialize()
        {
            byte[] bytes = new byte[SizeOfResendPacket];
            Buffer.BlockCopy(this.header.serialize(), 0, bytes, 0, RTPHeader.SizeOfHeader);
            RTPHeader.WriteUInt16(bytes, 4, this.missedSeqNumber);
            RTPHeader.WriteUInt16(bytes, 6, this.count);
            return bytes;
        }

        /// <summary>
        /// Returns null for anything that is not a resend request of 8 bytes or more.
        /// </summary>
        public static ResendPacket deserialize(byte[] bytes)
        {
            RTPHeader header = RTPHeader.ReadPacketHeader(bytes, SizeOfResendPacket, PayloadType.RangeResend);
            if (header == null)
                return null;

            ResendPacket packet = new ResendPacket();
            packet.header = header;
            packet.missedSeqNumber = RTPHeader.ReadUInt16(bytes, 4);
            packet.count = RTPHeader.ReadUInt16(bytes, 6);
            return packet;
        }
    }
}
