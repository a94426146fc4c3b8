namespace GarnoRio.AirTunesServer
{
    /// <summary>
    /// The SDP fmtp line of the stream, as read by RTPReceiver.
    /// </summary>
    internal class FormatParameters
    {
        public string RawStr;
        public int[] fmtp_array;
        public int SamplesPerPacket;
        public int BitDepth;
        public int Channels;
        public int SampleRate;
    }
}
