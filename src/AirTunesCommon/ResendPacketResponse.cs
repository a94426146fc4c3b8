using System;

namespace AirTunesCommon
{
    /// <summary>
    /// Resend response (type 0x56): header | the original RTP audio packet, which AudioPacket
    /// holds.
    /// </summary>
    internal class ResendPacketResponse
    {
        public byte[] AudioPacket;

        /// <summary>
        /// Returns null for anything that is not a resend response holding at least an RTP header.
        /// </summary>
        public static ResendPacketResponse deserialize(byte[] bytes)
        {
            if (RTPHeader.ReadPacketHeader(bytes, RTPHeader.SizeOfHeader + AudioPacketMetadata.sizeOfMetadata, PayloadType.RangeResendResponse) == null)
                return null;

            ResendPacketResponse response = new ResendPacketResponse();
            response.AudioPacket = new byte[bytes.Length - RTPHeader.SizeOfHeader];
            Buffer.BlockCopy(bytes, RTPHeader.SizeOfHeader, response.AudioPacket, 0, response.AudioPacket.Length);
            return response;
        }
    }
}
