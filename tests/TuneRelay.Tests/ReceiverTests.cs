/*
 * Drives the receiver's Server end to end over loopback through SenderStandIn, with a fresh
 * ReceiverRig per test. The first test follows one session: signed challenge reply, start of
 * streaming and its notifications, recovery of a skipped packet, decryption into the buffer,
 * volume, and teardown. The second test covers a second sender being refused or taking over, and a
 * missing key file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Text.RegularExpressions;
using Xunit;
using static TuneRelay.Tests.SenderStandIn;

namespace TuneRelay.Tests
{
    public class ReceiverTests
    {
        [Fact]
        public void ASenderStreamsIntoTheReceiver()
        {
            using (var rig = new ReceiverRig())
            using (var sender = new SenderStandIn(rig.Server))
            {
                var notified = new List<bool>();
                // The event may be raised off the test thread, so the list is locked; keeping
                // every IsStreaming value lets later asserts catch a missing or doubled
                // notification.
                rig.Server.PropertyChanged += (s, e) => { if (e.PropertyName == "IsStreaming") lock (notified) notified.Add(rig.Server.IsStreaming); };

                // The Apple-Response is the challenge, the address the sender reached and the
                // hardware address, zero-padded to 32 bytes, signed (PKCS#1 type 1) with the key.
                byte[] challenge = new byte[16];
                new Random().NextBytes(challenge);
                string reply = sender.Request("OPTIONS", "Apple-Challenge: " + Convert.ToBase64String(challenge).TrimEnd('=') + "\r\n");
                Assert.Equal(200, Status(reply));
                string response = Regex.Match(reply, "Apple-Response: (\\S+)").Groups[1].Value;
                byte[] hardware = Enumerable.Range(0, 6).Select(i => Convert.ToByte(rig.Server.UniqueID.Substring(2 * i, 2), 16)).ToArray();
                var key = Rsa.ExportParameters(false);
                // For this 1024-bit key the block is 128 bytes: byte 0 is 0, byte 1 is 1, bytes 2
                // to 94 are 0xFF, byte 95 stays 0 as separator, and bytes 96 to 127 hold the
                // message.
                byte[] block = new byte[key.Modulus.Length];
                block[1] = 1;
                for (int i = 2; i < block.Length - 33; i++) block[i] = 0xFF;
                // 16 challenge bytes, 4 address bytes and 6 hardware bytes make 26, so the last 6
                // bytes of the block stay zero.
                challenge.Concat(new byte[] { 127, 0, 0, 1 }).Concat(hardware).ToArray().CopyTo(block, block.Length - 32);
                // The response raised to the public exponent modulo the modulus must give back
                // exactly that block; the '=' padding is restored first, e.g. 171 characters
                // become 172.
                Assert.Equal(Unsigned(block), BigInteger.ModPow(Unsigned(Convert.FromBase64String(response.PadRight((response.Length + 3) / 4 * 4, '='))),
                    Unsigned(key.Exponent), Unsigned(key.Modulus)));

                Assert.True(sender.StartStreaming());
                Assert.True(rig.Server.IsStreaming);
                Assert.Equal(new[] { true }, notified);

                // Packet 2 is skipped: the receiver asks for it and the answer fills its slot.
                sender.Sync();
                for (ushort seq = 0; seq < 5; seq++) sender.Audio(seq, seq == 2);
                var buffer = rig.Server.RTPStreamReceiver.ABuffer;
                Assert.True(WaitFor(() => Enumerable.Range(0, 5).All(i => buffer.audioPacketBuffer[i].Packet != null)));
                Assert.True(sender.ResendRequests > 0);
                for (int seq = 0; seq < 5; seq++)
                {
                    // The test expects slot i to hold packet i, decrypted back to header plus
                    // clear payload, with the four trailing clear bytes kept.
                    Assert.Equal(sender.Plain[(ushort)seq], buffer.audioPacketBuffer[seq].DecryptedPacket);
                }

                Assert.Equal(200, Status(sender.Request("SET_PARAMETER", "Content-Type: text/parameters\r\n", "volume: -15.000000\r\n")));
                Assert.Equal(50, rig.Player.Volume);
                Assert.Equal(200, Status(sender.Request("SET_PARAMETER", "Content-Type: text/parameters\r\n", "volume: -144.000000\r\n")));
                Assert.Equal(0, rig.Player.Volume);

                Assert.Equal(200, Status(sender.Request("TEARDOWN")));
                Assert.False(rig.Server.IsStreaming);
                Assert.Equal(new[] { true, false }, notified);
            }
        }

        [Fact]
        public void ABusyReceiverRefusesOrHandsOverAndAMissingKeyDoesNotStopIt()
        {
            // AllowConnectionOverride is shared static state, so it is saved and restored in
            // finally even when an assert fails.
            bool allowOverride = Global.Settings.Default.AllowConnectionOverride;
            try
            {
                using (var rig = new ReceiverRig())
                using (var first = new SenderStandIn(rig.Server))
                using (var second = new SenderStandIn(rig.Server))
                {
                    Assert.True(first.StartStreaming());
                    Global.Settings.Default.AllowConnectionOverride = false;
                    // With override off, the second ANNOUNCE gets RTSP 453 and the streaming
                    // client is still the first sender, told apart by its local port.
                    Assert.Equal(453, second.Announce());
                    Assert.Equal(first.LocalPort, ((IPEndPoint)rig.Server.StreamingClient.Client.RemoteEndPoint).Port);

                    Global.Settings.Default.AllowConnectionOverride = true;
                    Assert.True(second.StartStreaming());
                    Assert.True(first.IsClosedByReceiver());
                    Assert.True(rig.Server.IsStreaming);
                    Assert.Equal(second.LocalPort, ((IPEndPoint)rig.Server.StreamingClient.Client.RemoteEndPoint).Port);

                    // Without the key file, a challenge gets 500, while an OPTIONS without one
                    // still succeeds and streaming goes on.
                    File.Delete(KeyFile);
                    Assert.Equal(500, Status(second.Request("OPTIONS", "Apple-Challenge: AAECAwQFBgcICQoLDA0ODw\r\n")));
                    Assert.Equal(200, Status(second.Request("OPTIONS")));
                    Assert.True(rig.Server.IsStreaming);
                }
            }
            finally
            {
                Global.Settings.Default.AllowConnectionOverride = allowOverride;
            }
        }

        /// <summary>
        /// BigInteger reads little-endian two's complement, so the bytes are reversed and a zero
        /// byte appended to keep a value with its top bit set positive.
        /// </summary>
        static BigInteger Unsigned(byte[] bigEndian)
        {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
    }
}
