using System;

namespace AirTunesCommon
{
    /// <summary>
    /// The 4-byte header of RAOP's RTP packets: 0x80, the marker bit with the 7-bit payload type,
    /// and the sequence number in network byte order.
    /// </summary>
    internal class RTPHeader
    {
        public const int SizeOfHeader = 4;
        public PayloadType type;
        public ushort seqNum;

        /// <summary>
        /// Control packets (timing, sync, resend) carry the marker bit, so a timing reply starts
        /// 0x80 0xD3; audio data does not.
        /// </summary>
        public byte[] serialize()
        {
            byte[] bytes = new byte[SizeOfHeader];
            bytes[0] = 0x80;
            bytes[1] = (byte)((this.type == PayloadType.AudioData ? 0 : 0x80) | (byte)this.type);
            WriteUInt16(bytes, 2, this.seqNum);
            return bytes;
        }

        /// <summary>
        /// Returns null when fewer than 4 bytes remain after offset. Byte 0 is not checked: a
        /// sender may set 0x90 on its first sync packet.
        /// </summary>
        public static RTPHeader deserialize(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset + SizeOfHeader > bytes.Length)
                return null;

            RTPHeader header = new RTPHeader();
            header.type = (PayloadType)(bytes[offset + 1] & 0x7F);
            header.seqNum = ReadUInt16(bytes, offset + 2);
            return header;
        }

        /// <summary>
        /// Reads byte 1 without the marker bit; 0 for a packet shorter than 2 bytes.
        /// </summary>
        public static PayloadType GetPayLoadType(byte[] packet)
        {
            if (packet == null || packet.Length < 2)
                return 0;
            return (PayloadType)(packet[1] & 0x7F);
        }

        /// <summary>
        /// The header of a packet of at least size bytes whose payload type is one of types; null
        /// for anything else.
        /// </summary>
        internal static RTPHeader ReadPacketHeader(byte[] bytes, int size, params PayloadType[] types)
        {
            if (bytes == null || bytes.Length < size)
                return null;
            RTPHeader header = deserialize(bytes, 0);
            return Array.IndexOf(types, header.type) >= 0 ? header : null;
        }

        internal static ushort ReadUInt16(byte[] bytes, int offset)
        {
            return (ushort)(bytes[offset] << 8 | bytes[offset + 1]);
        }

        internal static void WriteUInt16(byte[] bytes, int offset, ushort value)
        {
            bytes[offset] = (byte)(value >> 8);
            bytes[offset + 1] = (byte)value;
        }
    }
}
