/*
 * Runs an RTSP receiver for audio senders. Start opens a TCP listener on a port the OS picks,
 * starts a background accept thread and advertises that port as a _raop._tcp Zeroconf service.
 * Each accepted socket gets a Connection and its own thread, which reads requests one at a time
 * and writes back the reply that handleRequest builds. ANNOUNCE stores the SDP, SETUP builds an
 * RTPReceiver from it, and a successful RECORD makes that connection the streaming one.
 * stopReceiving is the only place that disposes receivers or clears the streaming connection;
 * connectionsLock guards the list and that field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AirTunesCommon;
using AirTunesCommon.Crypto;
using Mono.Zeroconf;
using TuneRelay;

namespace GarnoRio.AirTunesServer
{
    /// <summary>
    /// The AirPlay receiver a sender streams to: it advertises itself over Bonjour, answers each
    /// connection's RTSP requests and hands the stream to an RTPReceiver. One sender streams at a
    /// time; that connection is the StreamingClient.
    /// </summary>
    internal class Server : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Used both in the 401 challenge and when the expected digest is recomputed, so the two
        /// always agree.
        /// </summary>
        const string realm = "raop";

        readonly string name;
        readonly bool passwordRequired;
        readonly string password;
        /// <summary>
        /// One nonce per server instance, 32 hex digits without dashes; every challenge and every
        /// check uses it, so it stays valid for the server's lifetime.
        /// </summary>
        readonly string nonce = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Feeds UniqueID, and with it the advertised name, and also the Apple-Response.
        /// </summary>
        readonly byte[] hardwareAddress;

        /// <summary>
        /// Handed to each RTPReceiver built at SETUP, as is relay; a later RegisterPlayer or
        /// RegisterRelay only affects later SETUPs, apart from AttachPlayer on the streaming
        /// receiver.
        /// </summary>
        IAirtunesPlayer player;
        IRelay relay;
        /// <summary>
        /// Null until Start; Dispose stops it only if Start ran.
        /// </summary>
        TcpListener listener = null;
        RegisterService zeroConfService = null;
        /// <summary>
        /// Set once by Dispose. The accept loop checks it to stop and to stay silent about the
        /// accept failure that stopping the listener causes.
        /// </summary>
        bool disposing = false;

        readonly object connectionsLock = new object();
        /// <summary>
        /// Every accepted connection from accept until its thread finishes cleaning up.
        /// </summary>
        readonly List<Connection> connections = new List<Connection>();
        /// <summary>
        /// Set at RECORD, cleared only in stopReceiving. The properties read it without the lock,
        /// copying it to a local first so a concurrent clear can't null it between the test and the
        /// use.
        /// </summary>
        Connection streamingConnection = null;

        /// <summary>
        /// One sender's RTSP connection: the SDP of its ANNOUNCE and the receiver of its SETUP.
        /// </summary>
        class Connection
        {
            public TcpClient Client;
            /// <summary>
            /// Null until ANNOUNCE.
            /// </summary>
            public string SDP;
            /// <summary>
            /// Null until SETUP, and again after stopReceiving.
            /// </summary>
            public RTPReceiver Receiver;
        }

        public Server(string a_name, bool a_passwordRequired, string a_password, IAirtunesPlayer a_player)
        {
            name = a_name;
            passwordRequired = a_passwordRequired;
            password = a_password;
            player = a_player;

            // Takes the first interface, in the order GetAllNetworkInterfaces returns, that is up,
            // not loopback and has a non-empty physical address.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            // With no such interface, the address is six zero bytes.
            hardwareAddress = nic != null ? nic.GetPhysicalAddress().GetAddressBytes() : new byte[6];
            // The bytes in uppercase hex with the dashes removed: bytes 0x0A, 0xFF, ... give
            // "0AFF...".
            UniqueID = BitConverter.ToString(hardwareAddress).Replace("-", "");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string UniqueID { get; private set; }

        public bool IsStreaming
        {
            // True from a successful RECORD until stopReceiving runs for that connection.
            get { return streamingConnection != null; }
        }

        public TcpClient StreamingClient
        {
            get { Connection c = streamingConnection; return c != null ? c.Client : null; }
        }

        public RTPReceiver RTPStreamReceiver
        {
            get { Connection c = streamingConnection; return c != null ? c.Receiver : null; }
        }

        public void Start()
        {
            // Port 0 asks the OS for a free port; the real one is read back from LocalEndpoint
            // once Start has bound it.
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();

            Thread listenThread = new Thread(listenThreadEntry);
            listenThread.Name = "RTSP Listen Thread";
            // A background thread, so it does not keep the process alive.
            listenThread.IsBackground = true;
            listenThread.Start();

            publishService(((IPEndPoint)listener.LocalEndpoint).Port);
        }

        private void publishService(int port)
        {
            TxtRecord txt = new TxtRecord();
            txt.Add("txtvers", "1");
            txt.Add("ch", "2");
            txt.Add("cn", "1");
            txt.Add("et", "1");
            txt.Add("sr", "44100");
            txt.Add("ss", "16");
            txt.Add("tp", "UDP");
            // Tells senders whether to expect a digest challenge; it matches the check in
            // handleRequest.
            txt.Add("pw", passwordRequired ? "true" : "false");
            txt.Add("vn", "3");

            zeroConfService = new RegisterService();
            // The advertised name is UniqueID, "@", then the display name, for example
            // "0AFF...@Kitchen".
            zeroConfService.Name = UniqueID + "@" + name;
            zeroConfService.RegType = "_raop._tcp";
            zeroConfService.ReplyDomain = "local.";
            zeroConfService.Port = (short)port;
            zeroConfService.TxtRecord = txt;
            // The handler only traces the outcome, so a failed registration does not stop the
            // server.
            zeroConfService.Response += new RegisterServiceEventHandler(zeroConfService_Response);
            zeroConfService.Register();
        }

        private void zeroConfService_Response(object o, RegisterServiceEventArgs args)
        {
            Trace.WriteLine("Server: " + args.ServiceError + ":" + args.IsRegistered);
        }

        public void RegisterPlayer(IAirtunesPlayer a_player)
        {
            player = a_player;
            // Only the receiver of the streaming connection gets the new player now; a connection
            // that has done SETUP but not RECORD keeps the old one.
            RTPReceiver receiver = RTPStreamReceiver;
            if (receiver != null)
            {
                receiver.AttachPlayer(a_player);
            }
        }

        public void RegisterRelay(IRelay a_relay)
        {
            relay = a_relay;
        }

        public void UnRegisterRelay(IRelay a_relay)
        {
            // Clears only when the caller's relay is still the current one, so an unregister that
            // arrives after a newer RegisterRelay does nothing.
            if (relay == a_relay)
            {
                relay = null;
            }
        }

        /// <summary>
        /// Ends the stream of the sender that is streaming and closes its connection.
        /// </summary>
        public void DisconnectConnectedClient()
        {
            // Copied to a local so a concurrent stopReceiving can't null it between the test and
            // the use.
            Connection connection = streamingConnection;
            if (connection != null)
            {
                stopReceiving(connection);
                // Closing the socket also makes that connection's thread fail its read and run its
                // own cleanup; stopReceiving then finds nothing left to do.
                connection.Client.Close();
            }
        }

        public void Dispose()
        {
            // Repeated calls return at once.
            if (disposing)
            {
                return;
            }
            disposing = true;

            if (listener != null)
            {
                // Stopping the listener makes the blocking AcceptTcpClient throw, which ends the
                // accept loop.
                listener.Stop();
            }
            if (zeroConfService != null)
            {
                // A failed withdrawal is only traced, so the connections below are still closed.
                try
                {
                    zeroConfService.Dispose();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Server: withdrawing the service failed: " + ex.Message);
                }
            }

            List<Connection> open;
            lock (connectionsLock)
            {
                // Iterates a copy, because each connection thread removes itself from the list
                // once its socket is closed.
                open = new List<Connection>(connections);
            }
            foreach (Connection connection in open)
            {
                stopReceiving(connection);
                connection.Client.Close();
            }
        }

        private void listenThreadEntry()
        {
            while (!disposing)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    // Any accept failure ends the thread, so no further connections are accepted;
                    // after Dispose the failure is expected and not logged.
                    if (!disposing)
                    {
                        Trace.TraceError("Server: accept failed: " + ex.Message);
                    }
                    return;
                }

                // Added to the list before its thread starts, so Dispose can close it even if the
                // thread has not run yet.
                Connection connection = new Connection { Client = client };
                lock (connectionsLock)
                {
                    connections.Add(connection);
                }
                Thread connectionThread = new Thread(() => serveConnection(connection));
                connectionThread.Name = "RTSP Connection Thread";
                connectionThread.IsBackground = true;
                connectionThread.Start();
            }
        }

        private void serveConnection(Connection connection)
        {
            try
            {
                NetworkStream stream = connection.Client.GetStream();
                // Buffered so that readLine's byte-by-byte reads don't each go to the socket;
                // replies are written straight to the NetworkStream.
                BufferedStream input = new BufferedStream(stream);
                NameValueCollection headers;
                string body;
                string method;
                // Ends when readRequest returns null (sender closed) or throws (socket closed by
                // DisconnectConnectedClient or Dispose).
                while ((method = readRequest(input, out headers, out body)) != null)
                {
                    byte[] response = Encoding.ASCII.GetBytes(handleRequest(connection, method, headers, body));
                    stream.Write(response, 0, response.Length);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Server: connection ended: " + ex.Message);
            }

            // Runs however the loop ended: the connection leaves the list, its receiver is
            // disposed and, if it was streaming, IsStreaming turns false.
            lock (connectionsLock)
            {
                connections.Remove(connection);
            }
            stopReceiving(connection);
            connection.Client.Close();
        }

        private string handleRequest(Connection connection, string method, NameValueCollection headers, string body)
        {
            int cseq;
            // A missing or non-numeric CSeq leaves cseq at 0, which is echoed in the reply.
            int.TryParse(headers["CSeq"], out cseq);
            try
            {
                RTSPResponse response = new RTSPResponse(cseq);
                // With a password set, every method, OPTIONS included, needs a valid digest;
                // otherwise a 401 carries the realm and nonce the sender must use.
                if (passwordRequired && !isAuthorized(method, headers["Authorization"]))
                {
                    response.ResponseCode = 401;
                    response.ResponseDescription = "Unauthorized";
                    response.Headers.Add("WWW-Authenticate", "Digest realm=\"" + realm + "\", nonce=\"" + nonce + "\"");
                    return response.ConvertToString();
                }

                switch (method)
                {
                    case "OPTIONS":
                        response.Headers.Add("Public", "ANNOUNCE, SETUP, RECORD, FLUSH, TEARDOWN, OPTIONS, GET_PARAMETER, SET_PARAMETER");
                        string challenge = headers["Apple-Challenge"];
                        if (challenge != null)
                        {
                            // The challenge is answered with the local address this socket is
                            // bound to, together with hardwareAddress.
                            IPAddress localAddress = ((IPEndPoint)connection.Client.Client.LocalEndPoint).Address;
                            response.Headers.Add("Apple-Response", Crypto.AppleResponse(challenge, localAddress, hardwareAddress));
                        }
                        break;

                    case "ANNOUNCE":
                        Connection streaming = streamingConnection;
                        // An ANNOUNCE from another connection while one streams is refused as busy
                        // unless the override setting allows it; then the current streamer is
                        // stopped and closed first. A repeated ANNOUNCE on the streaming
                        // connection just replaces its SDP.
                        if (streaming != null && streaming != connection)
                        {
                            if (!Global.Settings.Default.AllowConnectionOverride)
                            {
                                return RTSPResponse.IsBusyError(cseq);
                            }
                            DisconnectConnectedClient();
                        }
                        connection.SDP = body;
                        break;

                    case "SETUP":
                        // Disposes any earlier receiver of this connection first, so a repeated
                        // SETUP does not leave two running; the new one takes the SDP from
                        // ANNOUNCE and the current player and relay.
                        stopReceiving(connection);
                        connection.Receiver = new RTPReceiver(connection.SDP, headers["Transport"], connection.Client, player, relay);
                        response.Headers.Add("Transport", connection.Receiver.GetTransportData());
                        response.Headers.Add("Session", connection.Receiver.SessionID.ToString());
                        break;

                    case "RECORD":
                        // RECORD before SETUP finds Receiver null; the exception is caught below
                        // and answered with 500, just like a false return here.
                        if (!connection.Receiver.RecordStream(headers["RTP-Info"]))
                        {
                            return RTSPResponse.InternalServerError(cseq);
                        }
                        lock (connectionsLock)
                        {
                            streamingConnection = connection;
                        }
                        NotifyPropertyChanged("IsStreaming");
                        break;

                    case "FLUSH":
                        connection.Receiver.Flush();
                        break;

                    case "SET_PARAMETER":
                        // Only volume is handled; other parameters get a plain 200. A body
                        // "volume: -15.0" parses to -15, since NumberStyles.Float allows the
                        // surrounding spaces, and sets 50.
                        if (headers["Content-Type"] == "text/parameters" && body.StartsWith("volume:"))
                        {
                            double db = double.Parse(body.Substring("volume:".Length), NumberStyles.Float, CultureInfo.InvariantCulture);
                            connection.Receiver.SetVolume(dbToPercent(db));
                        }
                        break;

                    case "TEARDOWN":
                        // Ends the stream but leaves the socket open, so the same connection can
                        // SETUP again.
                        stopReceiving(connection);
                        break;
                }
                return response.ConvertToString();
            }
            catch (Exception ex)
            {
                // A failure in any handler is traced and answered with 500 instead of ending the
                // connection.
                Trace.TraceError("Server: " + method + " failed: " + ex);
                return RTSPResponse.InternalServerError(cseq);
            }
        }

        /// <summary>
        /// Disposes the connection's receiver; when it was the one streaming, IsStreaming turns
        /// false and is notified.
        /// </summary>
        private void stopReceiving(Connection connection)
        {
            bool wasStreaming;
            lock (connectionsLock)
            {
                // Tested and cleared under the lock, so for a given stream only one caller sees
                // wasStreaming true and raises the event.
                wasStreaming = streamingConnection == connection;
                if (wasStreaming)
                {
                    streamingConnection = null;
                }
            }
            RTPReceiver receiver = connection.Receiver;
            // Detached before Dispose, so a later call for the same connection finds null.
            connection.Receiver = null;
            if (receiver != null)
            {
                receiver.Dispose();
            }
            if (wasStreaming)
            {
                // Raised after the lock is released, on the calling thread, which may be a
                // connection thread.
                NotifyPropertyChanged("IsStreaming");
            }
        }

        private bool isAuthorized(string method, string authorization)
        {
            if (authorization == null)
            {
                return false;
            }
            // Pulls the quoted value of key="..." from the header, e.g. username="x" gives x; a
            // missing key gives "", since the group of a failed match is empty.
            Func<string, string> field = key => Regex.Match(authorization, key + "=\"([^\"]*)\"").Groups[1].Value;
            string expected = Crypto.ComputeDigest(password, field("username"), realm, nonce, method, field("uri"), false);
            // The hex digests are compared ignoring case.
            return string.Equals(field("response"), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The inverse of AirplayDevice.percentToDB: -30..0 dB gives 0..100, so -15 is 50; the
        /// mute value -144, like anything below -30, gives 0.
        /// </summary>
        private static int dbToPercent(double db)
        {
            // -7.5 dB gives 100 - 25 = 75; +3 dB gives 110, clamped to 100. Math.Round rounds
            // halves to even: -0.15 dB gives 99.5, which becomes 100, and -0.45 dB gives 98.5,
            // which becomes 98.
            return (int)Math.Round(Math.Max(0, Math.Min(100, 100 + db * 100 / 30)));
        }

        /// <summary>
        /// Reads one request: returns its method, or null once the sender has closed the
        /// connection.
        /// </summary>
        private static string readRequest(Stream input, out NameValueCollection headers, out string body)
        {
            headers = new NameValueCollection();
            // Stays empty when there is no positive Content-Length.
            body = "";

            string line;
            do
            {
                line = readLine(input);
            } while (line == "");
            if (line == null)
            {
                return null;
            }
            // The first space-separated token: "OPTIONS * RTSP/1.0" gives OPTIONS.
            string method = line.Split(' ')[0];

            string header;
            // Headers run up to an empty line or the end of the stream. Lines with no colon, or a
            // colon in first place, are dropped; lookups ignore case, and a repeated name reads
            // back as its values joined by commas.
            while (!string.IsNullOrEmpty(header = readLine(input)))
            {
                int colon = header.IndexOf(':');
                if (colon > 0)
                {
                    headers.Add(header.Substring(0, colon).Trim(), header.Substring(colon + 1).Trim());
                }
            }

            int length;
            if (int.TryParse(headers["Content-Length"], out length) && length > 0)
            {
                byte[] bytes = new byte[length];
                // Read may return fewer bytes than asked, so it loops; a stream ending mid-body
                // returns null, as if the sender had closed.
                for (int read = 0; read < length;)
                {
                    int n = input.Read(bytes, read, length - read);
                    if (n == 0)
                    {
                        return null;
                    }
                    read += n;
                }
                body = Encoding.UTF8.GetString(bytes);
            }
            return method;
        }

        /// <summary>
        /// A line without its CR LF; null at the end of the stream.
        /// </summary>
        private static string readLine(Stream input)
        {
            StringBuilder line = new StringBuilder();
            int b;
            // Each byte becomes one char, so bytes above 127 map one to one onto Latin-1
            // characters; a CR is dropped wherever it appears, not just before LF.
            while ((b = input.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    // End of stream mid-line discards the partial line.
                    return null;
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
