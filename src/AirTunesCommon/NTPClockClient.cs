using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AirTunesCommon
{
    /// <summary>
    /// Follows the sender's clock: sends timing requests to the sender's timing port at once and
    /// then every few seconds on the receiver's timing socket, reads the replies on it and keeps
    /// the offset between the sender's clock and this machine's. The socket belongs to the
    /// caller, who closes it; that ends the receive loop.
    /// </summary>
    internal class NTPClockClient : IDisposable
    {
        const int requestIntervalMilliseconds = 3000;
        static readonly DateTime ntpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // This machine's clock runs on a stopwatch from one reading of the wall clock, so it
        // moves smoothly between the wall clock's coarse ticks.
        static readonly double startSeconds = (DateTime.UtcNow - ntpEpoch).TotalSeconds;
        static readonly Stopwatch watch = Stopwatch.StartNew();

        UdpClient timingClient;
        IPEndPoint senderTimingEndpoint;
        Timer requestTimer;
        volatile bool disposed = false;
        // The sender's clock minus this machine's, in seconds; guarded by syncRoot.
        double offset = 0;
        object syncRoot = new object();

        /// <summary>
        /// Returns false when the socket or endpoint is missing or the first request cannot be
        /// sent.
        /// </summary>
        public bool Start(UdpClient timingClient, IPEndPoint senderTimingEndpoint)
        {
            if (timingClient == null || senderTimingEndpoint == null)
                return false;

            this.timingClient = timingClient;
            this.senderTimingEndpoint = senderTimingEndpoint;
            try
            {
                timingClient.BeginReceive(new AsyncCallback(replyReceived), null);
                sendRequest();
            }
            catch (Exception ex)
            {
                Trace.TraceError("NTPClockClient could not start: " + ex.Message);
                return false;
            }
            this.requestTimer = new Timer(state =>
            {
                try
                {
                    sendRequest();
                }
                catch (Exception ex)
                {
                    // Expected once the owner has closed the socket.
                    Trace.WriteLine("Timing request not sent: " + ex.Message);
                }
            }, null, requestIntervalMilliseconds, requestIntervalMilliseconds);
            return true;
        }

        public NTPTime GetCurrentNTPTime()
        {
            lock (this.syncRoot)
            {
                return NTPTime.FromDouble(localSeconds() + this.offset);
            }
        }

        /// <summary>
        /// Stops the requests; the socket is left to its owner.
        /// </summary>
        public void Dispose()
        {
            this.disposed = true;
            if (this.requestTimer != null)
                this.requestTimer.Dispose();
        }

        static double localSeconds()
        {
            return startSeconds + watch.Elapsed.TotalSeconds;
        }

        void sendRequest()
        {
            if (this.disposed)
                return;

            TimingPacket request = new TimingPacket();
            request.header = new RTPHeader();
            request.header.type = PayloadType.TimingRequest;
            request.header.seqNum = 7; // the sequence number RAOP senders put in timing requests
            request.referenceTime = new NTPTime();
            request.receivedTime = new NTPTime();
            request.sendTime = NTPTime.FromDouble(localSeconds());
            this.timingClient.Send(request.serialize(), TimingPacket.SizeOfTimingPacket, this.senderTimingEndpoint);
        }

        /// <summary>
        /// NTP formula: offset = ((T2 - T1) + (T3 - T4)) / 2, with T1 the request's send time
        /// (echoed as the reply's referenceTime), T2 and T3 the sender's receive and send times and
        /// T4 the arrival time.
        /// </summary>
        void replyReceived(IAsyncResult ar)
        {
            try
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] bytes = this.timingClient.EndReceive(ar, ref from);
                double arrival = localSeconds();

                TimingPacket reply = TimingPacket.deserialize(bytes);
                if (reply != null && reply.header.type == PayloadType.TimingResponse)
                {
                    double t1 = reply.referenceTime.DoubleValue;
                    double t2 = reply.receivedTime.DoubleValue;
                    double t3 = reply.sendTime.DoubleValue;
                    lock (this.syncRoot)
                    {
                        this.offset = ((t2 - t1) + (t3 - arrival)) / 2;
                    }
                }

                if (!this.disposed)
                    this.timingClient.BeginReceive(new AsyncCallback(replyReceived), null);
            }
            catch (Exception ex)
            {
                // The owner closing the socket ends the loop quietly.
                if (!(ex is ObjectDisposedException || ex is SocketException))
                    Trace.TraceError("NTPClockClient receive failed: " + ex);
            }
        }
    }
}
