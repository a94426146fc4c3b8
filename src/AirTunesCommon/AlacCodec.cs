using System;
using System.Diagnostics;

namespace AirTunesCommon
{
    /// <summary>
    /// Decodes the ALAC frames of the one stream format the program announces to speakers, fmtp
    /// "96 352 0 16 40 10 14 2 255 0 0 44100": 352 samples per frame, 16-bit, rice history mult
    /// 40, initial history 10, rice limit 14, 2 channels, 44100 Hz.
    /// </summary>
    internal static class AlacCodec
    {
        const int FrameLength = 352;
        const int BitDepth = 16;
        const int RiceHistoryMult = 40;
        const int RiceInitialHistory = 10;
        const int RiceLimit = 14;

        // A channel pair carries one bit more than the sample size, for its side channel.
        const int ChannelBits = BitDepth + 1;

        /// <summary>
        /// Returns the frame as 16-bit little-endian interleaved stereo PCM, 4 bytes per sample
        /// frame, or null when it cannot be decoded.
        /// </summary>
        public static byte[] AlacToPCM(byte[] packet, int offset, int length)
        {
            try
            {
                BitReader bits = new BitReader(packet, offset, length);
                // Element tag (3 bits), instance tag (4) and 12 unused bits.
                bits.Read(19);
                bool hasSize = bits.Read(1) == 1;
                int bytesShifted = bits.Read(2);
                bool escape = bits.Read(1) == 1;
                int numSamples = hasSize ? bits.Read(32) : FrameLength;

                int[] left = new int[numSamples];
                int[] right = new int[numSamples];
                if (escape)
                {
                    for (int i = 0; i < numSamples; i++)
                    {
                        left[i] = (short)bits.Read(BitDepth);
                        right[i] = (short)bits.Read(BitDepth);
                    }
                }
                else
                {
                    if (bytesShifted != 0)
                    {
                        Trace.TraceError("AlacToPCM: shifted samples are not part of the 16-bit format");
                        return null;
                    }
                    int mixShift = bits.Read(8);
                    int mixWeight = (sbyte)bits.Read(8);

                    int[][] channels = { left, right };
                    int[] denShift = new int[2];
                    int[] historyMult = new int[2];
                    int[][] coefs = new int[2][];
                    for (int ch = 0; ch < 2; ch++)
                    {
                        // Prediction mode: senders use only mode 0, the adaptive predictor.
                        bits.Read(4);
                        denShift[ch] = bits.Read(4);
                        historyMult[ch] = RiceHistoryMult * bits.Read(3) / 4;
                        coefs[ch] = new int[bits.Read(5)];
                        for (int k = 0; k < coefs[ch].Length; k++)
                        {
                            coefs[ch][k] = (short)bits.Read(16);
                        }
                    }
                    for (int ch = 0; ch < 2; ch++)
                    {
                        ReadResiduals(bits, channels[ch], historyMult[ch]);
                        Predict(channels[ch], coefs[ch], denShift[ch]);
                    }

                    // The pair is coded as u and v; a zero weight means plain left and right.
                    if (mixWeight != 0)
                    {
                        for (int i = 0; i < numSamples; i++)
                        {
                            int l = left[i] + right[i] - ((mixWeight * right[i]) >> mixShift);
                            right[i] = l - right[i];
                            left[i] = l;
                        }
                    }
                }

                byte[] pcm = new byte[numSamples * 4];
                for (int i = 0; i < numSamples; i++)
                {
                    pcm[i * 4] = (byte)left[i];
                    pcm[i * 4 + 1] = (byte)(left[i] >> 8);
                    pcm[i * 4 + 2] = (byte)right[i];
                    pcm[i * 4 + 3] = (byte)(right[i] >> 8);
                }
                return pcm;
            }
            catch (Exception ex)
            {
                Trace.TraceError("AlacToPCM: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads a channel's residuals, coded with an adaptive Golomb-Rice parameter that follows
        /// a running history of their size; a small history announces a run of zeros.
        /// </summary>
        static void ReadResiduals(BitReader bits, int[] residuals, int historyMult)
        {
            int history = RiceInitialHistory;
            int signModifier = 0;
            for (int i = 0; i < residuals.Length; i++)
            {
                int k = Math.Min(Log2((history >> 9) + 3), RiceLimit);
                int x = ReadRice(bits, k, ChannelBits) + signModifier;
                signModifier = 0;
                residuals[i] = (x >> 1) ^ -(x & 1);
                if (x > 0xffff)
                {
                    history = 0xffff;
                }
                else
                {
                    history += x * historyMult - ((history * historyMult) >> 9);
                }

                if (history < 128 && i + 1 < residuals.Length)
                {
                    k = Math.Min(7 - Log2(history) + ((history + 16) >> 6), RiceLimit);
                    // The zeros are already in the array; the value after a run is coded one less.
                    i += ReadRice(bits, k, 16);
                    signModifier = 1;
                    history = 0;
                }
            }
        }

        /// <summary>
        /// One Golomb-Rice value with parameter k: a unary prefix of up to 8 ones, or 9 ones and
        /// then the value in escapeBits bits.
        /// </summary>
        static int ReadRice(BitReader bits, int k, int escapeBits)
        {
            int prefix = 0;
            while (prefix < 9 && bits.Read(1) == 1)
            {
                prefix++;
            }
            if (prefix == 9)
            {
                return bits.Read(escapeBits);
            }
            int value = prefix * ((1 << k) - 1);
            // The k-bit remainder r is sent as r + 1, except 0 which is sent in only k - 1 bits.
            int high = bits.Read(k - 1);
            if (high == 0)
            {
                return value;
            }
            return value + ((high << 1) | bits.Read(1)) - 1;
        }

        /// <summary>
        /// Turns residuals into samples in place: the first order + 1 samples are deltas, the rest
        /// are corrected by the adaptive predictor, which nudges its coefficients after each sample.
        /// </summary>
        static void Predict(int[] samples, int[] coefs, int denShift)
        {
            int order = coefs.Length;
            if (order == 0)
            {
                return;
            }
            for (int i = 1; i <= order && i < samples.Length; i++)
            {
                samples[i] = SignExtend(samples[i - 1] + samples[i]);
            }
            for (int i = order + 1; i < samples.Length; i++)
            {
                int top = samples[i - order - 1];
                int sum = 0;
                for (int k = 0; k < order; k++)
                {
                    sum += coefs[k] * (samples[i - 1 - k] - top);
                }
                int error = samples[i];
                samples[i] = SignExtend(error + top + ((sum + ((1 << denShift) >> 1)) >> denShift));

                // From the oldest sample on, each coefficient steps one way or the other until the
                // error is used up or changes sign.
                int errorSign = Math.Sign(error);
                for (int k = order - 1; k >= 0 && errorSign != 0 && Math.Sign(error) == errorSign; k--)
                {
                    int diff = top - samples[i - 1 - k];
                    int step = Math.Sign(diff) * errorSign;
                    coefs[k] -= step;
                    error -= ((diff * step) >> denShift) * (order - k);
                }
            }
        }

        static int SignExtend(int value)
        {
            return (value << (32 - ChannelBits)) >> (32 - ChannelBits);
        }

        static int Log2(int value)
        {
            int log = 0;
            while ((value >>= 1) != 0)
            {
                log++;
            }
            return log;
        }

        /// <summary>
        /// Reads the frame's bits most significant first.
        /// </summary>
        class BitReader
        {
            readonly byte[] data;
            int position;
            readonly int end;

            public BitReader(byte[] data, int offset, int length)
            {
                this.data = data;
                position = offset * 8;
                end = (offset + length) * 8;
            }

            public int Read(int count)
            {
                if (position + count > end)
                {
                    throw new InvalidOperationException("the frame ends early");
                }
                int value = 0;
                for (int i = 0; i < count; i++, position++)
                {
                    value = (value << 1) | ((data[position >> 3] >> (7 - (position & 7))) & 1);
                }
                return value;
            }
        }
    }
}
