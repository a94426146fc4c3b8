namespace AirTunesCommon
{
    /// <summary>
    /// Sync packet (type 0x54, 20 bytes), sent by the sender on the control port: header | RTP
    /// time stamp being played at ntpTime (the sender's RTP time minus latency) | NTP time (8) |
    /// RTP time stamp of the next packet. The relay forwards the raw bytes.
    /// </summary>
    internal class SyncPacket
    {
        public const int SizeOfSyncPacket = 20;
        public RTPHeader header;
        public RTPTime rtpTime;
        public NTPTime ntpTime;

        /// <summary>
        /// Returns null for anything that is not a sync packet of 20 bytes or more.
        /// </summary>
        public static SyncPacket deserialize(byte[] bytes)
        {
            RTPHeader header = RTPHeader.ReadPacketHeader(bytes, SizeOfSyncPacket, PayloadType.Sync);
            if (header == null)
                return null;

            SyncPacket packet = new SyncPacket();
            packet.header = header;
            packet.rtpTime = RTPTime.deserialize(bytes, 4);
            packet.ntpTime = NTPTime.deserialize(bytes, 8);
            return packet;
        }
    }
}
