using System;

namespace AirTunesCommon
{
    internal static class AlacCodec
    {
        public static byte[] AlacToPCM(byte[] packet, int offset, int length)
        {
            throw new NotImplementedException("issue 7: ALAC decoding");
        }
    }
}
