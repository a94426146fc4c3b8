/*
 * Runs a small HTTP/1.0 control server whose settings live in Global.Settings and whose start and
 * stop are driven by Reset. Reset starts a background thread that takes a lock and stops and/or
 * starts the TcpListener to match RunRemoteServer, then advertises it over Zeroconf. A dedicated
 * server thread accepts one connection at a time, reads the raw request into a fixed buffer, and
 * parses it with HTTPRequest. processRequest checks Basic authentication and routes on method and
 * path tokens to device, master or function handlers, returning a complete response string built
 * by the small status-line helpers. The client, stream and stop-flag fields are shared so that
 * another thread can break the server thread out of blocking calls.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.VisualBasic.CompilerServices;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using Mono.Zeroconf;

namespace Renrilin.HTTPRemoteControl
{
    /// <summary>
    /// Single-instance holder for the remote server: the static instance is set by CreateInstance
    /// and cleared by Dispose, and all listener, thread and Zeroconf state hangs off that one
    /// object.
    /// </summary>
    class HTTPRemote
    {
        /// <summary>
        /// Passed to TcpListener.Start as the listen backlog, i.e. how many not-yet-accepted
        /// connections the OS will queue, not a cap on connections being served.
        /// </summary>
        private int maxNumOfActiveConnections = 5;
        private TcpListener server = null;
        private Thread serverThread = null;
        /// <summary>
        /// Held by reset for its whole body so two resets never interleave their stop and start
        /// steps.
        /// </summary>
        private object syncRootReset = new object();
        /// <summary>
        /// The background thread currently running reset; Reset checks it to refuse a second reset
        /// while one is still alive.
        /// </summary>
        private Thread resetThread = null;
        private RegisterService zeroConfService = null;
        /// <summary>
        /// Read by the server loop before each accept; stopServerThread sets it before tearing down
        /// sockets and clears it after the join.
        /// </summary>
        private bool stopServerThreadFlag = false;
        /// <summary>
        /// The connection currently being served, kept as a field so stopServerThread on another
        /// thread can close it and unblock a read.
        /// </summary>
        private TcpClient client = null;
        private NetworkStream stream = null;

        //Private constructor to fulfill singleton requirement
        private HTTPRemote()
        {
            try
            {
                // Reset only starts a background thread, so the constructor returns before the
                // listener is up; later failures are reported inside that thread rather than here.
                Reset();
            }
            catch (Exception ex)
            {

                Trace.TraceError("A problem in resetting remote server: " + ex);
            }
        }

        //Test for an instance already instantiated
        public static bool IsInstanceAlive()
        {
            // True only after CreateInstance has run and before Dispose has cleared the field.
            if (instance != null)
                return true;
            else
                return false;
        }

        //Property to hand out a pointer to class instance.
        public static HTTPRemote Instance
        {
            get
            {
                // Null until CreateInstance has been called, so callers check IsInstanceAlive
                // first.
                return instance;
            }
        }

        public static HTTPRemote CreateInstance()
        {
            // Each call builds a fresh object and its constructor immediately starts a reset
            // thread.
            instance = new HTTPRemote();
            return instance;
        }

        public static void Dispose()
        {

            if (instance != null)
            {
                try
                {
                    // Stops the listener thread, the listener and the Zeroconf registration before
                    // the instance is dropped; if this throws, the instance stays set and only the
                    // message is traced.
                    HTTPRemote.Instance.StopServer();
                    instance = null;
                }
                catch (Exception ex)
                {

                    Trace.TraceError("HTTPRemote 1520: " + ex.Message);
                }
            }
        }


        private static object syncRoot = new object();
        private static volatile HTTPRemote instance;
        #region RemoteServer
        public bool RunRemoteServer
        {
            get
            {
                // Reading or writing this does not start or stop anything; reset consults it the
                // next time Reset is called.
                return Global.Settings.Default.RunRemoteServer;
            }
            set
            {
                // Settings are saved only on an actual change, so repeated writes of the same
                // value skip the disk write.
                if (value != Global.Settings.Default.RunRemoteServer)
                {
                    Global.Settings.Default.RunRemoteServer = value;
                    Util.GeneralUtils.SaveSettings();
                }
            }
        }

        public bool AutoPortSelection
        {
            get
            {
                return Global.Settings.Default.AutoPortSelection;
            }
            set
            {
                // Unlike RunRemoteServer, this saves on every write even when the value is
                // unchanged.
                Global.Settings.Default.AutoPortSelection = value;
                Util.GeneralUtils.SaveSettings();
            }
        }

        public int ManualPort
        {
            get
            {
                // A stored value of 0 or outside 1–65535 counts as unset; a free port is then
                // picked from the dynamic range 49152–65535 and persisted, so the next read
                // returns that same port.
                if (Global.Settings.Default.RemotePortManual <= 0 || Global.Settings.Default.RemotePortManual > 65535)
                {
                    //No valid value stored. Will try to find a port within
                    //default value.
                    int port = Util.GeneralUtils.AvailablePort(49152, 65535);
                    Global.Settings.Default.RemotePortManual = port;
                    Util.GeneralUtils.SaveSettings();
                    return port;
                }
                else
                    return Global.Settings.Default.RemotePortManual;
            }
            set
            {
                // An out-of-range value such as 70000 is logged and the stored port set to 0
                // without saving, which makes the next read of ManualPort pick and save a new free
                // port.
                if (value < 0 || value > 65535)
                {
                    Trace.TraceError("Port Value is out of range: " + value);
                    Global.Settings.Default.RemotePortManual = 0;
                }
                else if (value != Global.Settings.Default.RemotePortManual)
                {
                    Global.Settings.Default.RemotePortManual = value;
                    Util.GeneralUtils.SaveSettings();
                }
            }
        }
        public int AutoPort
        {
            get
            {
                // Same rule as ManualPort: 0 or anything outside 1–65535 triggers a search in
                // 49152–65535 and the found port is saved.
                if (Global.Settings.Default.RemotePortAuto <= 0 || Global.Settings.Default.RemotePortAuto > 65535)
                {
                    int port = Util.GeneralUtils.AvailablePort(49152, 65535);
                    Global.Settings.Default.RemotePortAuto = port;
                    Util.GeneralUtils.SaveSettings();
                    return port;
                }
                else
                    return Global.Settings.Default.RemotePortAuto;
            }
            set
            {
                // Out-of-range values reset the stored auto port to 0 so the getter searches
                // again; in-range values are saved only when they differ from the stored one.
                if (value < 0 || value > 65535)
                {
                    Trace.TraceError("Port Value is out of range 105: " + value);
                    Global.Settings.Default.RemotePortAuto = 0;
                }
                else if (value != Global.Settings.Default.RemotePortAuto)
                {
                    // StartServer writes here after finding a free port, so the chosen port
                    // survives restarts.
                    Global.Settings.Default.RemotePortAuto = value;
                    Util.GeneralUtils.SaveSettings();
                }
            }
        }
        public bool RemoteRequiresPassword
        {
            get
            {
                // Read per request by processRequest and at publish time for the Zeroconf TXT
                // record, so a change affects the next request without a restart.
                return Global.Settings.Default.RemoteRequiresPassword;
            }
            set
            {
                Global.Settings.Default.RemoteRequiresPassword = value;
                Util.GeneralUtils.SaveSettings();
            }
        }
        public string RemotePassword
        {
            get
            {
                return Global.Settings.Default.RemotePassword;
            }
            set
            {
                // Only ASCII letters and digits are accepted; for example "abc-1" is rejected
                // because of the hyphen and the stored password is left unchanged.
                Regex passwordRegex = new Regex(@"[^a-zA-Z0-9]");
                // A null value makes Regex.IsMatch throw ArgumentNullException, so callers pass a
                // string.
                if (passwordRegex.IsMatch(value))
                {
                    Trace.TraceError("Invalid Password - 1");
                }
                else if (value.Length > 10)
                {
                    Trace.TraceError("Password Length more than 10.");
                }
                else
                {
                    Global.Settings.Default.RemotePassword = value;
                    Util.GeneralUtils.SaveSettings();
                }
            }
        }

        public bool IsRemoteServerRunning
        {
            get
            {
                // All three must hold: a listener object exists, a server thread exists, and that
                // thread has not yet finished.
                if (server == null) return false;
                else if (serverThread == null) return false;
                else if (serverThread.IsAlive == false) return false;
                return true;
            }
        }

        #region PrivateMethods
        /// <summary>
        /// Body of the reset thread: brings the listener into line with RunRemoteServer, restarting
        /// it if it is already up so port or password settings are re-read.
        /// </summary>
        private void reset()
        {
            //NOTE: This should be invoke from a thread other than the UI thread.. 
            lock (syncRootReset)
            {
                if (RunRemoteServer)
                {
                    //stop if already running and then start
                    if (IsRemoteServerRunning == true)
                    {
                        StopServer();
                        // The pause comes before StartServer tests the port with
                        // IsTCPPortAvailable, giving the port just released by StopServer time to
                        // show as free.
                        Thread.Sleep(3000);
                    }
                    StartServer();
                }
                else
                {
                    //stop the server if running
                    if (IsRemoteServerRunning == true)
                    {
                        StopServer();
                    }
                }
            }
        }

        public bool Reset()
        {
            // Starts a new reset only when no earlier reset thread exists or it has finished;
            // otherwise returns false and the request is dropped, not queued.
            if (resetThread == null || resetThread.IsAlive == false)
            {
                resetThread = new Thread(new ThreadStart(reset));
                // Background so a reset still sleeping or starting does not keep the process alive
                // at exit.
                resetThread.IsBackground = true;
                resetThread.Start();
                return true;
            }
            else
            {
                Trace.WriteLine("A previous reset is in progress.");
                return false;
            }
        }


        /// <summary>
        /// Tears down in order: server thread first (which also closes the current connection and
        /// listener), then any remaining listener, then the Zeroconf registration. Returns true on
        /// success.
        /// </summary>
        private bool StopServer()
        {
            try
            {
                stopServerThread();
                // Cleared even when stopServerThread returned early because the thread had already
                // ended.
                serverThread = null;
                if (server != null)
                {
                    try
                    {
                        // Stop may throw if stopServerThread already closed the underlying socket;
                        // that is ignored so the field is still cleared.
                        server.Stop();
                    }
                    catch
                    {
                    }
                    server = null;
                }
                
            }
            catch (Exception ex)
            {
                // On failure the listener is still stopped and the advertisement withdrawn, so a
                // half-stopped server is not left listening or announced.
                if (server != null)
                {
                    try
                    {
                        server.Stop();
                    }
                    catch
                    {
                    }
                    server = null;
                }

                Trace.TraceError("Exception in stopping remote server: " + ex.Message);
                unpublishService();
                try
                {
                    // Wrapped so that a failure to show the box does not turn into a second
                    // exception on the reset thread.
                    System.Windows.MessageBox.Show("Could not stop remote control server:" + ex.Message, "TuneRelay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
                catch { }
                return false;
            }
            unpublishService();
            return true;
        }


        /// <summary>
        /// Binds a TcpListener on all interfaces, starts the server thread and publishes the
        /// service; any failure is traced, shown to the user and reported as false, with server set
        /// back to null.
        /// </summary>
        private bool StartServer()
        {
            try
            {
                // In auto mode the saved port is tried first and replaced only when it is busy; in
                // manual mode a busy port is an error the user must resolve.
                if (AutoPortSelection)
                {
                    //test for the port that is stored first
                    if (Util.GeneralUtils.IsTCPPortAvailable(AutoPort) == false)
                    {
                        Trace.WriteLine("Configured Port is unavailable.. will look for a new one.");
                        int port = Util.GeneralUtils.AvailablePort(49152, 65535);
                        // AvailablePort returns -1 when no port in the range is free; the empty
                        // exception sends control to the catch, which shows the failure to the
                        // user.
                        if (port == -1)
                        {
                            Trace.TraceError("Could not find an available port for Remote Server!");
                            throw new Exception();
                        }
                        // Saving through the AutoPort setter makes the next AutoPort read, used
                        // just below, return this new port.
                        AutoPort = port;
                    }
                    Console.WriteLine("Port: " + AutoPort);
                    server = new TcpListener(IPAddress.Any, AutoPort);
                    server.Start(maxNumOfActiveConnections);
                }
                else
                {
                    if (Util.GeneralUtils.IsTCPPortAvailable(ManualPort) == false)
                    {
                        Console.WriteLine("The configured port number for HTTP remote was unavailable. Change the port number or set to auto.");
                        Trace.TraceError("The configured port number for HTTP remote was unavailable.");
                        Exception exInner = new Exception("The selected port number, " + ManualPort + " is in use.");

                        // Thrown so the catch shows the user this message, which names the busy
                        // port.
                        throw exInner;
                    }
                    else
                    {
                        
                        // If a stop is under way on another thread, no listener is created and the
                        // start is abandoned.
                        if (stopServerThreadFlag == true)
                        {
                            return false;
                        }
                        server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, ManualPort);
                        server.Start(maxNumOfActiveConnections);
                        
                    }
                }
                // if already running stop it
                if (serverThread != null)
                {
                    // Any previous server thread is stopped and joined before a new one is
                    // created, so at most one thread accepts on the listener.
                    stopServerThread();
                    serverThread = null;
                }
                //Then start the server thread
                serverThread = new Thread(new ThreadStart(serverThreadEntry));
                serverThread.Name = "RemoteServerThread";
                serverThread.IsBackground = true;
                // Cleared before Start so the new thread's loop does not see a stale stop request
                // and exit immediately.
                stopServerThreadFlag = false;
                serverThread.Start();
                //then publish the service as an IP 
                publishService();
            }
            catch (Exception ex)
            {
                server = null;
                Trace.TraceError("Exception in starting remote server: " + ex.Message);
                try
                {
                    System.Windows.MessageBox.Show("Could not start remote control server:" + ex.Message, "TuneRelay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
                catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Announces the server as an HTTP service in the local domain through Mono.Zeroconf,
        /// carrying whether a password is required; skipped entirely when the StopRemoteZeroConf
        /// flag is set.
        /// </summary>
        private void publishService()
        {
            //prepare
            if (Global.GlobalFlags.StopRemoteZeroConf) return;
            zeroConfService = new RegisterService();
            // The service name is the machine name plus a fixed suffix, so each machine advertises
            // a distinct name.
            zeroConfService.Name = System.Environment.MachineName + "@RenriLin";
            zeroConfService.RegType = "_http._tcp";
            zeroConfService.ReplyDomain = "local.";

            
            //pick the port
            if (AutoPortSelection)
            {
                // The port is cast to short keeping its 16 bits; a port above 32767 such as 50000
                // becomes -15536 in the signed field.
                zeroConfService.Port = (short)AutoPort;
            }
            else
            {
                zeroConfService.Port = (short)ManualPort;
            }

            TxtRecord txt = new TxtRecord();
            // bool.ToString gives "True" or "False", so the TXT record entry tells browsers
            // whether to send credentials.
            txt.Add("Password", RemoteRequiresPassword.ToString());
            zeroConfService.TxtRecord = txt;
            //catch the response
            zeroConfService.Response += new RegisterServiceEventHandler(zeroConfService_Response);

            zeroConfService.Register();

        }

        private void zeroConfService_Response(object o, RegisterServiceEventArgs args)
        {
            // Logs every registration reply, successful or not, through the error channel.
            Trace.TraceError("HTTPRemote: " + args.ServiceError + ":" + args.IsRegistered);
        }

        private void unpublishService()
        {
            // Mirrors publishService: when publishing is disabled there is nothing to remove.
            if (Global.GlobalFlags.StopRemoteZeroConf) return;
            if (zeroConfService != null)
            {
                try
                {
                    zeroConfService.Dispose();
                }
                catch (Exception ex)
                {
                    //swallow as we don't care if it was successfully removed or not
                }
            }
            // Cleared in every case so the next publishService creates a fresh registration.
            zeroConfService = null;
        }

        /// <summary>
        /// Stops the server thread by setting the stop flag and closing everything it might be
        /// blocked on, then joins it. Each close has its own try so a failure in one still lets the
        /// rest run.
        /// </summary>
        private void stopServerThread()
        {
            if (serverThread == null) return;
            // A thread that has already ended needs no teardown; only the field is cleared.
            if (serverThread.IsAlive == false)
            {
                serverThread = null;
                return;
            }
            stopServerThreadFlag = true;

            try
            {
                // Closing the current stream and client breaks the thread out of a blocking Read
                // on the connection being served.
                stream.Close();
            }
            catch
            {
            }
            try
            {
                client.Close();
                client.Client.Close();
            }
            catch
            {
            }
            
            try
            {
                // Stopping the listener makes a pending AcceptTcpClient throw SocketException,
                // which the loop treats as the signal to exit.
                server.Stop();
            }
            catch
            {
            }

            try
            {
                // Shutdown, Close and Dispose on the raw socket are further attempts to release
                // it; exceptions from an already-closed socket are ignored.
                server.Server.Shutdown(SocketShutdown.Both);
            }
            catch { }
            try
            {
                server.Server.Close();
            }
            catch
            {
            }
            try
            {
                server.Server.Dispose();
            }
            catch { }

            // Blocks until serverThreadEntry returns, so when this method finishes no thread is
            // still touching client, stream or server.
            serverThread.Join();
            serverThread = null;
            stopServerThreadFlag = false;
        }

        /// <summary>
        /// Server thread loop: accept a connection, read the request, build the response with
        /// processRequest, write it, close the connection, and repeat until the stop flag is set or
        /// the listener is closed.
        /// </summary>
        private void serverThreadEntry()
        {
            // A request larger than these 2048 bytes is cut off at the buffer end; the read loop
            // stops when the buffer is full.
            byte[] buffer = new byte[2048];
            string inData = null;

            try
            {
                while (stopServerThreadFlag == false)
                {
                    try
                    {
                        // Blocks until a client connects; connections are served strictly one
                        // after another on this thread.
                        client = server.AcceptTcpClient();
                    }
                    catch (SocketException se)
                    {
                        //most likely a thread exit has called this exception so exit
                        break;
                    }
                    inData = null;
                    // The whole buffer is decoded below, so the bytes after the request must be
                    // zeros rather than leftovers from a previous request.
                    Array.Clear(buffer, 0, buffer.Length);
                    stream = client.GetStream();
                    // A 200 ms read timeout turns a silent client into an IOException, which drops
                    // the connection instead of blocking the server thread.
                    stream.ReadTimeout = 200;
                    try
                    {
                        int i;
                        int offsetValue;
                        offsetValue = 0;

                        // Reads until no more data is waiting. Example: a 600-byte request
                        // arriving as 400 then 200 bytes reads 400, sleeps, sees data, reads 200
                        // at offset 400, sleeps, sees none and stops at 600.
                        while (true)
                        {
                            if (!(buffer.Length - offsetValue > 0)) { break; }
                            i = stream.Read(buffer, offsetValue, buffer.Length - offsetValue);
                            offsetValue += i;
                            // The 100 ms pause gives the rest of a request split across packets
                            // time to arrive before DataAvailable is checked.
                            Thread.Sleep(100);
                            if (stream.DataAvailable == false) break;
                        }
                    }
                    catch (IOException ioex)
                    {
                        try
                        {
                            stream.Close();
                        }
                        catch { }
                        try
                        {
                            client.Close();
                        }
                        catch { }
                        // A timed-out or failed read closes this connection and goes back to
                        // accepting; no response is sent.
                        continue;
                    }

                    // Decodes all 2048 bytes, so the text passed to the parser ends with NUL
                    // characters from the cleared tail of the buffer.
                    inData = System.Text.Encoding.UTF8.GetString(buffer);
                    HTTPRequest request = HTTPRequest.CreateHTTPRequestObject(inData);
                    string responseStr = null;
                    try
                    {
                        responseStr = processRequest(request);
                    }
                    catch
                    {
                        // Any exception from request handling becomes a 500 response, so a handler
                        // error never ends the server thread.
                        responseStr = internalServerError();
                    }

                    // processRequest normally returns a string, but a null is also turned into a
                    // 500 so something is always written.
                    if (responseStr == null) responseStr = internalServerError();
                    Byte[] responseData = System.Text.Encoding.UTF8.GetBytes(responseStr);

                    try
                    {
                        stream.Write(responseData, 0, responseData.Length);
                    }
                    catch (IOException)
                    {
                        // the client left before its reply: the loop serves the next one
                    }
                    // Every response carries "Connection: close", so the connection is closed
                    // after one request and response.
                    stream.Close();
                    client.Close();
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop and the thread; IsRemoteServerRunning then
                // reports false until the next Reset starts a new one.
                Trace.TraceError("ServerThread Died due to an error:" + ex.Message);
                if (server != null)
                {
                    try
                    {
                        server.Stop();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("Unable to stop server 332: " + e.Message);
                    }
                }
                try
                {
                    System.Windows.MessageBox.Show("There was a problem running remote control server:" + ex.Message, "TuneRelay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
                catch { }
            }

        }

        /// <summary>
        /// Maps a parsed request to a full response string. Authentication is checked first when
        /// required, then the method picks a branch and the path, split on "/", is matched token by
        /// token; GET and OPTIONS read state, PUT changes it.
        /// </summary>
        private string processRequest(HTTPRequest request)
        {
            StringWriter builder = new StringWriter();
            if (request == null)
            {
                return badRequest("Request is null");
            }

            // The check runs before the method is looked at, so OPTIONS requests also need
            // credentials when a password is set.
            if (RemoteRequiresPassword)
            {
                //See if authentication is done
                if (request.Headers["AUTHORIZATION"] == null)
                {
                    return authenticationFailed();
                }
                // The header value is split on spaces; "BASIC abc=" gives the scheme token and the
                // encoded credentials as the first two parts.
                var headerLines = request.Headers["AUTHORIZATION"].Split(' ');

                if (headerLines.Length < 2)
                {
                    return authenticationFailed();
                }
                // The scheme token is compared case-sensitively against upper-case "BASIC".
                if (headerLines[0] != "BASIC")
                {
                    return authenticationFailed();
                }
                if (isAuthenticationInfoValid(headerLines[1]) == false)
                {
                    return authenticationFailed();
                }
            }

            // OPTIONS requests are routed exactly like GET, so they receive the same status line,
            // body and Access-Control headers.
            if (request.Method.StartsWith("GET") || request.Method.StartsWith("OPTIONS"))
            {
                // Empty segments are dropped, so "/DEVICES/" and "DEVICES" both give the single
                // token "DEVICES".
                string[] resourceTokens = request.Resource.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if (resourceTokens == null || resourceTokens.Length == 0) return badRequest("Cannot parse resource request.");

                if (resourceTokens[0].StartsWith("DEVICES"))
                {
                    if (resourceTokens.Length == 1)
                    {
                        //GET only devices where the device id is not specified
                        string devices = JSONUtils.GetDevices();
                        if (devices == null) return internalServerError();
                        // The encoded bytes are used only for their count, so Content-Length is
                        // the UTF-8 byte length; a name with "é" counts 2 bytes for that
                        // character.
                        Byte[] dataSend = System.Text.Encoding.UTF8.GetBytes(devices);
                        builder.Write(okRequest((uint)dataSend.Length));
                        builder.Write(devices);
                        return builder.ToString();
                    }
                    else if (resourceTokens.Length >= 2)
                    {
                        if (DeviceController.IsInstanceAlive() == false)
                        {
                            return internalServerError("Device Controller is unavailble.");
                        }

                        AirplayDevice deviceRequested = null;
                        // The device segment is URL-unescaped, so "Living%20Room" becomes "Living
                        // Room", and is then matched against FullName ignoring case via ToUpper.
                        string deviceName = System.Uri.UnescapeDataString(resourceTokens[1]);
                        // The first device whose name matches wins; later devices with the same
                        // name are never reached.
                        foreach (AirplayDevice device in DeviceController.Instance.Devices)
                        {
                            if (device.FullName.ToUpper() == deviceName.ToUpper())
                            {
                                deviceRequested = device;
                                break;
                            }
                        }

                        if (deviceRequested == null) return resourceNotFound();
                        // Two tokens return the device as JSON; three tokens select an operation
                        // on it, e.g. "/DEVICES/Living%20Room/LOG" returns its log as HTML.
                        if (resourceTokens.Length == 2)
                        {
                            string dev = JSONUtils.GetDevice(deviceRequested);
                            if (dev == null) return internalServerError();
                            Byte[] dataSend = System.Text.Encoding.UTF8.GetBytes(dev);
                            builder.Write(okRequest((uint)dataSend.Length));
                            builder.Write(dev);
                            return builder.ToString();
                        }
                        else if (resourceTokens.Length == 3)
                        {
                            string operation = System.Uri.UnescapeDataString(resourceTokens[2]);
                            if (operation == "LOG")
                            {
                                string deviceLog = deviceRequested.LogQ.GetAllLog();
                                Byte[] dataSend = System.Text.Encoding.UTF8.GetBytes(deviceLog);
                                // The log is sent as HTML rather than the JSON default of
                                // okRequest.
                                builder.Write(okRequest((uint)dataSend.Length,"text/html; charset=utf-8"));
                                builder.Write(deviceLog);
                                return builder.ToString();
                            }
                            else
                            {
                                return badRequest("Unknown resource request.");
                            }
                        }
                        else
                        {
                            return badRequest("Invalid number of tokens.");
                        }

                    }
                }
                else if (resourceTokens[0].StartsWith("MASTER"))
                {
                    // Only the bare "/MASTER" path is answered; anything after it is rejected as a
                    // bad request.
                    if (resourceTokens.Length == 1)
                    {
                        //GET for master volume 
                        string master = JSONUtils.GetMasterInfo();
                        
                        if (master == null) return internalServerError("Video Player info could not be retrieved. "  );
                        Byte[] dataSend = System.Text.Encoding.UTF8.GetBytes(master);
                        builder.Write(okRequest((uint)dataSend.Length));
                        builder.Write(master);
                        return builder.ToString();
                    }
                    else
                    {
                        return badRequest("Too many tokens");
                    }
                }
                else
                {
                    return resourceNotFound();
                }

            }
            else if (request.Method.StartsWith("PUT"))
            {
                // PUT uses the same tokenising as GET; the first token chooses among MASTER,
                // DEVICES and FUNCTIONS.
                string[] resourceTokens = request.Resource.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if (resourceTokens == null || resourceTokens.Length == 0) return badRequest("No resource requested.");

                if (resourceTokens[0].StartsWith("MASTER"))
                {
                    if (request.Body.Length == 0)
                    {

                        Trace.WriteLine("ProcessRequest Error 809: Body Length is zero.");
                        return badRequest("Body Length is zero.");
                    }
                    // The body is unescaped after being upper-cased, so both keys and values reach
                    // the command loop in upper case.
                    Dictionary<string, string> dict = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.Body.ToUpper()));
                    if (dict == null || dict.Count == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 818: Body cannot be parsed.");
                        return badRequest( " Body cannot be parsed.");
                    }
                    //{"VOLUME":"20"}

                    if (DeviceController.IsInstanceAlive() == false)
                    {
                        Trace.WriteLine("ProcessRequest Error 824: DeviceController instance not alive.");
                        return internalServerError();
                    }

                    // Each command is applied as it is met; a bad entry returns 400 at that point,
                    // but commands applied before it stay applied.
                    foreach (KeyValuePair<string, string> pair in dict)
                    {
                        if (pair.Key.ToUpper() == "VOLUME")
                        {
                            var value = 0;
                            if (int.TryParse(pair.Value, out value))
                            {
                                // Any integer TryParse accepts is passed straight to MasterVolume;
                                // no range is checked here.
                                DeviceController.Instance.MasterVolume = value;
                            }
                            else
                            {
                                return badRequest("Cannot parse volume level.");
                            }
                        }
                        else if (pair.Key.ToUpper() == "STATUS")
                        {
                            if (pair.Value.ToUpper().StartsWith("CONNECT"))
                            {
                                // Connecting is queued onto the WPF dispatcher because the device
                                // objects belong to the UI thread; the 200 response goes out
                                // without waiting for it.
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => DeviceController.Instance.ConnectAll(true)));
                                
                            }
                            else if (pair.Value.ToUpper().StartsWith("DISCONNECT"))
                            {
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => DeviceController.Instance.DisconnectAll()));
                            }
                            else
                            {
                                return badRequest("Unknown Status request.");
                            }
                        }
                        else
                        {
                            return badRequest("Unknown command");
                        }
                    }
                    return okRequest();
                }
                else if (resourceTokens[0].StartsWith("DEVICES"))
                {
                    // A device name token is required; "/DEVICES" alone cannot be a PUT target.
                    if (resourceTokens.Length < 2)
                    {
                        return badRequest("Unable to understand the request.");
                    }

                    if (DeviceController.IsInstanceAlive() == false)
                    {
                        return internalServerError("Device Controller is unavailble.");
                    }
                    AirplayDevice deviceRequested = null;
                    string deviceName = System.Uri.UnescapeDataString(resourceTokens[1]);
                    foreach (AirplayDevice device in DeviceController.Instance.Devices)
                    {
                        if (device.FullName.ToUpper() == deviceName.ToUpper())
                        {
                            deviceRequested = device;
                            break;
                        }
                    }

                    if (deviceRequested == null) return resourceNotFound();

                    if (request.Body.Length == 0)
                    {
                        // There is no body. 
                        Trace.WriteLine("ProcessRequest Error: Body Length is zero.");
                        return badRequest("Body length is zero.");
                    }
                    // This body is not upper-cased, so a PASSWORD value keeps its case.
                    Dictionary<string, string> iDict = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.Body));
                    // Rebuilding the dictionary with OrdinalIgnoreCase lets the ContainsKey check
                    // below find "password" or "Password" as well as "PASSWORD".
                    var dict = iDict == null ? null : new Dictionary<string, string>(iDict, StringComparer.OrdinalIgnoreCase);
                    // Only a null result is rejected here; an empty dictionary skips the loop and
                    // returns 200.
                    if (dict == null)
                    {
      
                        return badRequest("Command format is invalid or commands are missing.");
                    }

                    foreach (KeyValuePair<string, string> pair in dict)
                    {
                        if (pair.Key.ToUpper() == "VOLUME")
                        {
                            var value = 0;
                            if (int.TryParse(pair.Value, out value))
                            {
                                deviceRequested.Volume = value;

                            }
                            else
                            {
                                return badRequest("Cannot parse volume level.");
                            }

                        }
                        else if (pair.Key.ToUpper() == "STATUS")
                        {
                            if (pair.Value.ToUpper().StartsWith("CONNECT"))
                            {
                                // CONNECT acts only on a disconnected device, and a device in any
                                // other state is left as it is with a 200 reply.
                                if (deviceRequested.Status == AirplayDevice.DeviceStatus.Disconnected)
                                {
                                    deviceRequested.RemoteControlled = true;
                                    // The password is applied before the connect is queued, so it
                                    // takes effect even when the PASSWORD entry is met later in
                                    // the loop.
                                    if (dict.ContainsKey("PASSWORD"))
                                    {
                                        deviceRequested.Password = dict["PASSWORD"];
                                    }
                                    // A hidden device gets the remote flag and password but no
                                    // connect attempt.
                                    if (deviceRequested.IsHidden == false)
                                    {
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => deviceRequested.ConnectToggleCommand.Execute(null)));
                                    }
                                }
                            }
                            else if (pair.Value.ToUpper().StartsWith("DISCONNECT"))
                            {
                                // DISCONNECT also covers a device still connecting; the same
                                // toggle command is used to cancel it.
                                if (deviceRequested.Status == AirplayDevice.DeviceStatus.Connected || deviceRequested.Status == AirplayDevice.DeviceStatus.Connecting)
                                {
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => deviceRequested.ConnectToggleCommand.Execute(null)));

                                }
                            }
                            else
                            {
                                return badRequest("Unknown Status request.");
                            }

                        }
                        else if (pair.Key.ToUpper() == "PASSWORD")
                        {
                            // A PASSWORD entry on its own only stores the password; it does not
                            // connect.
                            deviceRequested.Password = pair.Value;
                        }
                        else
                        {
                            return badRequest("Unknown command");
                        }
                    }
                    return okRequest();
                }
                else if (resourceTokens[0].StartsWith("FUNCTIONS"))
                {
                    if (request.Body.Length == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 1011: Body Length is zero.");
                        return badRequest("Body length is zero.");
                    }
                    // Upper-casing the body means the EXIT values must arrive as "normal" or
                    // "force" in any case.
                    Dictionary<string, string> dict = JSONUtils.GetCommandDictionary(System.Uri.UnescapeDataString(request.Body.ToUpper()));
                    if (dict == null || dict.Count == 0)
                    {
                        Trace.WriteLine("ProcessRequest Error 1019: Body cannot be parsed.");
                        return badRequest("Body cannot be parsed.");
                    }

                    foreach (KeyValuePair<string, string> pair in dict)
                    {
                        // Only the first entry is examined: each branch returns, so further
                        // commands in the body are not processed.
                        if (pair.Key == "EXIT")
                        {
                            if (pair.Value == "NORMAL")
                            {
                                // The closing flag is set before the window close is queued so
                                // code reacting to the close can see that the shutdown was
                                // requested.
                                Global.GlobalFlags.Closing = true;
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.MainWindow.Close()));
                                return okRequest();

                            }
                            else if (pair.Value == "FORCE")
                            {
                                // Ends the process at once with exit code 0.
                                Environment.Exit(0);
                                return okRequest();
                            }
                            else
                            {
                                return badRequest("Unknown Value for exit.");
                            }
                        }
                        else
                        {
                            return badRequest("Unknown Function Requested.");
                        }
                    }

                }
                else
                {
                    //handle any other cases - */404
                    return badRequest("Unknown resource requested.");
                }


            }

            // Reached for methods other than GET, OPTIONS and PUT, such as POST or DELETE.
            return badRequest("Unknown.");


        }

        /// <summary>
        /// Builds the expected Basic credential: a fixed user name joined by ":" to RemotePassword,
        /// UTF-8 encoded, then Base64. Example: a password "abc" gives the Base64 of that joined
        /// text.
        /// </summary>
        private bool isAuthenticationInfoValid(string authString)
        {
            string textVersion = "MYRENRILIN" + ":" + RemotePassword;
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(textVersion);
            var encodedText = Convert.ToBase64String(data);
            // Both sides are upper-cased before comparing, so the match ignores letter case in the
            // Base64 text.
            if (encodedText.ToUpper() == authString.ToUpper()) return true;
            else
                return false;
        }

        private string resourceNotFound()
        {
            // StringWriter.WriteLine ends lines with Environment.NewLine, which on Windows is CRLF
            // as HTTP expects; the final empty line ends the headers.
            StringWriter builder = new StringWriter();
            builder.WriteLine("HTTP/1.0 404 Resource Not Found");
            builder.WriteLine("Connection: close");
            builder.WriteLine("Access-Control-Allow-Origin: *");
            builder.WriteLine("");
            return builder.ToString();
        }

        private string authenticationFailed()
        {
            StringWriter builder = new StringWriter();
            builder.WriteLine("HTTP/1.0 401 Not Authorized");
            // The WWW-Authenticate header with a Basic realm prompts browsers to ask for a user
            // name and password.
            builder.WriteLine("WWW-Authenticate: Basic realm=\"TuneRelay\"");
            builder.WriteLine("Connection: close");
            builder.WriteLine("Access-Control-Allow-Origin: *");
            builder.WriteLine("");
            return builder.ToString();

        }

        /// <summary>
        /// Optional body text is sent as HTML; with the default empty body only the status line and
        /// headers go out.
        /// </summary>
        private string internalServerError(string body="")
        {
            StringWriter builder = new StringWriter();
            builder.WriteLine("HTTP/1.0 500 Internal Server Error");

            builder.WriteLine("Connection: close");
            builder.WriteLine("Access-Control-Allow-Origin: *");
            if (body.Length > 0)
            {
                builder.WriteLine("Content-Type: text/html; charset=utf-8");
                // Content-Length here is the body's character count; the messages passed in are
                // ASCII literals, so it equals their byte count.
                builder.WriteLine("Content-Length: " + body.Length);
            }
            builder.WriteLine("");
            if (body.Length > 0)
            {
                builder.Write(body);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns only the status line and headers; callers write the body after it. With the
        /// default length 0 the Content-Length and Content-Type headers are left out, as in PUT
        /// acknowledgements.
        /// </summary>
        private string okRequest(UInt32 length = 0, string contentType = "application/json")
        {
            StringWriter builder = new StringWriter();
            builder.WriteLine("HTTP/1.0 200 OK");
            if (length != 0)
            {
                builder.WriteLine("Content-Length: " + length);
                builder.WriteLine("Content-Type: " + contentType);
            }
            builder.WriteLine("Connection: close");
            builder.WriteLine("Access-Control-Allow-Origin: *");
            // These Access-Control headers accompany every 200, including the reply to an OPTIONS
            // request.
            builder.WriteLine("Access-Control-Allow-Methods: GET, POST, PUT");
            builder.WriteLine("Access-Control-Allow-Headers: origin, content-type, accept");
            builder.WriteLine("");
            return builder.ToString();
        }

        /// <summary>
        /// Same layout as internalServerError with a 400 status; the body text tells the client
        /// which check failed.
        /// </summary>
        private string badRequest(string body="")
        {
            StringWriter builder = new StringWriter();
            builder.WriteLine("HTTP/1.0 400 Bad Request");


            builder.WriteLine("Connection: close");
            builder.WriteLine("Access-Control-Allow-Origin: *");
            if (body.Length > 0)
            {
                builder.WriteLine("Content-Type: text/html; charset=utf-8");
                builder.WriteLine("Content-Length: " + body.Length);
            }
            builder.WriteLine("");
            if (body.Length > 0)
            {
                builder.Write(body);
            }
            return builder.ToString();
        }
        #endregion
        #endregion

    }
}
