using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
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
    /// encoded on its own by Debian's ffmpeg ALAC encoder (mid/side and left/side mixing, runs of
    /// zeros, a 200-sample last frame), taken out of the .m4a with the sample count dropped from
    /// full frames as a sender sends them, each frame after its length in 2 bytes big-endian.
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
        public void TheFramesDecodeToTheSource()
        {
            var pcm = new List<byte>();
            foreach (byte[] frame in Frames())
            {
                pcm.AddRange(AlacCodec.AlacToPCM(frame, 0, frame.Length));
            }
            Assert.Equal(Data("alac352-source.pcm"), pcm.ToArray());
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
