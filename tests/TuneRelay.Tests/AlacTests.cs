using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AirTunesCommon;
using AirTunesCommon.Crypto;
using GarnoRio.AirTunesServer;
using Xunit;

namespace TuneRelay.Tests
{
    /// <summary>
    /// Data/alac352-source.pcm is 24 x 352 + 200 samples of two tones, a chirp and noise with a
    /// silent stretch (16-bit LE stereo); Data/alac352-frames.bin is each 352-sample piece of it
    /// encoded on its own by Debian's ffmpeg ALAC encoder (which makes 4096-sample frames), taken
    /// out of the .m4a, the sample count dropped from full frames as a sender sends them; each
    /// frame follows its length in 2 bytes big-endian. They use mid/side and left/side mixing and
    /// runs of zeros, and the last frame holds 200 samples.
    /// </summary>
    public class AlacTests
    {
        static byte[] Data(string name)
        {
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name));
        }

        static List<byte[]> Frames()
        {
            byte[] data = Data("alac352-frames.bin");
            var frames = new List<byte[]>();
            for (int i = 0; i < data.Length; i += 2 + frames[frames.Count - 1].Length)
            {
                frames.Add(data.Skip(i + 2).Take(data[i] << 8 | data[i + 1]).ToArray());
            }
            return frames;
        }

        [Fact]
        public void TheBufferGivesBackThePcmTheSenderEncoded()
        {
            byte[] source = Data("alac352-source.pcm");
            List<byte[]> frames = Frames();
            var crypto = new CryptoInfo
            {
                AES = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray(),
                IV = Enumerable.Range(101, 16).Select(b => (byte)b).ToArray(),
                RSAAES_Str = "key",
                IV_Str = "iv"
            };
            const uint start = 123456;
            var buffer = new AudioBuffer(352, crypto, () => { });
            try
            {
                for (int i = 0; i < frames.Count; i++)
                {
                    buffer.AddRawPacketToBuffer(SenderPacket(crypto, (ushort)(1000 + i), start + (uint)(i * 352), frames[i]));
                }

                byte[] read = new byte[source.Length];
                for (int done = 0; done < read.Length; done += 4000)
                {
                    int count = Math.Min(4000, read.Length - done);
                    Assert.Equal(count, buffer.Read(read, done, start + (uint)(done / 4), count));
                }
                Assert.Equal(source, read);
            }
            finally
            {
                buffer.Dispose();
            }
        }

        /// <summary>
        /// An RTP audio packet as a sender sends it: the payload's whole 16-byte blocks AES-CBC
        /// encrypted from the session IV, the trailing bytes in clear.
        /// </summary>
        static byte[] SenderPacket(CryptoInfo crypto, ushort seqNum, uint timestamp, byte[] frame)
        {
            byte[] packet = new byte[12 + frame.Length];
            packet[0] = 0x80;
            packet[1] = 0x60;
            packet[2] = (byte)(seqNum >> 8);
            packet[3] = (byte)seqNum;
            for (int i = 0; i < 4; i++)
            {
                packet[4 + i] = (byte)(timestamp >> (24 - 8 * i));
            }
            packet[11] = 7;
            SenderStandIn.Encrypt(crypto.AES, crypto.IV, frame).CopyTo(packet, 12);
            return packet;
        }

        [Fact]
        public void AnEscapeFrameGivesItsSamplesAndATruncatedFrameNothing()
        {
            byte[] pcm = Data("alac352-source.pcm").Skip(3 * 352 * 4).Take(352 * 4).ToArray();
            // Channel pair element, instance 0, 12 unused bits, no sample count, no shift, escape;
            // then each sample's left and right in 16 bits; then the end element.
            var bits = new StringBuilder("001" + "0000" + "000000000000" + "0" + "00" + "1");
            for (int i = 0; i < pcm.Length; i += 2)
            {
                bits.Append(Convert.ToString(pcm[i + 1] << 8 | pcm[i], 2).PadLeft(16, '0'));
            }
            bits.Append("111");
            bits.Append('0', (8 - bits.Length % 8) % 8);
            byte[] packet = new byte[12 + bits.Length / 8];
            for (int i = 12; i < packet.Length; i++)
            {
                packet[i] = Convert.ToByte(bits.ToString((i - 12) * 8, 8), 2);
            }

            Assert.Equal(pcm, AlacCodec.AlacToPCM(packet, 12, packet.Length - 12));
            Assert.Null(AlacCodec.AlacToPCM(packet, 12, packet.Length - 112));
        }
    }
}
