/*
 * Gives the receiver and relay tests a scripted sender plus shared helpers. ReceiverRig writes the
 * static key to KeyFile and starts a Server with a Relay and RecordingPlayer. A SenderStandIn then
 * connects to that server's RTSP listener. StartStreaming must succeed before Sync or Audio, since
 * both send to ports taken from the SETUP reply. Two background threads answer timing and resend
 * requests, the latter from the encrypted copies Audio keeps. The static members do big-endian and
 * NTP encoding and polling.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GarnoRio.AirTunesServer;

namespace TuneRelay.Tests
{
    /// <summary>
    /// Acts as iTunes on 127.0.0.1: an RTSP client, a timing responder whose clock runs
    /// ClockOffset seconds ahead of this machine's, a control socket that sends sync packets and
    /// answers resend requests, and an audio socket sending AES-CBC encrypted RTP packets.
    /// </summary>
    internal sealed class SenderStandIn : IDisposable
    {
        /// <summary>
        /// Large enough that a timing reply on this machine's clock fails the relay test's
        /// half-second window.
        /// </summary>
        public const double ClockOffset = 1000;
        /// <summary>
        /// RTP timestamp of packet 0, announced in RECORD; Timestamp steps 352 per packet from
        /// here.
        /// </summary>
        public const uint FirstTimestamp = 1000000;

        public static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(1024);
        public static string KeyFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RaopKey.xml"); }
        }

        /// <summary>
        /// Base64 with '=' padding trimmed, as sent in the SDP and compared with the relay's
        /// CryptoInfo.
        /// </summary>
        public readonly string RsaAesKey, AesIv;
        /// <summary>
        /// Header plus clear payload per sequence number, the expected result of the receiver's
        /// decryption.
        /// </summary>
        public readonly ConcurrentDictionary<ushort, byte[]> Plain = new ConcurrentDictionary<ushort, byte[]>();
        /// <summary>
        /// Counted on the control thread through Interlocked, read by the test thread.
        /// </summary>
        public int ResendRequests;

        readonly byte[] key = new byte[16], iv = new byte[16];
        /// <summary>
        /// Kept for every packet, sent or skipped, so ResendReply can answer for a skipped one.
        /// </summary>
        readonly ConcurrentDictionary<ushort, byte[]> encrypted = new ConcurrentDictionary<ushort, byte[]>();
        readonly TcpClient rtsp = new TcpClient();
        readonly UdpClient timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly UdpClient control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly UdpClient audio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly Thread timingThread, controlThread;
        /// <summary>
        /// Polled by both responder threads to stop their loops.
        /// </summary>
        volatile bool disposed;
        /// <summary>
        /// cseq numbers requests from 1; the two server ports come from the SETUP reply and stay 0
        /// until then.
        /// </summary>
        int cseq, serverPort, serverControlPort;
        readonly Random random = new Random();

        public SenderStandIn(Server server)
        {
            random.NextBytes(key);
            random.NextBytes(iv);
            RsaAesKey = Convert.ToBase64String(Rsa.Encrypt(key, true)).TrimEnd('=');
            AesIv = Convert.ToBase64String(iv).TrimEnd('=');
            // The server's TCP port is read through reflection from its non-public listener field.
            var listener = (TcpListener)typeof(Server).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            // A missing reply then throws after five seconds instead of hanging;
            // IsClosedByReceiver relies on this timeout.
            rtsp.ReceiveTimeout = 5000;
            rtsp.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            timingThread = Respond(timing, TimingReply);
            controlThread = Respond(control, ResendReply);
        }

        public static double SenderNow
        {
            // Seconds since the NTP epoch of 1900, shifted by ClockOffset.
            get { return (DateTime.UtcNow - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + ClockOffset; }
        }

        public static byte[] Ntp(double seconds)
        {
            uint integer = (uint)seconds;
            // NTP format: 32-bit seconds, then the fraction scaled by 2^32, both big-endian;
            // 12345.5 gives 12345 and 0x80000000.
            return Be(integer).Concat(Be((uint)((seconds - integer) * 4294967296.0))).ToArray();
        }

        public static double FromNtp(byte[] b, int offset)
        {
            return ReadBe(b, offset) + ReadBe(b, offset + 4) / 4294967296.0;
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, so reversing gives big-endian on a
        /// little-endian machine.
        /// </summary>
        public static byte[] Be(uint v) { return BitConverter.GetBytes(v).Reverse().ToArray(); }
        public static byte[] Be(ushort v) { return BitConverter.GetBytes(v).Reverse().ToArray(); }
        public static uint ReadBe(byte[] b, int offset) { return (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]); }

        /// <summary>
        /// Polls every 10 ms; true as soon as the condition holds, false only after the deadline
        /// passes with it still false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Sends one request and returns the reply's status line and headers.</summary>
        public string Request(string method, string headers = "", string body = "")
        {
            // CSeq is pre-incremented, so the first request carries 1; Content-Length counts
            // characters, which equal bytes in ASCII.
            string text = method + " rtsp://127.0.0.1/3413821438 RTSP/1.0\r\nCSeq: " + (++cseq) + "\r\n" + headers
                + (body.Length > 0 ? "Content-Length: " + body.Length + "\r\n" : "") + "\r\n" + body;
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            rtsp.GetStream().Write(bytes, 0, bytes.Length);
            var reply = new StringBuilder();
            // Reads one byte at a time until a blank line ends the headers, accepting bare or CRLF
            // line ends.
            while (!reply.ToString().EndsWith("\n\n") && !reply.ToString().EndsWith("\r\n\r\n"))
            {
                int b = rtsp.GetStream().ReadByte();
                if (b < 0) throw new IOException("connection closed");
                reply.Append((char)b);
            }
            return reply.ToString();
        }

        public static int Status(string reply)
        {
            // The code is the second space-separated token, as in "RTSP/1.0 200 OK".
            return int.Parse(reply.Split(' ')[1]);
        }

        public int LocalPort
        {
            get { return ((IPEndPoint)rtsp.Client.LocalEndPoint).Port; }
        }

        /// <summary>True once the receiver has closed this sender's RTSP connection.</summary>
        public bool IsClosedByReceiver()
        {
            // ReadByte gives -1 on an orderly close; a receive timeout means the connection is
            // still open, and any other socket error counts as closed.
            try { return rtsp.GetStream().ReadByte() < 0; }
            catch (IOException e)
            {
                var error = e.InnerException as SocketException;
                return error == null || (error.SocketErrorCode != SocketError.TimedOut && error.SocketErrorCode != SocketError.WouldBlock);
            }
        }

        public int Announce()
        {
            // The first fmtp value, 352, is the per-packet sample count that Timestamp steps by;
            // payload type 96 matches Audio's header.
            string sdp = "v=0\r\no=iTunes 3413821438 0 IN IP4 127.0.0.1\r\ns=iTunes\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n"
                + "m=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n"
                + "a=rsaaeskey:" + RsaAesKey + "\r\na=aesiv:" + AesIv + "\r\n";
            return Status(Request("ANNOUNCE", "Content-Type: application/sdp\r\n", sdp));
        }

        /// <summary>ANNOUNCE, SETUP and RECORD; true when all three succeed.</summary>
        public bool StartStreaming()
        {
            if (Announce() != 200) return false;
            string reply = Request("SETUP", "Transport: RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port="
                + Port(control) + ";timing_port=" + Port(timing) + "\r\n");
            if (Status(reply) != 200) return false;
            serverPort = int.Parse(Regex.Match(reply, "server_port=(\\d+)").Groups[1].Value);
            serverControlPort = int.Parse(Regex.Match(reply, "control_port=(\\d+)").Groups[1].Value);
            return Status(Request("RECORD", "Range: npt=0-\r\nRTP-Info: seq=0;rtptime=" + FirstTimestamp + "\r\n")) == 200;
        }

        /// <summary>A sync packet telling that FirstTimestamp plays five seconds from now.</summary>
        public void Sync()
        {
            // Five seconds at 44100 Hz is 220500 samples, so the sync names 779500 as playing at
            // the sender's current time.
            byte[] rtpNow = Be(FirstTimestamp - 5 * 44100);
            byte[] packet = new byte[] { 0x90, 0xD4, 0x00, 0x04 }.Concat(rtpNow).Concat(Ntp(SenderNow)).Concat(rtpNow).ToArray();
            control.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, serverControlPort));
        }

        /// <summary>
        /// Makes the audio packet seq (timestamp FirstTimestamp + seq * 352) with a random payload
        /// of 100 bytes (six whole AES blocks and four clear bytes) and sends it unless skip.
        /// </summary>
        public void Audio(ushort seq, bool skip = false)
        {
            // 12-byte RTP header: version 2, payload type 0x60 with the marker bit on packet 0
            // only, sequence, timestamp, and source 0x1234.
            byte[] header = new byte[] { 0x80, (byte)(seq == 0 ? 0xE0 : 0x60) }.Concat(Be(seq))
                .Concat(Be(Timestamp(seq))).Concat(Be(0x1234u)).ToArray();
            byte[] payload = new byte[100];
            lock (random) random.NextBytes(payload);
            byte[] cipher = Encrypt(key, iv, payload);
            Plain[seq] = header.Concat(payload).ToArray();
            encrypted[seq] = header.Concat(cipher).ToArray();
            if (!skip) audio.Send(encrypted[seq], encrypted[seq].Length, new IPEndPoint(IPAddress.Loopback, serverPort));
        }

        /// <summary>
        /// A payload as RAOP senders encrypt it: its whole 16-byte blocks AES-CBC from the session
        /// IV, the trailing bytes in clear.
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] iv, byte[] payload)
        {
            // The clone keeps trailing bytes clear; for 100 bytes whole is 96, and each call
            // restarts CBC from the session IV.
            byte[] cipher = (byte[])payload.Clone();
            using (var aes = new AesManaged { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.None })
            {
                int whole = payload.Length / 16 * 16;
                Buffer.BlockCopy(aes.CreateEncryptor().TransformFinalBlock(payload, 0, whole), 0, cipher, 0, whole);
            }
            return cipher;
        }

        public static uint Timestamp(ushort seq)
        {
            return FirstTimestamp + seq * 352u;
        }

        /// <summary>0x53 reply to a 0x52 request: reference is the request's send time.</summary>
        byte[] TimingReply(byte[] request)
        {
            // Shorter packets or types other than 0x52 (marker bit masked) get null, meaning no
            // reply.
            if (request.Length < 32 || (request[1] & 0x7F) != 0x52) return null;
            byte[] now = Ntp(SenderNow);
            // Bytes 8 to 15 echo the request's send time; receive and send time are both the
            // sender's current time.
            return new byte[] { 0x80, 0xD3, 0x00, 0x07, 0, 0, 0, 0 }.Concat(request.Skip(24).Take(8)).Concat(now).Concat(now).ToArray();
        }

        /// <summary>0x56 reply to a 0x55 request for one packet this sender made.</summary>
        byte[] ResendReply(byte[] request)
        {
            byte[] packet;
            if (request.Length < 8 || (request[1] & 0x7F) != 0x55) return null;
            Interlocked.Increment(ref ResendRequests);
            // Counted before the lookup, so a request for an unknown sequence still counts but
            // gets no reply; only the first requested sequence, bytes 4 and 5, is answered.
            if (!encrypted.TryGetValue((ushort)(request[4] << 8 | request[5]), out packet)) return null;
            return new byte[] { 0x80, 0xD6, 0x00, 0x01 }.Concat(packet).ToArray();
        }

        Thread Respond(UdpClient socket, Func<byte[], byte[]> reply)
        {
            // The 100 ms timeout lets the loop check disposed; timeouts arrive as SocketException
            // and are ignored.
            socket.Client.ReceiveTimeout = 100;
            var thread = new Thread(() =>
            {
                while (!disposed)
                {
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] answer = reply(socket.Receive(ref from));
                        if (answer != null) socket.Send(answer, answer.Length, from);
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { return; }
                }
            });
            // Background, so a thread still running cannot keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        static int Port(UdpClient socket)
        {
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        public void Dispose()
        {
            // Threads are joined before the sockets close, so they normally exit through the
            // disposed flag within one receive timeout.
            disposed = true;
            timingThread.Join(2000);
            controlThread.Join(2000);
            rtsp.Close();
            timing.Close();
            control.Close();
            audio.Close();
        }
    }

    /// <summary>
    /// Server and Relay joined as SystemController joins them, with the test's key pair in
    /// RaopKey.xml and a player that records the volume.
    /// </summary>
    internal sealed class ReceiverRig : IDisposable
    {
        public readonly Server Server = new Server("Test Receiver", false, "", null);
        public readonly RecordingPlayer Player = new RecordingPlayer();
        public readonly Relay Relay;

        public ReceiverRig()
        {
            // Written before the server starts; deleting it later makes challenges fail with 500.
            File.WriteAllText(SenderStandIn.KeyFile, SenderStandIn.Rsa.ToXmlString(true));
            Server.Start();
            Relay = new Relay(Server);
            Server.RegisterPlayer(Player);
        }

        public void Dispose()
        {
            Relay.Dispose();
            Server.Dispose();
            File.Delete(SenderStandIn.KeyFile);
        }
    }

    internal sealed class RecordingPlayer : IAirtunesPlayer
    {
        /// <summary>
        /// Records the volume SET_PARAMETER sets; the other members do nothing.
        /// </summary>
        public int Volume { get; set; }
        public void Play(IAirTunesBuffer buffer, Func<uint> getCurrentSampleNumToPlay) { }
        public void Stop() { }
        public void Init() { }
        public void Close() { }
    }
}
