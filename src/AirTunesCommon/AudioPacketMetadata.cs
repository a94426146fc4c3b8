/*
 * Packs and unpacks the fixed 12-byte start of an audio RTP packet. It holds a 4-byte header, a
 * 4-byte RTP timestamp and a 4-byte SSRC, and hands the first two fields to RTPHeader and RTPTime.
 */
using System;
using System.Linq;
using System.Text;

namespace AirTunesCommon
{
    class AudioPacketMetadata
    {
        public RTPHeader header; 
        public RTPTime RTPTimestamp; 
        public uint SSRC; 

        public const int sizeOfMetadata = 12; 
        
        public AudioPacketMetadata() {
            this.header = new RTPHeader();
            this.RTPTimestamp = new RTPTime();
        }

        public byte[] serialize( ) {
            byte[] bytes = new byte[sizeOfMetadata];

            Buffer.BlockCopy(this.header.serialize(),0,bytes,0,4);
            Buffer.BlockCopy(this.RTPTimestamp.serialize(),0,bytes,4,4);
            // On little-endian machines BitConverter returns the low byte first, so reversing
            // gives the big-endian network order RTP uses.
            Buffer.BlockCopy(BitConverter.GetBytes(this.SSRC).Reverse().ToArray(), 0, bytes, 8, 4);

            return bytes;
        }


        /// <summary>
        /// Reads the header at offset 0 and the timestamp at offset 4.
        /// </summary>
        public static AudioPacketMetadata deserialize( byte[] bytes ) {
            AudioPacketMetadata metadata = new AudioPacketMetadata();
            metadata.header = RTPHeader.deserialize(bytes, 0);
            metadata.RTPTimestamp = RTPTime.deserialize(bytes, 4);

            return metadata;
        }
    }
}
