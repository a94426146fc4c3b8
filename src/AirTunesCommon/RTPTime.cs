namespace AirTunesCommon
{
    /// <summary>
    /// A 4-byte RTP time stamp (a sample count) in network byte order.
    /// </summary>
    internal class RTPTime
    {
        public const int SizeOfRTPTime = 4;
        public uint timestamp;

        public byte[] serialize()
        {
            return new byte[] { (byte)(this.timestamp >> 24), (byte)(this.timestamp >> 16), (byte)(this.timestamp >> 8), (byte)this.timestamp };
        }

        /// <summary>
        /// Returns null when fewer than 4 bytes remain after offset.
        /// </summary>
        public static RTPTime deserialize(byte[] bytes, int offset)
        {
            if (bytes == null || offset < 0 || offset + SizeOfRTPTime > bytes.Length)
                return null;

            RTPTime time = new RTPTime();
            time.timestamp = (uint)(bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3]);
            return time;
        }
    }
}
