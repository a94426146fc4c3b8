/*
 * Unit tests for AirTunesCommon's RTP packet formats, the NTP clock client, RSA key use with Apple
 * challenge-response, and digest authentication. The packet tests build known byte layouts,
 * round-trip them through serialize and deserialize, and check that short, foreign or null input
 * gives null. The clock test runs a fake sender on loopback UDP whose clock is 100 s ahead. The
 * crypto test writes a freshly generated key to RaopKey.xml, exercises Crypto against it and then
 * removes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using AirTunesCommon;
using AirTunesCommon.Crypto;
using Xunit;

namespace TuneRelay.Tests
{
    public class ProtocolTests
    {
        // A sender's first sync packet (0x90): RTP time 65536 at NTP time 0xE0000001.0, next 77099.
        static readonly byte[] sync = { 0x90, 0xD4, 0, 7, 0, 1, 0, 0, 0xE0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0x2D, 0x2B };

        /// <summary>
        /// A timing response whose three NTP times are all different, so the position of each field
        /// can be checked after serializing.
        /// </summary>
        static TimingPacket timingReply()
        {
            return new TimingPacket
            {
                header = new RTPHeader { type = PayloadType.TimingResponse, seqNum = 7 },
                referenceTime = new NTPTime(1, 2), receivedTime = new NTPTime(3, 4), sendTime = new NTPTime(5, 6)
            };
        }

        /// <summary>
        /// Puts a 4-byte RTP header with sequence number 4 in front of an audio packet;
        /// RTPHeader.GetPayLoadType reads this header as RangeResendResponse.
        /// </summary>
        static byte[] resendResponse(byte[] audio)
        {
            return new byte[] { 0x80, 0xD6, 0, 4 }.Concat(audio).ToArray();
        }

        [Fact]
        public void PacketsKeepTheirWireLayout()
        {
            SyncPacket sp = SyncPacket.deserialize(sync);
            // Bytes 4 to 7 of the sync packet, 00 01 00 00, give RTP time 65536; bytes 8 to 15
            // give NTP seconds 0xE0000001 = 3758096385 with a fraction of 0.
            Assert.Equal(65536u, sp.rtpTime.timestamp);
            Assert.Equal("3758096385:0", sp.ntpTime.ToString());
            var syncInfo = new SyncInformation();
            syncInfo.Sync(sp);
            // One NTP second after the sync point maps to 44100 RTP ticks later, which is one
            // second of samples at 44.1 kHz.
            Assert.Equal(65536u + 44100, syncInfo.GetRTPTimeAtNTPTime(new NTPTime(0xE0000002, 0)).timestamp);

            byte[] timing = timingReply().serialize();
            // The serialized header is 0x80, 0xD3 and sequence number 7, followed by four zero
            // bytes and then the reference time 1:2 as big-endian seconds and fraction.
            Assert.Equal(new byte[] { 0x80, 0xD3, 0, 7, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 2 }, timing.Take(16));
            TimingPacket tp = TimingPacket.deserialize(timing);
            Assert.Equal(PayloadType.TimingResponse, tp.header.type);
            Assert.Equal(7, tp.header.seqNum);
            Assert.Equal("1:2 3:4 5:6", tp.referenceTime + " " + tp.receivedTime + " " + tp.sendTime);

            var resend = new ResendPacket { missedSeqNumber = 0xFFFE, count = 3 };
            resend.header.type = PayloadType.RangeResend;
            resend.header.seqNum = 1;
            // A resend request is eight bytes: the header, then the missed sequence number 0xFFFE
            // and the count 3, each as a big-endian 16-bit value.
            Assert.Equal(new byte[] { 0x80, 0xD5, 0, 1, 0xFF, 0xFE, 0, 3 }, resend.serialize());
            ResendPacket rp = ResendPacket.deserialize(resend.serialize());
            Assert.Equal(0xFFFE, rp.missedSeqNumber);
            Assert.Equal(3, rp.count);

            var meta = new AudioPacketMetadata { SSRC = 9 };
            meta.header.type = PayloadType.AudioData;
            meta.header.seqNum = 513;
            meta.RTPTimestamp.timestamp = 0x01020304;
            byte[] audio = meta.serialize().Concat(new byte[] { 0xAA }).ToArray();
            // Audio uses 0x60 without the marker bit. Sequence number 513 is 0x0201, followed by
            // the timestamp 0x01020304 and SSRC 9, and the payload byte 0xAA comes after the
            // 12-byte header.
            Assert.Equal(new byte[] { 0x80, 0x60, 2, 1, 1, 2, 3, 4, 0, 0, 0, 9, 0xAA }, audio);
            AudioPacketMetadata back = AudioPacketMetadata.deserialize(audio);
            Assert.Equal(513, back.header.seqNum);
            Assert.Equal(0x01020304u, back.RTPTimestamp.timestamp);

            // A resend response loses its 4-byte header and gives back the enclosed audio packet
            // unchanged.
            Assert.Equal(audio, ResendPacketResponse.deserialize(resendResponse(audio)).AudioPacket);
            Assert.Equal(PayloadType.RangeResendResponse, RTPHeader.GetPayLoadType(resendResponse(audio)));
            Assert.Equal(PayloadType.Sync, RTPHeader.GetPayLoadType(sync));
        }

        [Fact]
        public void ShortOrForeignPacketsGiveNull()
        {
            var readers = new Func<byte[], object>[] { SyncPacket.deserialize, TimingPacket.deserialize, ResendPacket.deserialize, ResendPacketResponse.deserialize };
            byte[][] good = { sync, timingReply().serialize(), new byte[] { 0x80, 0xD5, 0, 1, 0, 5, 0, 1 }, resendResponse(new byte[12]) };
            // The shortest length each reader accepts: sync 20, timing 32, resend 8, and resend
            // response 16 (4 header bytes plus a 12-byte RTP audio header).
            int[] sizes = { 20, 32, 8, 16 };
            for (int i = 0; i < readers.Length; i++)
            {
                Assert.NotNull(readers[i](good[i]));
                // One byte below the shortest length must give null, not an exception.
                Assert.Null(readers[i](good[i].Take(sizes[i] - 1).ToArray()));
                byte[] foreign = (byte[])good[i].Clone();
                foreign[1] = 0xE0; // audio data with the marker bit
                Assert.Null(readers[i](foreign));
                Assert.Null(readers[i](null));
            }
            // Reading at offset 2 of a 5-byte buffer needs more bytes than remain, so both readers
            // give null.
            Assert.Null(RTPHeader.deserialize(new byte[5], 2));
            Assert.Null(RTPTime.deserialize(new byte[5], 2));
        }

        static double ntpNow()
        {
            // Seconds since the NTP epoch, 1900-01-01 UTC.
            return (DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        [Fact]
        public void ClockFollowsTheSendersClock()
        {
            // Both sockets bind to loopback with port 0, so the system picks free ports.
            using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The sender answers one timing request with a clock running 100 s ahead.
                sender.Client.ReceiveTimeout = 5000;
                var responder = new Thread(() =>
                {
                    try
                    {
                        IPEndPoint from = null;
                        TimingPacket request = TimingPacket.deserialize(sender.Receive(ref from));
                        if (request.header.type != PayloadType.TimingRequest)
                            return;
                        // The reply echoes the request's sendTime as referenceTime and stamps both
                        // received and send times with local time plus 100 s, so the clock should
                        // estimate an offset of about +100 s.
                        var reply = new TimingPacket { header = new RTPHeader { type = PayloadType.TimingResponse, seqNum = 7 }, referenceTime = request.sendTime };
                        reply.receivedTime = reply.sendTime = NTPTime.FromDouble(ntpNow() + 100);
                        sender.Send(reply.serialize(), 32, from);
                    }
                    catch (Exception) { } // no request: the clock check below fails
                });
                responder.Start();

                var clock = new NTPClockClient();
                // Start is given the local socket and the fake sender's endpoint, and returns true
                // when it could begin exchanging timing packets.
                Assert.True(clock.Start(timing, (IPEndPoint)sender.Client.LocalEndPoint));
                double error = 100;
                // Polls every 50 ms for at most 100 rounds, about 5 s, and stops once the clock is
                // within 50 ms of the fake sender's time.
                for (int i = 0; i < 100 && Math.Abs(error) > 0.05; i++)
                {
                    Thread.Sleep(50);
                    error = clock.GetCurrentNTPTime().DoubleValue - (ntpNow() + 100);
                }
                // The join is bounded, so a responder still blocked in Receive cannot hold up the
                // test beyond its 5 s receive timeout.
                responder.Join(5000);
                clock.Dispose();
                Assert.True(Math.Abs(error) < 0.05, "clock off by " + error + " s");
            }

            var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            closed.Close();
            // With a socket that is already closed, Start returns false instead of throwing.
            Assert.False(new NTPClockClient().Start(closed, new IPEndPoint(IPAddress.Loopback, 9)));
        }

        static BigInteger fromBigEndian(byte[] bytes)
        {
            // BigInteger expects little-endian two's complement input, so the bytes are reversed
            // and a zero byte is appended to keep the value positive.
            return new BigInteger(bytes.Reverse().Concat(new byte[] { 0 }).ToArray());
        }

        [Fact]
        public void CryptoUsesTheKeyInRaopKeyXml()
        {
            // Crypto takes its private key from RaopKey.xml in the base directory, so a fresh
            // 1024-bit key is written there and the test knows the public half.
            string keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaopKey.xml");
            using (var rsa = new RSACryptoServiceProvider(1024))
            try
            {
                File.WriteAllText(keyFile, rsa.ToXmlString(true));
                byte[] aes = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                // The AES key is encrypted with OAEP, and its base64 padding is stripped to check
                // that RSAPrivateDecrypt accepts the unpadded form.
                string rsaaeskey = Convert.ToBase64String(rsa.Encrypt(aes, true)).TrimEnd('=');
                Assert.Equal(aes, Crypto.RSAPrivateDecrypt(rsaaeskey));

                string challenge = Crypto.GenerateAppleChallenge();
                // 22 characters are 16 bytes in base64 without the two '=' pad characters, which
                // the code below adds back.
                Assert.Equal(22, challenge.Length);
                byte[] mac = { 1, 2, 3, 4, 5, 6 };
                // The IPv4-mapped IPv6 address is expected in the signed block as only its four
                // IPv4 bytes, 10.254.0.1.
                string response = Crypto.AppleResponse(challenge, IPAddress.Parse("::ffff:10.254.0.1"), mac);
                Assert.DoesNotContain("=", response);
                Assert.True(Crypto.VerifyAppleResponse(challenge, response));
                // A signature over a different challenge, a base64 text that is no signature,
                // invalid base64 and null must each give false rather than throw.
                Assert.False(Crypto.VerifyAppleResponse(Crypto.GenerateAppleChallenge(), response));
                Assert.False(Crypto.VerifyAppleResponse(challenge, "bm90IGEgc2lnbmF0dXJl"));
                Assert.False(Crypto.VerifyAppleResponse(challenge, "%%"));
                Assert.False(Crypto.VerifyAppleResponse(challenge, null));

                // Signed block: 01 FF.. 00 | challenge | IPv4 address | hardware address | zeros to 32.
                RSAParameters pub = rsa.ExportParameters(false);
                // Raising the signature to the public exponent modulo the modulus recovers the
                // signed block. ToByteArray drops the block's leading zero byte, so the block
                // begins 01 FF.
                byte[] block = BigInteger.ModPow(fromBigEndian(Convert.FromBase64String(Crypto.Base64Padding(response))), fromBigEndian(pub.Exponent), fromBigEndian(pub.Modulus)).ToByteArray().Reverse().ToArray();
                Assert.Equal(new byte[] { 1, 0xFF }, block.Take(2));
                // 16 challenge bytes, 4 address bytes, 6 hardware bytes and 6 zero bytes make 32.
                // The last 33 bytes of the block are a zero separator followed by these 32 bytes.
                byte[] data = Convert.FromBase64String(challenge + "==").Concat(new byte[] { 10, 254, 0, 1 }).Concat(mac).Concat(new byte[6]).ToArray();
                Assert.Equal(new byte[] { 0 }.Concat(data), block.Skip(block.Length - 33));

                // Both calls must fail once the file is gone, so the test requires the key to be
                // read from the file rather than kept between calls.
                File.Delete(keyFile);
                Assert.ThrowsAny<Exception>(() => Crypto.RSAPrivateDecrypt(rsaaeskey));
                Assert.False(Crypto.VerifyAppleResponse(challenge, response));
            }
            finally
            {
                // Removing the file again covers an assert that failed before the first delete.
                // File.Delete does not throw when the file is already gone.
                File.Delete(keyFile);
            }
        }

        [Fact]
        public void DigestMatchesOneWorkedOutByHand()
        {
            // md5(md5("iTunes:raop:secret") + ":abc123:" + md5("OPTIONS:*")), worked out separately.
            Assert.Equal("f256411b7d9c78f88d51713dfddb8dfb", Crypto.ComputeDigest("secret", "iTunes", "raop", "abc123", "OPTIONS", "*", false));
        }
    }
}
