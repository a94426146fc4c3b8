/*
 * Wires a Relay into the AudioSource singleton and checks what it takes from a live session. It
 * checks that timing replies use the sender's clock, that the key, IV and buffer come from the
 * receiver, and that sequence and timestamp follow incoming packets and reset on teardown. It also
 * checks that disposal closes the control port. AudioSource.Dispose runs in finally, so later
 * tests start without the singleton.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renrilin;
using Xunit;
using static TuneRelay.Tests.SenderStandIn;

namespace TuneRelay.Tests
{
    public class RelayTests
    {
        [Fact]
        public void TheRelayHandsOnTheSendersClockKeyAndPackets()
        {
            AudioSource.CreateInstance();
            int controlPort;
            try
            {
                using (var rig = new ReceiverRig())
                using (var sender = new SenderStandIn(rig.Server))
                using (var speaker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    AudioSource.Instance.Relay = rig.Relay;
                    // Kept so the port can be probed after the rig has been disposed.
                    controlPort = rig.Relay.ControlPortNumber;
                    Assert.True(sender.StartStreaming());

                    // A speaker's timing request is answered on the sender's clock, which runs
                    // ClockOffset seconds ahead of this machine's.
                    byte[] sendTime = Ntp(12345.5);
                    // A 32-byte timing request of type 0x52 with the marker bit set, with the send
                    // time at bytes 24 to 31.
                    byte[] request = new byte[] { 0x80, 0xD2, 0x00, 0x07 }.Concat(new byte[20]).Concat(sendTime).ToArray();
                    speaker.Client.ReceiveTimeout = 5000;
                    speaker.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, AudioSource.Instance.TimingPortNumber));
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = speaker.Receive(ref from);
                    Assert.Equal(32, reply.Length);
                    Assert.Equal(0x53, reply[1] & 0x7F);
                    Assert.Equal(sendTime, reply.Skip(8).Take(8));
                    // ClockOffset puts the sender clock 1000 seconds ahead, so receive and send
                    // times on this machine's clock would miss this half-second window.
                    Assert.InRange(FromNtp(reply, 16) - SenderNow, -0.5, 0.5);
                    Assert.InRange(FromNtp(reply, 24) - SenderNow, -0.5, 0.5);

                    Assert.Equal(sender.RsaAesKey, AudioSource.Instance.CryptoInfo.RSAAES_Str);
                    Assert.Equal(sender.AesIv, AudioSource.Instance.CryptoInfo.IV_Str);
                    Assert.NotNull(AudioSource.Instance.Relay.Buffer);
                    // The relay must read the receiver's own buffer object, not a copy.
                    Assert.Same(rig.Server.RTPStreamReceiver.ABuffer, AudioSource.Instance.Relay.Buffer);

                    // With no speaker registered the relay still walks each packet up to the tail.
                    sender.Sync();
                    // After packet 12 the timestamp is 1000000 + 12 × 352 = 1004224; packet 13
                    // gives 1004576.
                    for (ushort seq = 10; seq < 13; seq++) sender.Audio(seq);
                    Assert.True(WaitFor(() => AudioSource.Instance.CurrentSeqNum == 12));
                    Assert.Equal(Timestamp(12), AudioSource.Instance.RTPTimestamp);
                    sender.Audio(13);
                    Assert.True(WaitFor(() => AudioSource.Instance.CurrentSeqNum == 13));
                    Assert.Equal(Timestamp(13), AudioSource.Instance.RTPTimestamp);

                    Assert.Equal(200, Status(sender.Request("TEARDOWN")));
                    Assert.Null(AudioSource.Instance.Relay.Buffer);
                    Assert.True(WaitFor(() => AudioSource.Instance.CurrentSeqNum == 0));
                    Assert.Equal(0u, AudioSource.Instance.RTPTimestamp);
                }
                // The disposed relay has closed its control port, so a packet sent there is refused.
                using (var probe = new UdpClient())
                {
                    // A packet to a closed UDP port is reported as an error on the connected
                    // socket's next receive, whereas an open port would let the receive time out
                    // after two seconds.
                    probe.Connect(IPAddress.Loopback, controlPort);
                    probe.Send(new byte[1], 1);
                    probe.Client.ReceiveTimeout = 2000;
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.NotEqual(SocketError.TimedOut, Assert.Throws<SocketException>(() => probe.Receive(ref from)).SocketErrorCode);
                }
            }
            finally
            {
                AudioSource.Dispose();
            }
        }
    }
}
