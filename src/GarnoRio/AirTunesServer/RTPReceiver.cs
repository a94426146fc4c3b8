/*
 * Runs the receiving side of one AirTunes audio session over RTP. The constructor parses the SDP
 * body (format parameters, the RSA-wrapped AES key and the IV) and the Transport header (the
 * sender's control and timing ports). It also opens audio, control and timing UDP sockets on ports
 * the OS picks, which GetTransportData reports back. RecordStream starts the NTP clock, creates
 * the AudioBuffer, arms the control channel and resend thread, and finally starts the thread that
 * pushes audio datagrams into the buffer. Sync packets on the control channel validate SyncInfo
 * and start the player, and the buffer callback fills timestamp gaps, trims old packets and wakes
 * the resend thread. bufferLock guards ABuffer, and playerAccessLock guards the player.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using TuneRelay;
using System.Diagnostics;
using System.Threading;
using AirTunesCommon;
using AirTunesCommon.Crypto;


namespace GarnoRio.AirTunesServer
{
    class RTPReceiver :IDisposable
    {

        #region Constructor Functions
        /// <summary>
        /// Stores tcpClient before processTransportData runs, because the sender endpoints are
        /// built from that connection's remote address. Any player passed in is stopped so earlier
        /// playback does not continue into the new session. The return value of processSDPData is
        /// not checked here, so a failed parse only shows later, when RecordStream needs fmtp.
        /// </summary>
        public RTPReceiver(string a_SDPData, string a_TransportData, TcpClient a_tcpClient, IAirtunesPlayer a_player, IRelay a_Relay)
        {

            tcpClient = a_tcpClient;

            // _sessionID is static and starts at 3, so the first receiver created moves it to 4,
            // the second to 5, and so on. Every instance reads the same latest value.
            SessionID++;

            // Binding to port 0 lets the OS choose a free port; GetTransportData reads the chosen
            // port back from LocalEndPoint.
            audioUDPClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            // Enlarges the socket receive buffer to 49152 bytes, so more audio datagrams can queue
            // while the recording thread is inside bufferLock.
            audioUDPClient.Client.ReceiveBufferSize = 49152;

            controlUDPClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            timingUDPClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

            player = a_player;
            relay = a_Relay;

            CryptoInfo = new CryptoInfo();

            if (player != null)
            {
                try
                {
                    player.Stop();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("RTPReciver1: " + ex.Message);
                }
            }

            // Do the processing here, might not want to do this
            processSDPData(a_SDPData);
            processTransportData(a_TransportData);

        }

        /// <summary>
        /// A null argument is logged and the current player is kept. Otherwise the player is
        /// swapped under playerAccessLock. If sync is already valid, the new player is started at
        /// once with the current buffer and GetCurrentSampleToPlay as its position source. If not,
        /// controlPacketReceived starts it on the next sync packet. The cached volume is applied in
        /// both cases.
        /// </summary>
        public void AttachPlayer(IAirtunesPlayer a_player)
        {
            if (a_player == null)
            {
                Trace.TraceError("Player argument is null in AttachPlayer");
                return;
            }

            lock (playerAccessLock)
            {
                player = a_player;
                if (SyncInfo != null && SyncInfo.SyncInfoValid)
                {
                    player.Init();
                    player.Play(ABuffer, GetCurrentSampleToPlay);
                }
                player.Volume = volume;
            }
        }

        #endregion


        #region Private Variables
        private UdpClient audioUDPClient;
        private TcpClient tcpClient;
        private FormatParameters fmtp;
        private IAirtunesPlayer player;
        private IRelay relay;
        private IPEndPoint senderControlEndpoint;
        private UdpClient controlUDPClient;
        private UdpClient timingUDPClient;
        private IPEndPoint senderTimingEndpoint;
        #endregion

        #region Public Properties
        /// <summary>
        /// Filled by processSDPData with the AES key and IV (decoded and raw), and handed to every
        /// AudioBuffer this class creates.
        /// </summary>
        public CryptoInfo CryptoInfo { get; private set; }
        #endregion

        #region Private Variables

        /// <summary>
        /// Set only by Dispose; the recording loop, resend loop, buffer scans and callbacks poll it
        /// to stop.
        /// </summary>
        private bool disposing = false;



        #endregion

        #region Public Methods

        /// <summary>
        /// The format placeholders are not in field order: {0} is control, {1} is audio
        /// (server_port), {2} is timing. For example, control 50001, audio 50000 and timing 50002
        /// give "...control_port=50001;timing_port=50002;server_port=50000".
        /// </summary>
        public string GetTransportData()
        {
            /*
             * Really, this only gets the local end points data because the client knows the sender's information
             * Later on this may become troublesome if we allow sockets other than the default endpoint of 0.0.0.0
             * 
             */
            int timing_port = ((IPEndPoint)timingUDPClient.Client.LocalEndPoint).Port;
            int audio_port = ((IPEndPoint)audioUDPClient.Client.LocalEndPoint).Port;
            int control_port = ((IPEndPoint)controlUDPClient.Client.LocalEndPoint).Port;

            string s = String.Format(
                "RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={0};timing_port={2};server_port={1}",
                control_port, audio_port, timing_port);

            return s;
        }

        /// <summary>
        /// The order matters. The clock and SyncInfo must exist before buffer callbacks or
        /// GetCurrentSampleToPlay can yield anything but early returns. The buffer must exist
        /// before resend responses arrive on the control channel. Recording starts last. RTPInfo is
        /// not read.
        /// </summary>
        public bool RecordStream(string RTPInfo)
        {
            
            // Start Timing Channel

            if (!startTimingChannel())
            {
                 return false;
            }


            try
            {
                // Needs fmtp from the SDP. Any exception here, including fmtp never having been
                // set, makes RecordStream return false after the clock has already started.
                // Assigning ABuffer also notifies the relay.
                ABuffer = new AudioBuffer(fmtp.SamplesPerPacket, CryptoInfo, manageBufferCallback);
            }
            catch (Exception ex)
            {
                Trace.TraceError("RecordStream Audio Buffer Error: " + ex.Message);
                return false;
            }


            // A failure inside the control channel is only logged; RecordStream still succeeds and
            // recording starts.
            startControlChannel();

            // this needs to be last
            startRecording();

            return true;
        }


        private Thread recordThread = null;
        /// <summary>
        /// A background thread, so it does not keep the process alive on exit.
        /// </summary>
        private void startRecording()
        {

            recordThread = new Thread(recordingThreadEntry);
            recordThread.Name = "Recording Thread";
            recordThread.IsBackground = true;
            recordThread.Start();
        }
        /// <summary>
        /// Serializes every read and replacement of ABuffer across the recording thread, the
        /// control callback, the resend thread, Flush and Dispose.
        /// </summary>
        object bufferLock = new object();

        /// <summary>
        /// Receive blocks. Dispose closes audioUDPClient, which makes the pending Receive throw
        /// ObjectDisposedException or SocketException. Every exception breaks the loop, so the
        /// thread ends and is never restarted for this receiver.
        /// </summary>
        private void recordingThreadEntry()
        {
            Trace.WriteLine("RecordingThread Enter");

            // Overwritten by each Receive with the sender's address; datagrams are accepted from
            // any source.
            var ep = new IPEndPoint(IPAddress.Any, 0);

            while (!disposing)
            {
                try
                {

                    var packet = audioUDPClient.Receive(ref ep);

                    lock (bufferLock)
                    {
                        // insert new packet in buffer

                        if (ABuffer != null)
                        {
                            // While ABuffer is null, as after Dispose or a failed buffer
                            // recreation in Flush, received packets are dropped.
                            ABuffer.AddRawPacketToBuffer(packet);
                        }


                    }
                }
                catch (ObjectDisposedException ex)
                {
                    Trace.TraceInformation("Socket was closed" + ex.Message);
                    break;
                }
                catch (SocketException ex)
                {
                    Trace.TraceError("RTPReceiver: SocketException 68" + ex.Message + ":" + ex.SocketErrorCode);
                    break;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("RTPReceiver: unkownException 62" + ex.Message);
                    break;
                }
            }
          
            Trace.WriteLine("RecordingThread Exit");
        }


        object playerAccessLock = new object();

        /// <summary>
        /// Reads lines until the input ends or the first empty line. Each line must be a
        /// one-character key, '=' and a value, or parsing stops with false. Only "a=" lines whose
        /// value has a colon are examined, and each of the fmtp, rsaaes and aesiv attributes
        /// overwrites what an earlier line set.
        /// </summary>
        private bool processSDPData(string data)
        {
            Trace.WriteLine("processSDPData - Enter");
            try
            {

                StringReader sr = new StringReader(data);
                string s = "";
                while ((s = sr.ReadLine()) != null)
                {
                    if (s.Equals(""))
                    {
                        break;
                    }
                   
                    // The limit of 2 keeps any '=' inside the value, such as base64 padding, in
                    // sdp[1].
                    string[] sdp = s.Split(new char[] { '=' }, 2);

                    if (sdp.Length != 2)
                    {
                        Trace.TraceError("Invalid SDP format 365 : " + s);
                        return false;
                    }
                    else if (sdp[0].Length > 1)
                    {
                        Trace.TraceError("Invalid SDP format 370 : " + s);
                        return false;
                    }
                    else if (sdp[0].StartsWith("a"))
                    {
                        int idx = sdp[1].IndexOf(':');
                        if (idx == -1)
                            continue;

                        String attributeName = sdp[1].Substring(0, idx);
                        int iter = idx + 1;
                        // Skips spaces after the colon, so "a=fmtp: 96 ..." and "a=fmtp:96 ..."
                        // give the same values.
                        while (iter < sdp[1].Length && sdp[1][iter] == ' ')
                            iter++;
                        String attributeValues = sdp[1].Substring(iter, sdp[1].Length - iter);
                        if (attributeName.StartsWith("fmtp"))
                        {
                            fmtp = new FormatParameters();
                            fmtp.RawStr = attributeValues;
                            // Example: "96 352 0 16 40 10 14 2 255 0 0 44100" splits into 12 ints.
                            // Index 1 gives SamplesPerPacket 352, index 3 gives BitDepth 16, index
                            // 7 gives Channels 2 and index 11 gives SampleRate 44100.
                            string[] fmtp_str = attributeValues.Split(' ');
                            fmtp.fmtp_array = new int[fmtp_str.Length];
                            Trace.WriteLine("fmtp is " + attributeValues);
                            for (int i = 0; i < fmtp_str.Length; i++)
                            {
                                // A non-numeric token throws; the outer catch logs it and returns
                                // false, leaving fmtp assigned with only RawStr and the array
                                // filled.
                                fmtp.fmtp_array[i] = int.Parse(fmtp_str[i]);
                            }
                            // With fewer than 12 values the positional fields are not read, and
                            // fixed values are used instead.
                            if (fmtp.fmtp_array.Length < 12)
                            {

                                Trace.TraceError("Unexpected FMTP! " + attributeValues);

                                fmtp.SamplesPerPacket = 352;
                                fmtp.BitDepth = 16;
                                fmtp.Channels = 2;
                                fmtp.SampleRate = 44100;
                            }
                            else
                            {
                                fmtp.SamplesPerPacket = fmtp.fmtp_array[1];
                                fmtp.BitDepth = fmtp.fmtp_array[3];
                                fmtp.Channels = fmtp.fmtp_array[7];
                                fmtp.SampleRate = fmtp.fmtp_array[11];
                            }




                        }
                        else if (attributeName.StartsWith("rsaaes"))
                        {
                            // The value is trimmed of '\r' and passed to Crypto.RSAPrivateDecrypt;
                            // the result becomes the AES key, and the trimmed text is kept as
                            // RSAAES_Str.
                            CryptoInfo.AES = Crypto.RSAPrivateDecrypt(attributeValues.Trim(new char[] { '\r' }));
                            CryptoInfo.RSAAES_Str = attributeValues.Trim(new char[] { '\r' });

                        }
                        else if (attributeName.StartsWith("aesiv"))
                        {
                            // Crypto.Base64Padding is applied before Convert.FromBase64String, so
                            // IV text without its trailing padding still decodes.
                            CryptoInfo.IV = Convert.FromBase64String(Crypto.Base64Padding(attributeValues.Trim(new char[] { '\r' })));
                            CryptoInfo.IV_Str = attributeValues.Trim(new char[] { '\r' });

                        }
                        else if (attributeName.StartsWith("min-latency"))
                        {
                            continue;

                        }

                    }


                }
                Trace.WriteLine("processSDPData - Exit");
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceError("SDP Parsing Failed : " + e + "==data is: " + data);


                Trace.WriteLine("processSDPData - Exit 2");
                return false;
            }

        }

        /// <summary>
        /// Picks control_port= and timing_port= out of the ';'-separated header; any other
        /// component is ignored. A missing or unparsable port stays 0. Example:
        /// "RTP/AVP/UDP;unicast;mode=record;control_port=6001;timing_port=6002" gives control 6001
        /// and timing 6002 at the RTSP peer's address.
        /// </summary>
        private void processTransportData(string headerValue)
        {
            Trace.WriteLine("Transport: " + headerValue);

            int timing_port = 0;
            int control_port = 0;

            string[] transportComponents = headerValue.Split(new char[] { ';' });
            if (transportComponents.Length == 0)
            {

            }
            else
            {

                foreach (string s in transportComponents)
                {
                    if (s.StartsWith("control_port"))
                    {
                        string[] componentParts = s.Split(new char[] { '=' });
                        if (componentParts.Length != 2)
                        {

                        }
                        else
                        {
                            // TryParse writes 0 to control_port when the text is not a number.
                            int.TryParse(componentParts[1], out control_port);
                        }
                    }
                    else if (s.StartsWith("timing_port"))
                    {
                        string[] componentParts = s.Split(new char[] { '=' });
                        if (componentParts.Length != 2)
                        {

                        }
                        else
                        {
                            int.TryParse(componentParts[1], out timing_port);
                        }
                    }
                }
                IPAddress ip;


                // The sender's UDP endpoints reuse the address of the TCP connection, not any
                // address from the header.
                ip = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address;





                senderControlEndpoint = new IPEndPoint(IPAddress.Parse(ip.ToString()), control_port);
                senderTimingEndpoint = new IPEndPoint(IPAddress.Parse(ip.ToString()), timing_port);
            }

        }

        /// <summary>
        /// Stops the player, then swaps in a fresh empty buffer under bufferLock, then marks sync
        /// invalid. While sync is invalid, resend responses are dropped, buffer callbacks return
        /// early and the current RTP timestamp reads 0. The next sync packet re-initializes and
        /// restarts the player. If the new buffer cannot be built, this returns with ABuffer null
        /// and sync still valid.
        /// </summary>
        public void Flush()
        {
            lock (playerAccessLock)
            {
                if (player != null)
                {
                    player.Stop();
                }
            }

            lock (bufferLock)
            {
                if (ABuffer != null)
                {
                    ABuffer.Dispose();
                    ABuffer = null;
                }
                try
                {
                    ABuffer = new AudioBuffer(fmtp.SamplesPerPacket, CryptoInfo, manageBufferCallback);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("FLUSH: Audio Buffer Error: " + ex.Message);
                    return;
                }
            }

            SyncInfo.SyncInfoValid = false;
        }

        /// <summary>
        /// Cached so a player attached later through AttachPlayer gets the last volume set;
        /// defaults to 20.
        /// </summary>
        int volume = 20;
        public void SetVolume(int a_volume)
        {

            volume = a_volume;
            lock (playerAccessLock)
            {
                if (player != null)
                {
                    player.Volume = volume;
                }
            }
        }

   

        /// <summary>
        /// The disposing flag makes repeat calls no-ops. The audio socket is closed first so the
        /// blocking Receive in the recording thread ends. Next the buffer is disposed under
        /// bufferLock, then the timing socket and clock, and last the control socket, ending its
        /// pending BeginReceive. The player and tcpClient are not touched.
        /// </summary>
        public void Dispose()
        {

            if (disposing)
                return;
            disposing = true;
            if (audioUDPClient != null)
            {
                try
                {
                    audioUDPClient.Close();
                    audioUDPClient = null;
                }
                catch { };
            }
            lock (bufferLock)
            {
                if (ABuffer != null)
                {
                    ABuffer.Dispose();
                    ABuffer = null;
                }
            }

            stopTimingChannel();

            stopControlChannel();

        }
        #endregion

      



        #region Control Channel Methods

        /// <summary>
        /// The resend thread is started only after the first control receive has been queued.
        /// </summary>
        private void startControlChannel()
        {
            try
            {

                queueControlBeginReceive();
            }
            catch (Exception ex)
            {
                Trace.TraceError("RecordStream: Could not connect to Control Port. " + ex.Message);
                return;
            }

            resendRequestThread = new Thread(resendRequestThreadEntry);
            resendRequestThread.Name = "Resend Thread";
            resendRequestThread.IsBackground = true;
            resendRequestThread.Start();

        }

        private void stopControlChannel()
        {

            if (controlUDPClient != null)
            {
                try
                {
                    controlUDPClient.Close();
                    controlUDPClient = null;
                }
                catch { };
            }
        }
        /// <summary>
        /// Milliseconds. It is both the minimum gap between repeated requests for one missing
        /// packet and, plus one, the poll period after a request was sent.
        /// </summary>
        const int resendRequestFrequency = 40;
        Thread resendRequestThread = null;
        /// <summary>
        /// Set by manageBufferCallback when gaps were filled, so the resend thread scans without
        /// waiting out its timeout.
        /// </summary>
        AutoResetEvent resendThreadWaitHandle = new AutoResetEvent(false);
        
        /// <summary>
        /// Waits 500 ms, or 41 ms after a pass that sent at least one request; firstTime is set
        /// true only after a successful send. Each pass scans the slots strictly between head and
        /// tail. For every slot with no packet that was not requested within the last 40 ms, it
        /// stamps the request time and sends one RangeResend for that single sequence number.
        /// </summary>
        private void resendRequestThreadEntry()
        {
            try
            {
                bool firstTime = false;

                while (!disposing)
                {
                   
                    if (!firstTime)
                    {
                        resendThreadWaitHandle.WaitOne(500);
                    }
                    else
                    {
                        // This is a complete loop hack, it prevents excessive CPU, but currently requires
                        // constant polling of the buffer to check for resend, it is not event based
                        resendThreadWaitHandle.WaitOne(resendRequestFrequency + 1);
                    }
                        
                    if (disposing)
                        return;
                    firstTime = false;

                    // Flush and Dispose replace the buffer under bufferLock, so it is scanned
                    // under the same lock.
                    lock (bufferLock)
                    {

                        if (ABuffer != null && ABuffer.PacketsBuffered > 1)
                        {
                            // The index is a ushort, so it wraps from 65535 to 0. With head 65534
                            // and tail 1 it scans 65535 and 0, and the slot index doubles as the
                            // missed sequence number.
                            for (ushort i = (ushort)(ABuffer.head.Value + 1); i != ABuffer.tail; i++)
                            {
                                if (disposing)
                                    return;
                                if (ABuffer.audioPacketBuffer[i].Packet == null)
                                {
                                    // This packet is lost and hasn't been requested too recently

                                    if (!ABuffer.audioPacketBuffer[i].ResendRequestTime.HasValue ||
                                        (DateTime.Now - ABuffer.audioPacketBuffer[i].ResendRequestTime.Value).TotalMilliseconds > resendRequestFrequency)
                                    {

                                        ABuffer.audioPacketBuffer[i].ResendRequestTime = DateTime.Now;

                                        ResendPacket resendPacket = new ResendPacket();
                                        resendPacket.header.type = PayloadType.RangeResend;
                                        resendPacket.header.seqNum = 1;
                                        resendPacket.missedSeqNumber = i;
                                        resendPacket.count = 1;
                                        Trace.WriteLine("Resend Requested: " + i);

                                        try
                                        {
                                            // A send failure returns from the thread, so no
                                            // further resend requests are made for this session.
                                            controlUDPClient.Send(resendPacket.serialize(), ResendPacket.SizeOfResendPacket, senderControlEndpoint);
                                            firstTime = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.TraceError("Resend Request failure: " + ex.Message);
                                            Trace.WriteLine("resendRequestThreadEntry - Exit2");
                                            return;
                                        }
                                    }
                                }
                            }
                        }


                    }


                }
            }
            catch (Exception exx)
            {

                Trace.TraceError("ResednRequestThread exited: " + exx.Message);
            }


        }

        /// <summary>
        /// Does nothing until a clock exists and sync is valid. It then fills timestamps for empty
        /// slots before trimming, because trimBuffer compares each head slot's timestamp. The
        /// resend thread is woken only when a gap was filled.
        /// </summary>
        private void manageBufferCallback()
        {           
            if (disposing)
            {
              
                return;
            }
            if (SyncInfo == null | Clock == null)
            {
                return;
            }
            if (!this.SyncInfo.SyncInfoValid)
            {
                return;
            }
            bool requestResend = insertRTPTimestampsForMissingPackets();
            trimBuffer();
            if (requestResend)
            {
                resendThreadWaitHandle.Set();
            }



        }

        /// <summary>
        /// The threshold is 20000 samples behind the play position. Packets are cleaned and dropped
        /// from head while AudioBuffer.IsArg1Greater(threshold, timestamp) holds, stopping at the
        /// first packet that does not satisfy it.
        /// </summary>
        private void trimBuffer()
        {

            UInt32 currentSample = GetCurrentSampleToPlay();
            currentSample -= 20000;

            while (ABuffer.head != ABuffer.tail)
            {

                if (disposing)
                    return;
                if (AudioBuffer.IsArg1Greater(currentSample, ABuffer.audioPacketBuffer[ABuffer.head.Value].RTPTimeStamp.Value))
                {

                    ABuffer.audioPacketBuffer[ABuffer.head.Value].Clean();
                    ABuffer.head++;
                }
                else
                {
                    break;

                }
            }

            // When PacketsBuffered reports 1, that last slot is cleared as well and head and tail
            // are reset to null.
            if (ABuffer.PacketsBuffered == 1)
            {
                ABuffer.audioPacketBuffer[ABuffer.head.Value].Clean();
                ABuffer.head = null;
                ABuffer.tail = null;
            }


        }

        /// <summary>
        /// Each path that reaches EndReceive re-arms the receive exactly once, including after
        /// exceptions, so the control channel keeps listening. Resend responses are buffered only
        /// while sync is valid. Other datagrams must deserialize as a SyncPacket, are forwarded raw
        /// to the relay, and update SyncInfo. If sync was invalid, the first such packet also
        /// initializes and starts the player.
        /// </summary>
        private void controlPacketReceived(IAsyncResult ar)
        {
            if (disposing)
            {

                return;
            }
            if(controlUDPClient == null)
                return;

           
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);

            {

                SyncPacket sp = null;
                try
                {
                    var recvBuffer = controlUDPClient.EndReceive(ar, ref ep);

                    var payLoadType = RTPHeader.GetPayLoadType(recvBuffer);
                    if (payLoadType == PayloadType.RangeResendResponse)
                    {
                        // Push packet into buffer
                        lock (bufferLock)
                        {
                            if (this.SyncInfo != null && this.SyncInfo.SyncInfoValid)
                            {
                                if (ABuffer != null)
                                {
                                    // The retransmitted audio packet is unwrapped from the resend
                                    // response and enters the buffer the same way as a packet from
                                    // the audio socket.
                                    ABuffer.AddRawPacketToBuffer(ResendPacketResponse.deserialize(recvBuffer).AudioPacket);
                                }

                            }
                        }

                        queueControlBeginReceive();
                        return;
                    }

                    sp = SyncPacket.deserialize(recvBuffer);

                    if (sp == null)
                    {
                        Trace.WriteLine("Unkown received on control endpoint");
                        queueControlBeginReceive();
                        return;
                    }

                    if (relay != null)
                    {
                        relay.SendSynchronizationPacket(recvBuffer);
                    }


                    if (this.SyncInfo.SyncInfoValid)
                    {
                        this.SyncInfo.Sync(sp);
                    }
                    else
                    {
                        this.SyncInfo.Sync(sp);
                        lock (playerAccessLock)
                        {
                            if (player != null)
                            {
                                player.Init();
                                player.Play(ABuffer, GetCurrentSampleToPlay);
                            }
                        }
                    }


                    
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error at Control EP:" + ex);
                    queueControlBeginReceive();
                    return;
                }
                queueControlBeginReceive();
                return;

            }
        }

        /// <summary>
        /// Tries BeginReceive up to 200 times, skipping attempts that throw, and stops at the first
        /// success. It stops early if the control socket has been closed by Dispose. It never
        /// throws.
        /// </summary>
        private void queueControlBeginReceive()
        {

            try
            {
                for (int i = 0; i < 200; i++)
                {
                    if (controlUDPClient == null)
                    {

                        return;
                    }
                    try
                    {
                        controlUDPClient.BeginReceive(new AsyncCallback(controlPacketReceived), null);
                    }
                    catch
                    {
                        continue;
                    }
                    return;
                }
            }
            catch { }
        }

        #endregion


        #region Timing Channel Methods

        private NTPClockClient clock;
        public NTPClockClient Clock
        {
            get { return clock; }
            private set { clock = value; }
        }

        SyncInformation syncInfo;
        public SyncInformation SyncInfo
        {
            get { return syncInfo; }
            private set { syncInfo = value; }
        }

        /// <summary>
        /// Replaces any previous clock with a new one running on the timing socket toward the
        /// sender's timing port. On failure the clock is disposed and nulled, and RecordStream
        /// fails. Each successful start also replaces SyncInfo with a new SyncInformation.
        /// </summary>
        private bool startTimingChannel()
        {
            if (clock != null)
            {
                try
                {
                    clock.Dispose();
                }
                catch { };
            }



            clock = new NTPClockClient();
            if (!clock.Start(timingUDPClient, senderTimingEndpoint))
            {
                clock.Dispose();
                clock = null;
                return false;
            }
            Trace.Write("ClockStart");
            syncInfo = new SyncInformation();

            return true;

        }


        /// <summary>
        /// The clock field keeps its disposed instance after this runs.
        /// </summary>
        private void stopTimingChannel()
        {
            if (timingUDPClient != null)
            {
                try
                {
                    timingUDPClient.Close();
                    timingUDPClient = null;
                }
                catch { };
            }
            if (clock != null)
            {
                try
                {
                    clock.Dispose();
                }
                catch { };
            }

        }

        #endregion

        #region Playing

        #region Buffer Methods

        /// <summary>
        /// Walks from head+1 up to, but not including, tail. Each slot without a timestamp gets the
        /// previous slot's timestamp plus SamplesPerPacket, so consecutive gaps chain. For example,
        /// with 352 samples per packet and slot 10 at 1000, empty slots 11 and 12 become 1352 and
        /// 1704. It returns true if any slot was filled.
        /// </summary>
        private bool insertRTPTimestampsForMissingPackets()
        {

            bool timeStampNotFound = false;
            if (ABuffer.PacketsBuffered > 1)
            {
                for (ushort i = (ushort)(ABuffer.head.Value + 1); i != ABuffer.tail; i++)
                {
                    if (disposing)
                        return false;

                    if (ABuffer.audioPacketBuffer[i].RTPTimeStamp == null)
                    {
                        timeStampNotFound = true;
                        ABuffer.audioPacketBuffer[i].RTPTimeStamp = ABuffer.audioPacketBuffer[(ushort)(i - 1)].RTPTimeStamp + (uint)fmtp.SamplesPerPacket;

                        Trace.WriteLine("Missing Detected: " + i);
                    }
                }
            }

            return timeStampNotFound;

        }
        #endregion


        #region Clock Timing

        /// <summary>
        /// Lags the sender's current RTP time by a fixed 10584 samples; this is the position
        /// function handed to the player.
        /// </summary>
        public UInt32 GetCurrentSampleToPlay()
        {
            return getCurrentRTPTimeStamp() - 10584;
        }

        /// <summary>
        /// Returns 0 until a clock exists and sync is valid. After that it maps the clock's current
        /// NTP time to an RTP timestamp through SyncInfo.
        /// </summary>
        public UInt32 getCurrentRTPTimeStamp()
        {

            if (SyncInfo == null | Clock == null)
            {
                return 0;
            }
            if (!this.SyncInfo.SyncInfoValid)
            {
                return 0;
            }



            NTPTime now = this.Clock.GetCurrentNTPTime();

            return this.SyncInfo.GetRTPTimeAtNTPTime(now).timestamp;

        }

        #endregion

        #region Playing Class Elements

        public int AudioLatency = 6174;

        #endregion

        #endregion
        
        #region Buffer Related Elements

        AudioBuffer _aBuffer = null;
        /// <summary>
        /// Every assignment, including null in Flush and Dispose, calls relay.BufferChanged when a
        /// relay is present.
        /// </summary>
        public AudioBuffer ABuffer
        {
            get { return _aBuffer; }
            private set { _aBuffer = value; if (relay != null) relay.BufferChanged(); }
        }

        private static int _sessionID = 3;

        public int SessionID
        {
            get { return _sessionID; }
            private set { _sessionID = value; }
        }
        #endregion

    }
}
