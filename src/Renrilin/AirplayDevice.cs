/*
 * Models one networked audio receiver, either discovered through Bonjour or entered by hand, and
 * runs an RTSP session with it over a single TCP connection. A toggle command starts a background
 * connect thread. That thread resolves the address when needed, then sends OPTIONS, ANNOUNCE,
 * SETUP, RECORD and a volume SET_PARAMETER in that order, retrying a step with a digest
 * Authorization header after a 401, and finally registers the device with the shared AudioSource.
 * Volume, ping, flush, standby and teardown requests run on other threads; one transaction lock
 * serializes them around the shared socket, CSeq counter and receive buffer. Status and SubState
 * changes raise PropertyChanged for data binding. Failures pass through cleanUp and then, when
 * allowed, a delayed automatic reconnect.
 */
using System;
using System.Collections.Generic;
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
using System.Windows;
using System.Windows.Threading;
using Microsoft.VisualBasic;
using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;
using AirTunesCommon;
using Mono.Zeroconf.Providers;
using AirTunesCommon.Crypto;

using Renrilin.Utilities;
using Renrilin;
using Renrilin.Dialogs;

namespace Renrilin {
#region Class AirplayDevice
    /// <summary>
    /// Each instance keeps its own status, session state and counters. The connect thread, pool
    /// threads and timers all write these same fields. PropertyChanged is raised synchronously on
    /// whichever thread changed a value; it is never marshaled to the UI dispatcher.
    /// </summary>
    class AirplayDevice : IDisposable, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        #region Public properties: ConnectionTime, IPAddress, FullName, Name, Port, IsManual, DSPDelay, UniqueId, DeviceControllerInstance, Status, SubState, IsMute, IsAppleTV, 
        //                            References, InterfaceIndex, Domain, ServiceType, AudioLatency, Volume, AutoConnect, AllowReconnect, SavePassword
        //                            ConnectToggleCommand, MuteToggleCommand, DeleteCommand, RemovePasswordCommand
        public DateTime ConnectionTime {
            get { 
                return connectionTime; 
            }
            set {
                connectionTime = value;
            }
        }

        #region FullName, Name, UniqueID, IPAddress, Port, IsManual, DSPDelay, DeviceControllerInstance, Password
        public IPAddress IPAddress { get { return ipAddress; } }
        /// <summary>
        /// Returns "0" until an address is known, so a binding always gets a string. Resolve raises
        /// a change for this name after each lookup.
        /// </summary>
        public String IPAddressStr { get { if (ipAddress == null) { return "0"; } else return ipAddress.ToString(); } }
        public UInt32 Port { get { return port; } }
        /// <summary>
        /// Set only by the manual-device constructor. Manual devices skip Bonjour resolution, keep
        /// their address after a socket failure, are always treated as not open source, and are the
        /// only devices delete removes.
        /// </summary>
        public bool IsManual { get; set; }  
        /// <summary>
        /// Restored from saved settings and written back by SaveSettings; initialSetup logs a
        /// non-zero value in milliseconds.
        /// </summary>
        public int DSPDelay { get { return dspDelay; } set { dspDelay = value; NotifyPropertyChanged("DSPDelay"); } }
        public DeviceController DeviceControllerInstance { get { return DeviceController.Instance; } }
        /// <summary>
        /// Held in memory for building digest responses. SaveSettings writes it out only when
        /// SavePassword is true, and connect sets it to null before prompting the user again.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// FullName of this Device e.g. "[MAC]@Linksys".
        /// Full Name is:   [UniqueID] @ [Name]
        /// Unique ID is [MAC Address] in Hex, missing leading zeroes.
        /// Human-readable Name of this Device is the second part of FullName e.g. "Linksys" 
        /// suffixed by a number (when there are more than 1 with the same name).
        /// </summary>
        /// 
        public string FullName { get { return _fullName; }
            // Splits at the first '@' only: "A1B2@Living Room" gives UniqueID "A1B2" and Name
            // "Living Room", and "x@y@z" gives "x" and "y@z". A value with no '@' clears both
            // parts. _uniqueID is written directly, so only Name and FullName raise notifications
            // here.
            set {
                _fullName = value;

                if (isNameValid(_fullName) == true)
                {
                    Name = _fullName.Split(new char[] { '@' }, 2)[1];
                    _uniqueID = _fullName.Split(new char[] { '@' }, 2)[0];
                }
                else
                {
                    Name = null;
                    _uniqueID = null;
                }
                NotifyPropertyChanged("FullName");
            }
        }

        public string Name { get { return _name; }
            private set {
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }
        public string UniqueID {
            get { return _uniqueID; }
            private set {
                _uniqueID = value;
                NotifyPropertyChanged("UniqueID");
            }
        }
        #endregion

        #region Status, Substate
        /// <summary>
        /// Sent as the digest username in every Authorization header that authenticationValue
        /// builds.
        /// </summary>
        const string userName = "iTunes";
        /// <summary>
        /// Value that SET_PARAMETER sends for mute; percentToDB returns it for zero percent.
        /// </summary>
        const int MuteVolume = -144;

        /// <summary>
        /// Returns the smaller constant when the TXT record set IsAppleTV, and the larger one
        /// otherwise.
        /// </summary>
        public UInt32 MaxLatency
        {
            get
            {
                if (isAppleTV)
                {
                    return 154350;
                }

                return 2205000;
            }
        }

        /// <summary>
        /// Stays true from a Volume change until the two-second timer fires after the most recent
        /// change.
        /// </summary>
        public bool UpdatingVolume
        {
            get { return this.updatingVolume; }
            set
            {
                this.updatingVolume = value;
                this.NotifyPropertyChanged("UpdatingVolume");
            }
        }

        /// <summary>
        /// Runs on a timer thread. It takes the same lock as the Volume setter, so a setter can
        /// never call Change on a timer this callback has just disposed. The finally block nulls
        /// the field even if Dispose throws, which lets the next Volume change create a fresh
        /// timer.
        /// </summary>
        private void updatingVolumeTimerElapsed(Object state)
        {
            lock (this.updatingVolumeLock)
            {
                this.UpdatingVolume = false;
                try
                {
                    this.updatingVolumeTimer.Dispose();
                }
                finally
                {
                    this.updatingVolumeTimer = null;
                }
            }
        }


        //Note: Lifetime ends when the device gets removed from list of devices. So the
        // disconnection in the end of lifetime will need to be done explicitly - check dispose method

        public DeviceStatus Status
        {
            get {
                return status; 
            }
            // Every assignment, even one that repeats the current value, zeroes the traffic
            // counters through ResetStats and raises both Status and StatusInString. Moving to
            // Disconnected also clears RemoteControlled, so the next connect may prompt for a
            // password and show dialogs again.
            private set {
                status = value;

                if (status == AirplayDevice.DeviceStatus.Disconnected)
                {
                    this.RemoteControlled = false;
                }

                ResetStats();
                    
                NotifyPropertyChanged("Status");
                NotifyPropertyChanged("StatusInString");
            }
        }

        /// <summary>
        /// Connecting and Disconnecting mean a background thread is working. Error is usually
        /// brief: the failure paths in connect call cleanUp, and cleanUp ends at Disconnected.
        /// </summary>
        public enum DeviceStatus { Disconnected, Disconnecting, Connecting, Connected, Error }

        public ConnectedSubState SubState {
            get {
                return subState; 
            }
            // Like Status, any assignment resets the traffic counters, including one that repeats
            // the current value.
            set {
                subState = value;

                ResetStats();

                NotifyPropertyChanged("SubState");
            }
        }

        /// <summary>
        /// Streaming is set when connect finishes. Standby is set after a teardown that keeps the
        /// device registered without a socket. Waiting is set by Flush. None is the value outside a
        /// connection.
        /// </summary>
        public enum ConnectedSubState {None, Streaming, Standby, Waiting}

        public bool LateResends { 
            get 
            {
                return lateResends; 
            } 
            // Notifies only when the flag flips, but stamps LastLateResendTime on every
            // assignment. The time therefore tracks the latest report even when the value repeats.
            set 
            {
                if (lateResends != value)
                {
                    lateResends = value;
                    NotifyPropertyChanged("LateResends");
                }
                LastLateResendTime = DateTime.Now;
            }
        }
        public DateTime LastLateResendTime = DateTime.Now;
        /// <summary>
        /// Raises SubState again without changing it, so anything bound to SubState is evaluated
        /// once more.
        /// </summary>
        public void UpdateUIWithWarnings()
        {
            NotifyPropertyChanged("SubState");
        }

        #endregion

        #region IsMute, IsHidden, IsAppleTV, References, InterfaceIndex, Domain, ServiceType, AudioLatency

        // Determines if the device is switched off.
        public bool IsMute {
            get { 
                return isMute; 
            }
            // Changed only by muteToggle, and cleared by cleanUp at the end of every session.
            private set {
                isMute = value;
                NotifyPropertyChanged("IsMute");
            }
        }

        // Hides or shows device from the Renrilin UI
        public bool IsHidden {
            get
            {
                return isHidden;
            }
            // Hiding a device that is Connected or Connecting runs the connect toggle, which
            // disconnects or aborts it. A connect thread that is still resolving checks IsHidden
            // afterwards and stops. Unhiding never starts a connection.
            set
            {
                isHidden = value;
                NotifyPropertyChanged("IsHidden");
                if (value == true)
                {
                    if (this.Status == AirplayDevice.DeviceStatus.Connected || this.Status == AirplayDevice.DeviceStatus.Connecting)
                    {
                        ConnectToggleCommand.Execute(null);
                    }
                }
            }
        }

        public bool IsAppleTV
        {
            get { return isAppleTV; }
            private set
            {
                isAppleTV = value;
                NotifyPropertyChanged("IsAppleTV");
            }
        }

        public int References
        {
            get { return references; }
            set { references = value; }
        }

        public UInt32 InterfaceIndex
        {
            get { return interfaceIndex; }
            set { interfaceIndex = value; }
        }

        /// <summary>
        /// Domain and ServiceType are passed, together with FullName, to the BrowseService that
        /// Resolve creates.
        /// </summary>
        public string Domain {
            get { return domain; }
            set { domain = value; }
        }

        public string ServiceType
        {
            get { return serviceType; }
            set { serviceType = value; }
        }

        /// <summary>
        /// Read from the Audio-Latency header of the SETUP response and then of the RECORD
        /// response, so the later value wins. cleanUp resets it to 0.
        /// </summary>
        public UInt32 AudioLatency
        {
            get { return audioLatency; }
        }

        public int Volume
        {
            get { return volumeLevel; }
            // Values outside 0..100 are dropped silently, with no notification. An accepted value
            // arms or re-arms a one-shot two-second timer, so UpdatingVolume stays true until two
            // seconds after the last change; for example, changes at 0 s and 1.5 s clear it at 3.5
            // s. UpdateVolume then pushes the level, but only while Connected.
            set
            {
                if (value > 100 || value < 0)
                {
                    return;
                }
                
                volumeLevel = value;

                lock (this.updatingVolumeLock)
                {
                    this.UpdatingVolume = true;
                    if (this.updatingVolumeTimer == null)
                    {
                        // A period of 0 makes the timer fire once. Change in the else branch
                        // restarts the countdown instead of adding another callback.
                        this.updatingVolumeTimer = new Timer(this.updatingVolumeTimerElapsed, null, 2000, 0);
                    }
                    else
                    {
                        this.updatingVolumeTimer.Change(2000, 0);
                    }
                }

                UpdateVolume();
                NotifyPropertyChanged("Volume");
            }
        }

        public bool AutoConnect { get; set; }
        /// <summary>
        /// Set to false by a user-started connect and to true only when a connect succeeds.
        /// reconnectIfNetworkError refuses while it is false. Together with the global setting, it
        /// also decides whether busy, unavailable and firewall dialogs are shown.
        /// </summary>
        public bool AllowReconnect { get; set; }

        /// <summary>
        /// Controls whether SaveSettings includes Password. A password loaded from settings, or an
        /// OK from the password dialog, sets it.
        /// </summary>
        public bool SavePassword
        {
            get
            {
                return _savePassword;
            }
            set
            {
                _savePassword = value;
                NotifyPropertyChanged("SavePassword");
            }
        }

        private Util.RelayCommand connectToggleCommand;
        /// <summary>
        /// Created lazily on first access. canConnect always returns true, so the command is always
        /// enabled.
        /// </summary>
        public Util.RelayCommand ConnectToggleCommand
        {
            get
            {
                if (connectToggleCommand == null)
                {
                    connectToggleCommand = new Util.RelayCommand(
                        param => connectToggle(),
                        param => canConnect());
                }
                return connectToggleCommand;
            }
        }

        private Util.RelayCommand muteToggleCommand;
        /// <summary>
        /// Created lazily; canMute always returns true.
        /// </summary>
        public Util.RelayCommand MuteToggleCommand
        {
            get
            {
                if (muteToggleCommand == null)
                {
                    muteToggleCommand = new Util.RelayCommand(
                        param => muteToggle(),
                        param => canMute());
                }
                return muteToggleCommand;
            }
        }

        private Util.RelayCommand deleteCommand;
        /// <summary>
        /// Has no canExecute predicate. delete itself ignores devices that are not manual.
        /// </summary>
        public Util.RelayCommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new Util.RelayCommand(
                        param => delete(),
                        null);
                }
                return deleteCommand;
            }
        }

        /// <summary>
        /// Only manual devices are removed. The removal is posted to the UI dispatcher with
        /// BeginInvoke, so it runs later and this method returns at once.
        /// </summary>
        public void delete()
        {
            if (this.IsManual == true)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => DeviceController.Instance.RemoveManualDevice(FullName)));
            }
        }

        private Util.RelayCommand removePasswordCommand;
        public Util.RelayCommand RemovePasswordCommand
        {
            get
            {
                if (removePasswordCommand == null)
                {
                    removePasswordCommand = new Util.RelayCommand(
                        param => removeSavedPassword(),
                        null);
                }
                return removePasswordCommand;
            }
        }

        /// <summary>
        /// Clears only the flag. The Password stays in memory for this session, but the next
        /// SaveSettings leaves it out.
        /// </summary>
        public void removeSavedPassword()
        {
            SavePassword = false; 
        }

        #endregion

        #region UpdateVolume, Ping
        /// <summary>
        /// Works as a single flight. If a volume worker is already queued, this call returns and
        /// relies on that worker's loop noticing the new value. Nothing is sent unless Connected,
        /// and the worker itself sends only while Streaming.
        /// </summary>
        public void UpdateVolume()
        {
            if (Status != DeviceStatus.Connected)
            {
                return;
            }

            if (volumeUpdateThreadInProgress)
            {
                return;
            }

            volumeUpdateThreadInProgress = true;
            ThreadPool.QueueUserWorkItem(o => volumeUpdateThreadEntryPoint());
        }

        /// <summary>
        /// Background variant of Ping. It returns when not Connected, or when a volume update or
        /// another ping is running. Otherwise it marks pingInProgress and queues
        /// pingThreadEntryPoint, which clears the flag on every exit path.
        /// </summary>
        public void ping()
        {
            if (Status != DeviceStatus.Connected)
            {
                return;
            }

            if (volumeUpdateThreadInProgress || pingInProgress)
            {
                return;
            }

            pingInProgress = true;
            ThreadPool.QueueUserWorkItem(o => pingThreadEntryPoint());
        }

        /// <summary>
        /// Synchronous variant that runs on the caller's thread and never sets pingInProgress. An
        /// OPTIONS request without a challenge acts as a keep-alive. If it leaves Status at Error,
        /// the session is torn down with any teardown exception swallowed, cleaned up, and handed
        /// to reconnectIfNetworkError.
        /// </summary>
        public void Ping()
        {
            if (volumeUpdateThreadInProgress)
            {
                return;
            }

            if (Status == DeviceStatus.Connected && SubState == ConnectedSubState.Streaming)
            {
                sendOptionsRequest(true);

                if (Status == DeviceStatus.Error)
                {
                    SignalSender.SendSignalAsync("ErrorPing2");
                    try
                    {
                        sendTeardownRequest();
                    }
                    catch (Exception)
                    {
                    }
                    cleanUp();
                    LogInfo("ping - Exit due to error 2");
                    reconnectIfNetworkError();
                }
            }
        }

        /// <summary>
        /// Checks the guards again, because state may change between queueing and running. The
        /// order of steps on error matters. Teardown is tried while the socket still exists.
        /// cleanUp then sets Disconnected, which reconnectIfNetworkError requires. pingInProgress
        /// is cleared before that call, because the call can block for three seconds.
        /// </summary>
        private void pingThreadEntryPoint()
        {
            if (Status != DeviceStatus.Connected)
            {
                pingInProgress = false;
                return;
            }

            if (volumeUpdateThreadInProgress)
            {
                pingInProgress = false;
                return;
            }

            if (Status == DeviceStatus.Connected && SubState == ConnectedSubState.Streaming)
            {
                sendOptionsRequest(true);

                if (Status == DeviceStatus.Error)
                {
                    SignalSender.SendSignalAsync("ErrorPing");
                    try
                    {
                        sendTeardownRequest();
                    }
                    catch (Exception)
                    {
                    }
                    cleanUp();
                    LogInfo("ping - Exit due to error");
                    pingInProgress = false;
                    reconnectIfNetworkError();
                    return;
                }
            }

            pingInProgress = false;
        }

        /// <summary>
        /// Combines rapid volume changes into fewer requests. Each pass waits 400 ms, snapshots
        /// Volume times MasterVolume and the combined mute flag into totalVolume and isTotalMute,
        /// and sends them. The loop repeats while the live values differ from that snapshot. For
        /// example, Volume moving 35, 40, 45 within one wait sends only 45, while a change during
        /// the send adds one more pass. A status other than Connected, or a failed send, ends the
        /// loop.
        /// </summary>
        private void volumeUpdateThreadEntryPoint()
        {
            do
            {
                if (Status != DeviceStatus.Connected)
                {
                    break;
                }

                Thread.Sleep(400);

                totalVolume = this.Volume * DeviceController.Instance.MasterVolume;
                isTotalMute = this.IsMute || DeviceController.Instance.IsMute;

                if (Status == DeviceStatus.Connected && SubState == ConnectedSubState.Streaming)
                {
                    sendSetParamRequest();

                    if (Status == DeviceStatus.Error)
                    {
                        SignalSender.SendSignalAsync("ErrorVolumeUpdate");
                        cleanUp();
                        LogInfo("volume - Exit due to error");
                        reconnectIfNetworkError();
                        break;
                    }
                }
            } while (totalVolume != this.Volume * DeviceController.Instance.MasterVolume
                     || isTotalMute != (this.IsMute || DeviceController.Instance.IsMute));

            volumeUpdateThreadInProgress = false;
        }
        #endregion


        #endregion

        #region Instance variables
        string _name;
        string _fullName;
        string _uniqueID;
        int references;
        UInt32 interfaceIndex;
        string serviceType;
        string domain;
        DateTime connectionTime;
        bool _savePassword;

        /// <summary>
        /// Filled by bonjour_ServiceResolved or by the manual constructor. A null address or a zero
        /// port makes connect resolve again for a discovered device.
        /// </summary>
        IPAddress ipAddress = null;
        UInt16 port = 0;

        Int32 numberOfChannels = 0;

        Boolean passwordNeeded = false;

        Boolean digestAuthentication = false;

        Int32 audioSampleRate = 0;
        Int32 audioSampleSize = 0;

        String serverVersion = null;
        String deviceModel = null;
        Boolean isMute = false;
        Boolean isAppleTV = false;
        Boolean isTotalMute = false;
        int volumeLevel = 35;

        UInt32 audioLatency = 0;

        /// <summary>
        /// The most recent TXT record from resolution; it is parsed again on every resolution.
        /// </summary>
        ITxtRecord deviceDetailsRecord = null;

        /// <summary>
        /// addAuthenticationHeader makes every request builder add an Authorization header.
        /// authenticationFailed is set by processResponsePacket on a 401 and consumed by connect's
        /// retry logic. realm and nonce hold the challenge values from WWW-Authenticate. Both
        /// connectTcpClient and cleanUp reset all four.
        /// </summary>
        Boolean addAuthenticationHeader = false;
        Boolean authenticationFailed = false;
        String realm = "";
        String nonce = "";

        DeviceStatus status = DeviceStatus.Disconnected;
        ConnectedSubState subState = ConnectedSubState.None;

        String errorInfo = null;

        /// <summary>
        /// Capability flags start with no bits set. Each TXT record rebuilds them; the manual
        /// constructor fixes them instead.
        /// </summary>
        TransportProtocols transportProtocols = 0;
        AudioCodecs audioCodecs = 0;
        EncryptionTypes encryptionTypes = 0;
        MetadataTypes metadataTypes = 0;

        /// <summary>
        /// Holds the newest connect thread. After resolving, connect compares itself with this
        /// field and exits if it has been replaced.
        /// </summary>
        Thread connectionThread = null;
        Thread disconnectionThread = null;

        /// <summary>
        /// Is -1 before the first volume send of a session and again after cleanUp.
        /// </summary>
        int totalVolume = -1;

        /// <summary>
        /// Set as the first step of Dispose. connect checks it after each blocking step,
        /// NotifyPropertyChanged goes silent, and reconnects are refused.
        /// </summary>
        bool disposing = false;

        byte[] sendBuffer;
        int receiveBufferLength;
        /// <summary>
        /// Local address of the TCP socket, captured by connectTcpClient; ANNOUNCE builds the
        /// session URI from it.
        /// </summary>
        IPAddress myIPAddress;
        NetworkInterface myNetworkInterface;
        TcpClient tcpClient;
        /// <summary>
        /// Records why the last exchange failed. connect resets it to None at the start of each
        /// attempt, and reconnectIfNetworkError will not retry AuthenticationFailed or
        /// ConversionErr.
        /// </summary>
        PacketResponseErrorEnum packetResponseError;

        /// <summary>
        /// Flags that keep a single volume worker and a single background ping running at a time.
        /// cleanUp clears both so that new workers can start in a later session.
        /// </summary>
        bool volumeUpdateThreadInProgress = false;
        bool pingInProgress = false;
        /// <summary>
        /// recordFailedToggle carries the outcome of a RECORD failure into the next attempt.
        /// disconnectionRequestedFromUL marks a stop the user asked for, which blocks
        /// auto-reconnect until connect clears it.
        /// </summary>
        bool recordFailedToggle = false;
        bool disconnectionRequestedFromUL = false;
        #endregion

        #region Public instance variables
        public List<UInt16> ResendList = null;
        public bool EncryptionNeeded = false;
        int dspDelay = 0;
        private bool updatingVolume = false;
        private object updatingVolumeLock = new object();
        private Timer updatingVolumeTimer = null;
        /// <summary>
        /// While true, connect neither prompts for a password nor shows the firewall message, and
        /// processResponsePacket shows no dialogs. It is cleared whenever Status becomes
        /// Disconnected.
        /// </summary>
        public bool RemoteControlled = false;
        private bool lateResends = false;

        bool isHidden = false;
        #endregion


        #region Constructor(s)
        /// <summary>
        /// For discovered services. Address, port and capability flags stay empty until Resolve
        /// fills them from Bonjour.
        /// </summary>
        public AirplayDevice(string fullName)
        {
            initialSetup(fullName);
        }

        /// <summary>
        /// A manual device has no TXT record, so fixed capabilities are assumed: two channels,
        /// 44100 Hz, 16-bit, ALAC and PCM, TCP and UDP. The encryption flag chooses either RSA with
        /// EncryptionNeeded, or no encryption with a fixed model string. Because Resolve returns at
        /// once for manual devices, the given address and port are used as they are.
        /// </summary>
        public AirplayDevice(string fullName, IPAddress a_ipaddress, UInt16 a_port, Boolean encryption, Boolean a_digestAuth)
        {
            initialSetup(fullName);

            port = a_port;
            ipAddress = a_ipaddress;
            IsManual = true;

            if (encryption == true)
            {
                encryptionTypes |= EncryptionTypes.RSA;
                EncryptionNeeded = true;
            }
            else
            {
                encryptionTypes |= EncryptionTypes.None;
                deviceModel = "AppleTV";
                EncryptionNeeded = false;
            }

            digestAuthentication = a_digestAuth;

            numberOfChannels = 2;
            audioSampleRate = 44100;
            audioSampleSize = 16;
            audioCodecs |= AudioCodecs.ALAC;
            audioCodecs |= AudioCodecs.PCM;
            transportProtocols |= TransportProtocols.TCP;
            transportProtocols |= TransportProtocols.UDP;

        }

        /// <summary>
        /// FullName must be set before the settings lookup, because the lookup uses it as the key.
        /// Restoring Volume goes through the setter, which arms the two-second timer, so
        /// UpdatingVolume is forced back to false right after it. UpdateVolume does nothing yet,
        /// since Status is Disconnected.
        /// </summary>
        private void initialSetup(string fullName)
        {
            // Starts at a fixed far-future value; connect overwrites it with the current time on
            // each attempt.
            this.ConnectionTime = new DateTime(2200, 1, 1);
            FullName = fullName;

            DeviceSettings settings = DeviceSettingsManager.GetSettings(fullName);
            if (settings != null)
            {
                this.Volume = settings.Volume;
                this.UpdatingVolume = false;
                this.AutoConnect = settings.AutoConnect;
                this.DSPDelay = settings.DSPDelay;
                this.IsHidden = settings.IsHidden;

                if (settings.Password != null && settings.Password.Length > 0)
                {
                    this.Password = settings.Password;
                    this.SavePassword = true;
                }
            }

            if (this.DSPDelay != 0)
            {
                LogInfo("DSPDelay is " + this.DSPDelay + " ms");
            }
        }
        #endregion


        #region connect() disconnect() reconnectIfNetworkError() getPasswordFromUser()
        /// <summary>
        /// Runs disconnect on a background thread, so the caller does not block on the TEARDOWN
        /// round-trip. If the thread cannot be created or started, the socket is closed directly
        /// and cleanUp leaves the device Disconnected.
        /// </summary>
        private void startDisconnect()
        {
            try
            {
                this.disconnectionThread = new Thread(disconnect);
                disconnectionThread.Name = FullName + " Disconnection Thread";
                disconnectionThread.IsBackground = true;
                disconnectionThread.Start();
            }
            catch (Exception e)
            {
                this.LogError("Disconnection Failed: " + e.Message);
                SignalSender.SendSignal("Err_UnableToDisconnect_" + e.Message);
                try
                {
                    closeConnection();
                }
                catch (Exception e2)
                {
                    this.LogError("Err_UnableToCloseConnection2_" + e2.Message);
                    SignalSender.SendSignal("Err_UnableToCloseConnection2_" + e2.Message);
                }

                cleanUp();

            }
        }

        /// <summary>
        /// Replacing connectionThread is how a newer attempt supersedes an older one: after
        /// resolving, the older connect sees it is no longer current and returns. Background
        /// threads never keep the process alive.
        /// </summary>
        private void startConnect()
        {
            this.connectionThread = new Thread(this.connect);
            this.connectionThread.Name = this.FullName + " connection thread";
            connectionThread.IsBackground = true;
            connectionThread.Start();
        }

        /// <summary>
        /// Sets up the whole session on the connect thread. After each request it checks disposing,
        /// which means exit quietly, and then Status, which Error marks as failed. A 401 leads to
        /// one retry of that step with an Authorization header; other errors exit through cleanUp
        /// and reconnectIfNetworkError. ConnectingPercent moves in sevenths by integer division:
        /// 200, 300, 400, 500, 600 and 700 over 7 give 28, 42, 57, 71, 85 and 100.
        /// </summary>
        private void connect()
        {
            this.LogInfo("connect - Enter");
            this.ConnectionTime = DateTime.Now;
            this.disconnectionRequestedFromUL = false;

            this.packetResponseError = PacketResponseErrorEnum.None;

            try
            {
                // When a relay exists but has no buffer yet, the device is marked Connected in
                // Standby and registered without opening any socket. An exception from this check
                // is only traced, and the normal path continues.
                if (AudioSource.Instance.Relay != null)
                {
                    if (AudioSource.Instance.Relay.Buffer == null)
                    {
                        this.Status = DeviceStatus.Connected;
                        this.SubState = ConnectedSubState.Standby;
                        AudioSource.Instance.RegisterDevice(this);

                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("AudioDevice, Connect: 872" + e.Message);
            }

            // Resolve device's IP address and port
            if (IsManual == false)
            {
                // Only discovered devices resolve, and only while the address or port is missing.
                // A socket failure in connectTcpClient clears both, so the next attempt resolves
                // afresh.
                if ((ipAddress == null) || (port == 0))
                {
                    Resolve();
                }

                // If different connection thread has taken over, then end this thread (in orderly fashion).
                if (Thread.CurrentThread != connectionThread)
                {
                    return;
                }
            }


            // If while resolving, Output gets delinked, then stop, we don't want to do further stuff
            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            // If while resolving, device becomes hidden, then stop the connection.
            if (IsHidden == true)
            {
                cleanUp();
                this.LogInfo("hidden flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            // Create Tcp Client
            tcpClient = null;

            // Starts the short rolling log empty for this attempt.
            LogQ.ClearAllLog();

            int totalSteps = 7;
            this.ConnectingPercent = 0;
            connectTcpClient();

            this.ConnectingPercent = 100;

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            if (this.Status == DeviceStatus.Error)
            {
                cleanUp();
                reconnectIfNetworkError();
                return;
            }

            // Send OPTIONS
            sendOptionsRequest(false);

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            // A saved password gets one retry without prompting, with an Authorization header
            // built from the realm and nonce that the 401 just supplied.
            if (this.Status == DeviceStatus.Error && authenticationFailed && Password != null && Password.Length > 0)
            {
                authenticationFailed = false;
                Status = DeviceStatus.Connecting;
                this.addAuthenticationHeader = true;
                sendOptionsRequest(false);
                if (disposing == true)
                {
                    cleanUp();
                    this.LogInfo("disposing flag is set");
                    this.LogInfo("connect - Exit");
                    return;
                }
            }


            // Repeats until OPTIONS no longer fails. On each 401 the stored password is dropped
            // and the user is asked on the UI thread, with Dispatcher.Invoke blocking this thread
            // until the dialog closes. A cancelled dialog, or a remote-controlled session where no
            // prompt appears, leaves Password null and ends the attempt without reconnecting. A
            // failure other than 401 exits with a reconnect attempt.
            while (this.Status == DeviceStatus.Error)
            {
                if (authenticationFailed)
                {
                    authenticationFailed = false;
                    Status = DeviceStatus.Connecting;
                    addAuthenticationHeader = true;

                    Password = null;

                    if (this.RemoteControlled == false)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() => getPasswordFromUser()));
                    }

                    if (this.Password != null)
                    {
                        sendOptionsRequest(false);

                        if (disposing == true)
                        {
                            cleanUp();
                            this.LogInfo("disposing flag is set");
                            this.LogInfo("connect - Exit");
                            return;
                        }
                    }
                    else
                    {
                        SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_OptionsFailed1");
                        cleanUp();
                        this.LogInfo("connect - Exit due to error. no password");
                        return;
                    }
                }
                else
                {
                    SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_OptionsFailed2");
                    cleanUp();
                    this.LogInfo("connect - Exit due to error");
                    reconnectIfNetworkError();
                    return;
                }
            }

            this.ConnectingPercent = 200 / totalSteps;

            this.ConnectingPercent = 300 / totalSteps;

            // Send ANNOUNCE
            sendAnnouncePacket();

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            // From ANNOUNCE onwards, a 401 gets exactly one retry that uses the header and the
            // current password. A second failure exits through cleanUp without calling
            // reconnectIfNetworkError.
            if (this.Status == DeviceStatus.Error)
            {
                if (authenticationFailed)
                {
                    this.authenticationFailed = false;
                    this.Status = DeviceStatus.Connecting;
                    addAuthenticationHeader = true;

                    sendAnnouncePacket();

                    if (this.Status == DeviceStatus.Error)
                    {
                        SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_AnnounceFailedPassword");
                        cleanUp();
                        this.LogInfo("connect - Exit due to error");
                        return;
                    }
                }
                else
                {
                    SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_AnnounceFailed");
                    cleanUp();
                    this.LogInfo("connect - Exit due to error");
                    reconnectIfNetworkError();
                    return;
                }
            }

            this.ConnectingPercent = 400 / totalSteps;

            // Send SETUP
            sendSetupRequest();

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            if (this.Status == DeviceStatus.Error)
            {
                if (authenticationFailed)
                {
                    this.authenticationFailed = false;
                    this.Status = DeviceStatus.Connecting;
                    addAuthenticationHeader = true;

                    sendSetupRequest();

                    if (this.Status == DeviceStatus.Error)
                    {
                        SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_SetupFailedPassword");
                        cleanUp();
                        this.LogInfo("connect - Exit due to error");
                        return;
                    }
                }
                else
                {
                    SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_SetupFailed");
                    cleanUp();
                    this.LogInfo("connect - Exit due to error");
                    reconnectIfNetworkError();
                    return;
                }
            }

            this.ConnectingPercent = 500 / totalSteps;

            // Send RECORD
            if (AudioSource.IsInstanceAlive() == false)
            {
                this.LogError("AudioSource is dead, 1093");
                sendRecordRequest(0, 0);
            }
            else
            {
                // RECORD carries the audio source's current sequence number and RTP timestamp, so
                // the receiver starts at the stream's present position. Zeros are sent when no
                // AudioSource is alive.
                sendRecordRequest(AudioSource.Instance.CurrentSeqNum, AudioSource.Instance.RTPTimestamp);
            }

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            if (this.Status == DeviceStatus.Error)
            {
                if (authenticationFailed)
                {
                    this.authenticationFailed = false;
                    this.Status = DeviceStatus.Connecting;
                    addAuthenticationHeader = true;

                    if (AudioSource.IsInstanceAlive() == false)
                    {
                        sendRecordRequest(0, 0);
                    }
                    else
                    {
                        sendRecordRequest(AudioSource.Instance.CurrentSeqNum, AudioSource.Instance.RTPTimestamp);
                    }

                    if (this.Status == DeviceStatus.Error)
                    {
                        SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_RecordFailed1");
                        cleanUp();
                        this.LogInfo("connect - Exit due to error");
                        return;
                    }
                }
                else
                {
                    SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_RecordFailed");

                    // Checks whether a firewall is blocking the stream. It applies when the audio
                    // source is alive, its UDP reception is inactive, and no response error was
                    // recorded. The first such RECORD failure only sets recordFailedToggle. If the
                    // next attempt fails the same way, the user is warned, unless remote
                    // controlled or auto-reconnect is in effect, and the toggle resets. Both
                    // branches still clean up and try to reconnect.
                    if (packetResponseError == PacketResponseErrorEnum.None && AudioSource.IsInstanceAlive() == true && AudioSource.Instance.UDPPacketsReceptionIsActive == false)
                    {
                        if (recordFailedToggle == true)
                        {
                            if (this.RemoteControlled == false)
                            {
                                if (this.AllowReconnect == false || Global.Settings.Default.AutoReconnect == false)
                                {
                                    MessageBox.Show("Whoops! Could not connect to " + this.Name + ". This is most likely due to this computer's firewall blocking RenriLin. Make sure the firewall on this computer allows RenriLin. Please reach out to RenriLin support, and we can help you further.", "RenriLin", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                }
                            }

                            SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_FirewallSuspected");
                            recordFailedToggle = false;
                            cleanUp();
                            this.LogInfo("connect - Exit due to error 2");
                            reconnectIfNetworkError();
                            return;
                        }
                        else
                        {
                            recordFailedToggle = true;
                        }
                    }

                    cleanUp();
                    this.LogInfo("connect - Exit due to error");
                    reconnectIfNetworkError();
                    return;
                }
            }

            // Everything went perfectly fine. Move to streaming state.
            recordFailedToggle = false;
            this.ConnectingPercent = 600 / totalSteps;

            // Snapshots the combined volume and mute, so the first SET_PARAMETER uses current
            // values. The volume worker later compares against these same fields.
            totalVolume = this.Volume * this.DeviceControllerInstance.MasterVolume;
            isTotalMute = this.IsMute || this.DeviceControllerInstance.IsMute;

            // First set the volume so that we dont send audio with volume 100.
            sendSetParamRequest();

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            if (this.Status == DeviceStatus.Error)
            {
                if (authenticationFailed)
                {
                    this.authenticationFailed = false;
                    this.Status = DeviceStatus.Connecting;
                    addAuthenticationHeader = true;

                    sendSetParamRequest();

                    if (this.Status == DeviceStatus.Error)
                    {
                        SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_SendParamFailed1");
                        cleanUp();
                        this.LogInfo("connect - Exit due to error");
                        return;
                    }
                }
                else
                {
                    SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_SendParamFailed");
                    cleanUp();
                    this.LogInfo("connect - Exit due to error");
                    reconnectIfNetworkError();
                    return;
                }
            }

            this.ConnectingPercent = 700 / totalSteps;

            // AllowReconnect becomes true only here, so auto-reconnect applies only to a device
            // that has connected at least once since the last user toggle. If no AudioSource is
            // alive, the device stays Connected and only an error is logged.
            this.Status = DeviceStatus.Connected;
            this.SubState = ConnectedSubState.Streaming;
            this.AllowReconnect = true;

            if (AudioSource.IsInstanceAlive() == true)
            {
                // A refused registration tears the session down without a reconnect attempt.
                if (AudioSource.Instance.RegisterDevice(this) == false)
                {
                    cleanUp();
                    this.LogError("Unable to register");
                    this.LogInfo("connect - Exit");
                    return;
                }
            }
            else
            {
                this.LogError("Audio source instance not alive.");
            }

            if (disposing == true)
            {
                cleanUp();
                this.LogInfo("disposing flag is set");
                this.LogInfo("connect - Exit");
                return;
            }

            SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "ConnectionSuccess_" + this.AudioLatency + "_" + this.EncryptionNeeded);

            this.ConnectingPercent = 0;

            LogInfo("connect - Succesful Exit");
        }

        /// <summary>
        /// Unregisters first, so the audio source stops sending to this device before TEARDOWN goes
        /// out on the still-open socket; cleanUp then closes the socket. cleanUp already ends at
        /// Disconnected, and the final assignment sets that value again, raising the notifications
        /// and resetting the stats once more.
        /// </summary>
        private void disconnect()
        {
            LogInfo("disconnect - Enter");

            Status = DeviceStatus.Disconnecting;

            if (AudioSource.IsInstanceAlive() == true)
            {
                AudioSource.Instance.UnRegisterDevice(this);
            }

            sendTeardownRequest(); 

            cleanUp();

            this.Status = AirplayDevice.DeviceStatus.Disconnected;
            LogInfo("disconnect - Exit");
        }

        /// <summary>
        /// Stops a second reconnect from starting while one is already waiting out its delay.
        /// </summary>
        bool reconnectIfNetworkErrorInProgress = false;

        /// <summary>
        /// Runs on the caller's thread and can block it for three seconds. It proceeds only when
        /// all of these hold: the auto-reconnect setting is on; AllowReconnect is true; no other
        /// reconnect is running; the user did not ask to disconnect; the object is not disposing;
        /// the last error is not an authentication or conversion failure; and Status is
        /// Disconnected both before and after the wait. Callers therefore run cleanUp first. It
        /// then starts a new connect thread.
        /// </summary>
        private void reconnectIfNetworkError()
        {
            if (Global.Settings.Default.AutoReconnect == false)
            {
                return;
            }

            LogInfo("reconnectIfNetworkError - Enter");
            if (AllowReconnect == false)
            {
                LogInfo("reconnectIfNetworkError - not allowed yet");
                return;
            }

            if (reconnectIfNetworkErrorInProgress == true)
            {
                LogInfo("reconnectIfNetworkError is already in Progress");
                return;
            }

            reconnectIfNetworkErrorInProgress = true; 

            if (disconnectionRequestedFromUL == true || disposing == true)
            {
                LogInfo("Reconnect not required as disconnectionRequestedFromUL or disposing.");
                reconnectIfNetworkErrorInProgress = false;
                return;
            }

            if (packetResponseError == PacketResponseErrorEnum.AuthenticationFailed || packetResponseError == PacketResponseErrorEnum.ConversionErr)
            {
                LogInfo("Reconnect not required as it is not a network error.");
                reconnectIfNetworkErrorInProgress = false;
                return;
            }

            if (Status != DeviceStatus.Disconnected)
            {
                LogError("Reconnect cannot be done as state is not disconnected");
                reconnectIfNetworkErrorInProgress = false;
                return;
            }

            Thread.Sleep(3000);
            if (disposing == true || disconnectionRequestedFromUL == true)
            {
                LogInfo("Reconnect avoided.");
                reconnectIfNetworkErrorInProgress = false;
                return;
            }

            if (Status != DeviceStatus.Disconnected)
            {
                LogInfo("Reconnect cannot be done as state is not disconnected 2");
                reconnectIfNetworkErrorInProgress = false;
                return;
            }

            Status = DeviceStatus.Connecting;
            startConnect();

            reconnectIfNetworkErrorInProgress = false;
            LogInfo("reconnectIfNetworkError - Exit");
        }

        /// <summary>
        /// Must run on the UI thread, which is why connect calls it through Dispatcher.Invoke. Only
        /// an OK result sets Password and SavePassword. Cancelling leaves Password null, and
        /// connect takes that as giving up.
        /// </summary>
        private void getPasswordFromUser()
        {
            PasswordDialog dlg = new PasswordDialog(this.Name);
            dlg.Owner = Application.Current.MainWindow;
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                this.Password = dlg.Password;
                this.SavePassword = dlg.SavePassword; 
            }
            // Only because this is the MainWindow, call hide instead of close.
            // closing will close the entire application
            Application.Current.MainWindow.Hide();
        }

        /// <summary>
        /// On success it records the socket's local address for the ANNOUNCE URI and restarts CSeq
        /// at 0, so the first request carries CSeq 1. It also clears digest state from any earlier
        /// session. On a SocketException a discovered device forgets its address and port, while a
        /// manual device keeps them. Every failure sets Status to Error and leaves tcpClient null.
        /// </summary>
        private void connectTcpClient()
        {
            LogInfo("connectTcpClient - Enter");
            if (ipAddress == null || port == 0)
            {
                Status = DeviceStatus.Error;
                LogError("IPAddress or Port is null");
                LogInfo("connectTcpClient - Exit");
                LogQ.Write("IP_OR_PORT_IS_NULL");
                tcpClient = null;
                SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_IPAddOrPortisNull");
                return;
            }

            try
            {
                tcpClient = new TcpClient();
                tcpClient.Connect(ipAddress, port);
                // These 30-second limits bound each blocking write and read in
                // sendPacketAndReceiveResponse. They are set after Connect, so they do not limit
                // the connect call itself. Teardown shortens them.
                tcpClient.SendTimeout = 30000;
                tcpClient.ReceiveTimeout = 30000; 

                // Obtain our IPAddress on the same interface that we connect to the clienton.
                myIPAddress = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Address;
            }
            catch (SocketException se)
            {
                Status = DeviceStatus.Error;
                LogQ.Write("SOCKET_EXCEPTION1");
                SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_ConnectionFailed1");
                LogError("Socket Connection Exception. Code: " + se.ErrorCode);
                closeConnection();

                if (IsManual == false)
                {
                    port = 0;
                    ipAddress = null;
                }

                LogInfo("connectTcpClient - Exit");
                return;
            }// Catch

            catch (System.Exception ee)
            {
                Status = DeviceStatus.Error;
                LogQ.Write("SOCKET_EXCEPTION2");
                SignalSender.SendSignal("Dev_" + FullName.Substring(0, 4) + "_ConnectionFailed2");
                LogError("Error while connecting:" + ee.ToString());
                closeConnection();
                LogInfo("connectTcpClient - Exit");
                return;
            }

            seqNum = 0;

            // ClearLastAuthData
            realm = null;
            nonce = null;
            addAuthenticationHeader = false;
            authenticationFailed = false;

            LogInfo("connectTcpClient - Exit");
        }
        #endregion

        /// <summary>
        /// Differentiates between AirTunes and AirTunesCommon virtual endpoint. 
        /// </summary>
        /// <returns></returns>
        public bool IsOpenSource()
        {
            // Manual devices always return false here, before the model string is looked at. A
            // missing model string counts as open source.
            if (this.IsManual == true)
            {
                return false;
            }
            if (this.deviceModel == null)
            {
                return true;
            }
            else if (deviceModel.ToUpper().Contains("XBMC"))
            {
                return true;
            }
            else if (deviceModel.ToUpper().Contains("KODI"))
            {
                return true;
            }
            else
            {
                
                // RSA with none of the other three scheme bits set, together with a model string
                // containing the tested substring, counts as open source. Any other combination
                // returns false.
                if (((encryptionTypes & EncryptionTypes.RSA) != 0)
                    && ((encryptionTypes & EncryptionTypes.Fairplay) == 0)
                    && ((encryptionTypes & EncryptionTypes.Fairplay_SAP_2_5) == 0)
                    && ((encryptionTypes & EncryptionTypes.MFiSAP) == 0))
                {
                    if (deviceModel.ToUpper().Contains("APPLETV") == true)
                    {
                        Trace.WriteLine("XBMC_DETECTED");
                        return true;
                    }
                }


                return false;
            }
        }



        #region Misc private methods overriding, ToString()
        public override String ToString() {
            return FullName;
        }

        /// <summary>
        /// Name value is of format:
        /// [UID]@Name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool isNameValid(string name)
        {
            // Counts the pieces produced by every '@', so any name with at least one '@' passes;
            // "abc" gives one piece and fails.
            string[] split = name.Split(new char[] { '@' });
            if (split.Length < 2)
            {
                return false;
            }
            else
                return true;
        }

        // Note:
        //  This requires the TxtRecord to be re-populated every time since the txt records might get updated
        // without being removed and re-added.
        // Validates the settings received in the ServiceResolvedEvent parameters and saves the resolved values in local variables
        // Handles irregular and missing values.
        private void populateValuesFromTXTRecord(ITxtRecord record)
        {
            LogInfo("populateValuesFromTXTRecord - Enter ");

            // If record is null, then there is nothing to do here.
            if (record == null)
            {
                LogWarning("TXTRecord is null!");
                SignalSender.SendSignalAsync("TXTRecordsNull");
                LogInfo("populateValuesFromTXTRecord - Exit");

                return;
            }

            String stringValue = null;

            // Have a look at the TXT Record 
            // (just to make sure our assumptions about the records are valid, 
            // because we are going to use them as described even if they are not as expected.)

            stringValue = stringValueOfTXTRecord(record, "ch");
            // The three numeric keys share one pattern. A value that cannot be parsed falls back
            // to the usual default. A parsed value other than that default is kept, but it is
            // reported and logged.
            if (stringValue != null)
            {
                try
                {
                    numberOfChannels = Convert.ToInt32(stringValue);           
                }
                catch
                {
                    this.LogWarning("Unexpected Format of NumberOfChannels");
                    SignalSender.SendSignalAsync("InvalidNumberOFChannels1_" + this.numberOfChannels);
                    numberOfChannels = 2;  // Defaulted to 2.
                }

                if (numberOfChannels != 2)
                {
                    SignalSender.SendSignalAsync("InvalidNumberOFChannels2_" + this.numberOfChannels);
                    LogWarning("Unexpected value of number of channels!"); // 99% gurantee that the value will be 2
                }
            }

            stringValue = stringValueOfTXTRecord(record, "sr");
            if (stringValue != null)
            {
                try
                {
                    audioSampleRate = Convert.ToInt32(stringValue);        
                }
                catch
                {
                    SignalSender.SendSignalAsync("InvalidAudioSampleRate1_" + stringValue);
                    this.LogWarning("Unexpected Format of Audio Sample Rate");
                    audioSampleRate = 44100; // Defaulted to standard original 44100.
                }

                if (audioSampleRate != 44100)
                {
                    SignalSender.SendSignalAsync("InvalidAudioSampleRate2_" + stringValue);
                    this.LogWarning("Sample Rate value is not 44100!!");  // 99% gurantee that the value will be 44100
                }
            }
            
            stringValue = stringValueOfTXTRecord(record, "ss");
            if (stringValue != null)
            {
                try
                {
                    audioSampleSize = Convert.ToInt32(stringValue);       
                }
                catch
                {
                    SignalSender.SendSignalAsync("InvalidAudioSampleSize1_" + stringValue);
                    this.LogWarning("Unexpected Format of Audio Sample Size");
                    audioSampleSize = 16; // Defaulted to standard original 16bit.
                }

                if(audioSampleSize != 16)
                {
                    SignalSender.SendSignalAsync("InvalidAudioSampleSize2_" + stringValue);
                    this.LogWarning("Sample Size value is not 16!!"); // 99% gurantee that the value will be 16
                }
            }

            stringValue = stringValueOfTXTRecord(record, "vs");
            if (stringValue != null)
            {
                this.serverVersion = stringValue;
            }

            // A model string, when present, is stored and reported. Its absence is reported with
            // at most the first seven characters of Name.
            stringValue = stringValueOfTXTRecord(record, "am");
            if (stringValue != null)
            {              
                this.deviceModel = stringValue;
                SignalSender.SendSignal("Dev" + this.FullName.Substring(0, 4) + "_" + deviceModel);

                // The match ignores case. IsAppleTV is only ever set here, never cleared, so a
                // later record without the match leaves it true.
                if (this.deviceModel.ToUpper().Contains("APPLETV") == true)
                {
                    this.IsAppleTV = true;
                }
            }
            else
            {
                if (this.Name.Length > 7)
                {
                    SignalSender.SendSignal("Dev" + this.FullName.Substring(0, 4) + "_null_" + Name.Substring(0, 7));
                }
                else
                {
                    SignalSender.SendSignal("Dev" + this.FullName.Substring(0, 4) + "_null_" + Name);
                }
            }

            // pw and da become false when Convert.ToBoolean rejects the text.
            stringValue = stringValueOfTXTRecord(record, "pw");
            if (stringValue != null)
            {
                try
                {
                    passwordNeeded = Convert.ToBoolean(stringValue);
                }
                catch
                {
                    this.LogWarning("Unexpected Format of Password field in Bonjour TXTRecord");
                    passwordNeeded = false;
                }
            }

            stringValue = stringValueOfTXTRecord(record, "da");
            if (stringValue != null)
            {
                try
                {
                    digestAuthentication = Convert.ToBoolean(stringValue);
                }
                catch
                {
                    this.LogWarning("Unexpected Format of Digest Authentication flag in Bonjour TXTRecord");
                    digestAuthentication = false;
                }
            }
            // Print Audio Codecs
            stringValue = stringValueOfTXTRecord(record, "cn");
            // Each of the four list keys is reset to no flags before parsing, so a missing key
            // means nothing is advertised. Entries are comma-separated numbers; for example,
            // "0,1,2" gives PCM | ALAC | AAC. An entry that fails to parse jumps to the catch
            // block and skips the remaining entries, keeping any bits already set.
            audioCodecs = 0;
            if (stringValue != null)
            {
                string[] splitString = null;
                try
                {
                    splitString = stringValue.Split(new char[] {','});
                    foreach (string str in splitString)
                    {
                        int val = Convert.ToInt32(str);
                        if (val == 0)
                        {
                            audioCodecs |= AudioCodecs.PCM;
                        }
                        else if (val == 1)
                        {
                            audioCodecs |= AudioCodecs.ALAC;
                        }
                        else if (val == 2)
                        {
                            audioCodecs |= AudioCodecs.AAC;
                        }
                        else if (val == 3)
                        {
                            audioCodecs |= AudioCodecs.AAC_ELD;
                        }
                        else
                        {
                            LogWarning("Unexpected Codec ID: " + val);
                            SignalSender.SendSignalAsync("UnexpectedAudioCodec1_" + stringValue);
                        }
                    }

                    if ((audioCodecs & AudioCodecs.PCM) == 0)
                    {
                        if ((audioCodecs & AudioCodecs.ALAC) == 0)
                        {
                            LogWarning("Device does not support PCM and ALAC");
                            SignalSender.SendSignalAsync("UnexpectedAudioCodec2_" + stringValue);
                        }
                    }
                }
                catch
                {
                    this.LogWarning("Unexpected Format of Codecs field in Bonjour TXTRecord");
                    SignalSender.SendSignalAsync("InvalidCodecInfo_" + stringValue);
                }
            }


            stringValue = stringValueOfTXTRecord(record, "et");
            // Example: "0,1" gives None | RSA, which selectedEncryption later resolves to RSA, so
            // EncryptionNeeded becomes true. Id 2 has no mapping and is reported as unexpected.
            encryptionTypes = 0;
            if (stringValue != null)
            {
                string[] splitString = null;
                try
                {
                    splitString = stringValue.Split(new char[] { ',' });
                    foreach (string str in splitString)
                    {
                        int val = Convert.ToInt32(str);
                        if (val == 0)
                        {
                            encryptionTypes |= EncryptionTypes.None;
                        }
                        else if (val == 1)
                        {
                            encryptionTypes |= EncryptionTypes.RSA;
                        }
                        else if (val == 3)
                        {
                            encryptionTypes |= EncryptionTypes.Fairplay;
                        }
                        else if (val == 4)
                        {
                            encryptionTypes |= EncryptionTypes.MFiSAP;
                        }
                        else if (val == 5)
                        {
                            encryptionTypes |= EncryptionTypes.Fairplay_SAP_2_5;
                        }
                        else
                        {
                            LogWarning("Unexpected Encryption Type ID: " + val);
                            SignalSender.SendSignalAsync("InvalidEncryptionType1_" + val + "_" + stringValue);
                        }
                    }


                    if ((encryptionTypes & EncryptionTypes.None) == 0)
                    {
                        if ((encryptionTypes & EncryptionTypes.RSA) == 0)
                        {
                            LogWarning("Device does not support RSA or No Encryption Streaming!");
                            SignalSender.SendSignalAsync("InvalidEncryptionType2" + stringValue);
                        }
                    }
                } //try
                catch
                {
                    this.LogWarning("Unexpected Format of Encryption Types field in Bonjour TXTRecord");
                    SignalSender.SendSignalAsync("InvalidEncryptionType3");
                }//catch
            }//if !=null

            // Print Transport Protocols
            stringValue = stringValueOfTXTRecord(record, "tp");
            // Names are compared without regard to case, so "udp,TCP" gives UDP | TCP. A list
            // without UDP is kept but reported.
            transportProtocols = 0;
            if (stringValue != null)
            {
                string[] splitString = null;
                try
                {
                    splitString = stringValue.Split(new char[] { ',' });
                    foreach (string str in splitString)
                    {
                        if (str.ToUpper().CompareTo("UDP") == 0)
                        {
                            transportProtocols |= TransportProtocols.UDP;
                        }
                        else if (str.ToUpper().CompareTo("TCP") == 0)
                        {
                            transportProtocols |= TransportProtocols.TCP;
                        }
                        else
                        {
                            LogWarning("Unexpected Transport Protocol" + str);
                            SignalSender.SendSignalAsync("UnexpectedTransportPro1_" + stringValue);
                        }
                    }

                    if ((transportProtocols & TransportProtocols.UDP) == 0)
                    {
                        LogWarning("Device does not support UDP Encryption type");
                        SignalSender.SendSignalAsync("UnexpectedTransportPro2_" + stringValue);
                    }
                }
                catch
                {
                    this.LogWarning("Unexpected Format of Transport Protocol field in Bonjour TXTRecord");
                    SignalSender.SendSignalAsync("UnexpectedTransportPro3_" + stringValue);
                }
            }

            stringValue = stringValueOfTXTRecord(record, "md");
            // Ids 0, 1 and 2 map to text, artwork and progress. Unknown ids are only logged, and a
            // parse failure keeps the bits already set.
            metadataTypes = 0;
            if (stringValue != null)
            {
                string[] splitString = null;
                try
                {
                    splitString = stringValue.Split(new char[] { ',' });
                    foreach (string str in splitString)
                    {
                        int val = Convert.ToInt32(str);
                        if (val == 0)
                        {
                            metadataTypes |= MetadataTypes.text;
                        }
                        else if (val == 1)
                        {
                            metadataTypes |= MetadataTypes.artwork;
                        }
                        else if (val == 2)
                        {
                            metadataTypes |= MetadataTypes.progress;
                        }
                        else
                        {
                            LogWarning("Unexpected Metadata Type ID: " + val);
                        }
                    }
                }
                catch
                {
                    this.LogWarning("Unexpected Format of Metadata type field in Bonjour TXTRecord");
                }
            }

            LogInfo("populateValuesFromTXTRecord - Exit");
        }

        #region Utility Functions

        /// <summary>
        /// Maps a percentage linearly onto -30..0. Zero gives MuteVolume and 100 gives -0.001; for
        /// example, 35 gives -30 × 65 / 100 = -19.5. Inputs outside 0..100 are not clamped.
        /// </summary>
        private double percentToDB(double percent)
        {
            if (percent == 0)
            {
                return MuteVolume;
            }

            if (percent == 100)
            {
                return -0.001;
            }

            double db = (double)(-30.0 * (((100.0 - (double)percent)) / 100.0));
            return (double)db;
        }

        /// <summary>
        /// An absent key gives null, which every caller treats as not advertised.
        /// </summary>
        private String stringValueOfTXTRecord(ITxtRecord record, String key)
        {
            TxtRecordItem item = record[key];
            if (item == null)
            {
                return null;
            }

            return item.ValueString;
        }


        /// <summary>
        /// Silent once disposing is set. Otherwise the event is raised synchronously on the calling
        /// thread, which here is often a background thread.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (this.disposing == true)
            {
                return;
            }

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Returns true when RSA is advertised and the model is either missing or lacks the
        /// substring tested here. A manual device built with encryption has no model, so it returns
        /// true.
        /// </summary>
        public bool IsShairPort()
        {
            if ((encryptionTypes & EncryptionTypes.RSA) != 0)
            {
                if (deviceModel == null || deviceModel.ToUpper().Contains("AIRPORT") == false)
                {
                    Trace.WriteLine("Shairport Connected. Overriding encryption choice. ");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// RSA wins whenever it is advertised, and no encryption comes next. With neither bit set,
        /// for example only MFiSAP, an error is logged and None is returned, so EncryptionNeeded
        /// ends up false.
        /// </summary>
        private EncryptionTypes selectedEncryption()
        {
            if ((encryptionTypes & EncryptionTypes.RSA) != 0)
            {
                return EncryptionTypes.RSA;
            }
            else if ((encryptionTypes & EncryptionTypes.None) != 0)
            {
                LogInfo("Encryption Type is None");
                return EncryptionTypes.None;
            }
            else if ((encryptionTypes & EncryptionTypes.RSA) != 0)
            {
                LogInfo("Encryption Type is RSA");
                return EncryptionTypes.RSA;
            }

            LogError("Unsupported Encryption Type. Defaulting to None.");
            return EncryptionTypes.None;
        }
        #endregion

        #region Command Functions

        /// <summary>
        /// Acts as a state machine on Status. Connecting aborts the attempt, Disconnecting is
        /// ignored, Connected disconnects, and Disconnected or Error starts a new connect.
        /// </summary>
        private void connectToggle()
        {
            LogInfo("ConnectToggle - Enter");
            LogInfo("Device Status: " + Status.ToString());

            LogQ.ClearAllLog();

            // Stops a connect in progress. Marking the request as the user's blocks
            // auto-reconnect. Resolution is aborted if it is running, and the socket is closed;
            // the connect thread then fails at its next request and cleans up.
            if (Status == DeviceStatus.Connecting)
            {
                disconnectionRequestedFromUL = true;
                try
                {
                    if (Resolving)
                    {
                        StopResolving();
                        this.Status = DeviceStatus.Disconnected;
                    }

                    closeConnection(); 

                }
                catch (Exception e)
                {
                    LogError("Err_UnableToCloseConnection_" + e.Message);
                    SignalSender.SendSignal("Err_UnableToCloseConnection_" + e.Message);
                }
                LogInfo("ConnectToggle - Exit. Connection Closed.");
            }
            else if (Status == DeviceStatus.Disconnecting)
            {
                LogInfo("ConnectToggle - Exit. Nothing as Disconnecting.");
                return;
            }
            else if (Status == DeviceStatus.Connected)
            {
                // This call happens when user asks the device to disconnect.
                LogInfo("Disconnection is requested. ");
                disconnectionRequestedFromUL = true; 
                // Standby holds no socket, so disconnecting is purely local: cleanUp, unregister,
                // Disconnected. No TEARDOWN is sent.
                if (this.SubState == ConnectedSubState.Standby)
                {
                    cleanUp();

                    if (AudioSource.IsInstanceAlive() == true)
                    {
                        AudioSource.Instance.UnRegisterDevice(this);
                    }

                    Status = DeviceStatus.Disconnected;
                    LogInfo("ConnectToggle - Exit via ConnectedSubState.Standby");
                    return;
                }
                this.Status = DeviceStatus.Disconnecting;
                startDisconnect();
                LogInfo("ConnectToggle - Exit after launching Disconnection thread");
            }
            else
            {
                // AllowReconnect stays false until this new connect succeeds, so a device that
                // never connects is not retried automatically.
                this.Status = DeviceStatus.Connecting;
                AllowReconnect = false;
                startConnect();

                LogInfo("ConnectToggle - Exit");
            }
        }
        private bool canConnect()
        {
            return true;
        }


        private bool canMute()
        {
            return true;
        }

        private void muteToggle()
        {
            if (this.IsMute)
            {
                this.IsMute = false;
            }
            else
            {
                this.IsMute = true;
            }
            UpdateVolume();
        }
        #endregion

        #region Resolve, serviceResolved, showDetails

        private bool _resolving = false;

        /// <summary>
        /// Called synchronously from Resolve on the connect thread. It takes the first address in
        /// HostEntry, which is IPv4 because Resolve asks for it. It also takes the port and TXT
        /// record, rebuilds the capability flags, and sets EncryptionNeeded from
        /// selectedEncryption.
        /// </summary>
        public void bonjour_ServiceResolved(Object o, ServiceResolvedEventArgs args)
        {
            // Stop resolving
            LogInfo("bonjour_ServiceResolved - Enter");

            // Save the resolved values
            IResolvableService service = o as IResolvableService;
            ipAddress = service.HostEntry.AddressList[0];

            LogInfo("IP Address resolved to: " + ipAddress); 
            port = (UInt16)service.Port;
            deviceDetailsRecord = service.TxtRecord;
            logTXTRecord(service.TxtRecord);
            populateValuesFromTXTRecord(deviceDetailsRecord);

            LogInfo("bonjour_ServiceResolved - Exit");

            if (selectedEncryption() == EncryptionTypes.None)
            {
                this.EncryptionNeeded = false;
            }
            else
            {
                this.EncryptionNeeded = true;
            }

            // If while resolving, Output gets delinked, then stop, we don't want to do further stuff
            if (disposing == true)
            {
                return;
            }

            // If the thread exists, but in a different state, it's better to wait
            if (connectionThread != null)
            {
                if (connectionThread.IsAlive == true)
                {
                    // nothing to do. Wait!
                    return;
                }
            }

        }

        /// <summary>
        /// Writes the record to the trace as key=value pairs joined by ", " inside brackets, for
        /// example ", TXT Record = [ch=2, sr=44100]". An empty or null record writes a blank line.
        /// </summary>
        private void logTXTRecord(ITxtRecord record)
        {
            int count = (record != null) ? record.Count : 0;
            if (count > 0)
            {
                this.LogInfo(" ");
                Trace.Write(", TXT Record = [");
                for (int i = 0, n = record.Count; i < n; i++)
                {
                    TxtRecordItem item = record.GetItemAt(i);
                    Trace.Write(item.Key + "=" + item.ValueString);

                    if (i < n - 1)
                    {
                        Trace.Write(", ");
                    }
                }
                Trace.WriteLine("]");
            }
            else
            {
                Trace.WriteLine("");
            }
        }

        /// <summary>
        /// Blocks the connect thread until the browse service resolves, and its Resolved handler
        /// runs inline. Any exception is logged and leaves the address as it was, and
        /// connectTcpClient then reports the missing address or port.
        /// </summary>
        private void Resolve()
        {
            if (IsManual == true)
            {
                return;
            }
            Resolving = true;

            BrowseService browseServiceForResolving = null;

            try
            {
                browseServiceForResolving = new BrowseService(FullName, Domain, ServiceType);
                browseServiceForResolving.AddressProtocol = AddressProtocol.IPv4;
                browseServiceForResolving.Resolved += new ServiceResolvedEventHandler(bonjour_ServiceResolved);

                long delayInMilliSeconds = 7000;	//7 Seconds. Apple TV takes 5.5 sec to 6.7 sectype
                // If resolution hangs, this timer runs CancelResolveAndCleanUp on a pool thread.
                // It is stopped and disposed as soon as Resolve returns.
                Timer timerDelayResolving = new Timer(this.CancelResolveAndCleanUp, null, delayInMilliSeconds, -1);

                browseServiceForResolving.Resolve();   // Synchrnous // Sends events to events delegates, NOT to ThreadPool

                timerDelayResolving.Change(Timeout.Infinite, Timeout.Infinite);
                timerDelayResolving.Dispose();


                NotifyPropertyChanged("Port");
                NotifyPropertyChanged("IPAddressStr");
            }
            catch (Exception e)
            {
                this.LogError("Reresolve failed!" + e.Message);
            }

            Resolving = false;

        }


        /// <summary>
        /// Acts only while still resolving for a Connecting device. It aborts the connection thread
        /// through StopResolving, cleans up to Disconnected, and tries a reconnect unless
        /// disposing.
        /// </summary>
        private void CancelResolveAndCleanUp(Object stateInfo)
        {
            if (Resolving == true && Status == DeviceStatus.Connecting)
            {
                this.LogInfo("CancelResolveAndCleanUp - Enter");
                StopResolving();
                cleanUp();
                if (disposing == false)
                {
                    reconnectIfNetworkError();
                }
            }
        }

        public bool Resolving { 
            get { 
                return _resolving; 
            } 
            set {
                _resolving = value;
                NotifyPropertyChanged("Resolving");
            }
        }

        /// <summary>
        /// Aborts the connection thread only while Resolving, swallowing any exception from the
        /// abort. connectionThread is cleared in every case, so a connect thread that survives sees
        /// it is no longer current and exits after resolution.
        /// </summary>
        public void StopResolving()
        {
            try
            {
                if (Resolving == true)
                {
                    if (connectionThread.IsAlive == true)
                    {
                        connectionThread.Abort();
                    }
                    connectionThread = null;
                }
            }
            catch { }

            connectionThread = null;
            
            Resolving = false;
        }


        #endregion

        #region Dispose

        /// <summary>
        /// Builds a new settings record from current values. Password is included only when
        /// SavePassword is true; otherwise the record is saved without one.
        /// </summary>
        public void SaveSettings()
        {
            if (this.SavePassword == true)
            {
                DeviceSettingsManager.SaveSettings(new DeviceSettings() { Volume = this.Volume, FullName = this.FullName, Name = this.Name, AutoConnect = this.AutoConnect, DSPDelay = this.DSPDelay, IsHidden = this.IsHidden, Password = this.Password });
            }
            else
            {
                DeviceSettingsManager.SaveSettings(new DeviceSettings() { Volume = this.Volume, FullName = this.FullName, Name = this.Name, AutoConnect = this.AutoConnect, DSPDelay = this.DSPDelay, IsHidden = this.IsHidden });
            }
        }

        /// <summary>
        /// disposing is set before anything else, so the connect thread exits at its next check,
        /// PropertyChanged goes silent and no reconnect starts. The rest depends on Status. A
        /// Connecting thread gets five seconds and is then aborted. A streaming device gets a
        /// disconnect thread and up to two seconds. Standby sends no teardown. Disconnecting waits
        /// with no limit. Error is cleaned up, and Disconnected needs nothing.
        /// </summary>
        public void Dispose()
        {
            LogInfo("Disposing.. Device Status is: " + Status.ToString());
            disposing = true;

            SaveSettings();

            if (Status == DeviceStatus.Connecting)
            {
                if (connectionThread != null)
                {
                    if (connectionThread.IsAlive == true)
                    {
                        connectionThread.Join(5000);
                        if (connectionThread != null && connectionThread.IsAlive == true)
                        {
                            connectionThread.Abort();
                        }
                        connectionThread = null;
                    }
                }
            }
            else if (Status == DeviceStatus.Connected)
            {
                if (this.SubState != ConnectedSubState.Standby)
                {
                    startDisconnect();
                }
                try
                {
                    if (disconnectionThread != null && disconnectionThread.IsAlive == true)
                        disconnectionThread.Join(2000);
                }
                catch (Exception e)
                {
                    LogInfo(e.ToString());
                }
            }
            else if (Status == DeviceStatus.Disconnecting)
            {
                if (disconnectionThread != null && disconnectionThread.IsAlive == true)
                    disconnectionThread.Join();
            }
            else if (Status == DeviceStatus.Error)
            {
                cleanUp();
            }

            LogInfo("Disposed.");
        }
        #endregion

        #region CleanUp, CloseConnection, StandBy, Resume
        /// <summary>
        /// Any exception from Close is logged, and tcpClient is nulled whenever it was set, so
        /// repeated calls are harmless.
        /// </summary>
        private void closeConnection()
        {
            LogInfo("CloseConnection Enter");
            if (this.tcpClient != null)
            {
                try
                {
                    this.tcpClient.Close();
                }
                catch (Exception e)
                {
                    LogError(e.ToString());
                }
                this.tcpClient = null;
            }
            LogInfo("CloseConnection Exit");
        }

        /// <summary>
        /// Returns the device to a blank Disconnected state. The order is Disconnecting, unregister
        /// from the audio source, close the socket, then clear mute, latency, status, resolving,
        /// the volume snapshot, digest state and the three endpoints. Each Status and SubState
        /// assignment raises notifications and resets the stats.
        /// </summary>
        private void cleanUp()
        {
            LogInfo("Clean Up Enter");
            Status = DeviceStatus.Disconnecting;

            if (AudioSource.IsInstanceAlive() == true)
            {
                AudioSource.Instance.UnRegisterDevice(this);
            }

            closeConnection();

            this.IsMute = false;
            this.audioLatency = 0;

            Status = DeviceStatus.Disconnected;
            SubState = ConnectedSubState.None;

            Resolving = false;
            totalVolume = -1;

            addAuthenticationHeader = false;
            authenticationFailed = false;
            realm = "";
            nonce = "";

            controlEndpoint = null;
            timingEndpoint = null;
            audioEndpoint = null;

            // Clearing these flags lets later UpdateVolume and ping calls start fresh workers,
            // even if an old worker was cut short.
            volumeUpdateThreadInProgress = false;
            pingInProgress = false;

            LogInfo("Clean Up Exit");
        }

        /// <summary>
        /// Valid only while streaming. The device is unregistered and marked Standby at once; the
        /// TEARDOWN and the socket close happen later on a pool thread.
        /// </summary>
        public void Standby()
        {
            LogInfo("Entering - Standby function");
            if (Status != DeviceStatus.Connected || SubState != ConnectedSubState.Streaming)
            {
                LogWarning("Invalid State to Standby");
                return;
            }

            if (AudioSource.IsInstanceAlive() == true)
            {
                AudioSource.Instance.UnRegisterDevice(this);
            }

            SubState = ConnectedSubState.Standby;

            ThreadPool.QueueUserWorkItem(o => standByThreadEntry());
        }

        /// <summary>
        /// A failed teardown cleans up fully. After a successful one, the socket and endpoints are
        /// dropped but Status stays Connected, and the device is registered again in Standby, the
        /// state in which connectToggle and Dispose disconnect without network traffic.
        /// </summary>
        private void standByThreadEntry()
        {
            LogInfo("Standby Thread Entry Start");
            sendTeardownRequest();

            if (Status == DeviceStatus.Error)
            {
                SignalSender.SendSignalAsync("StandbySendTearDownErr");
                cleanUp();
                return;
            }

            if (Status == DeviceStatus.Connected)
            {
                if (this.tcpClient != null)
                {
                    try
                    {
                        this.tcpClient.Close();
                    }
                    catch (Exception e)
                    {
                        LogError(e.ToString());
                    }
                    tcpClient = null;
                }

                controlEndpoint = null;
                timingEndpoint = null;
                audioEndpoint = null;

                SubState = ConnectedSubState.Standby;

                if (AudioSource.IsInstanceAlive() == true)
                {
                    AudioSource.Instance.RegisterDevice(this);
                }

                SubState = ConnectedSubState.Standby;
            }

            LogInfo("Standby Thread Entry Exit");
        }


        /// <summary>
        /// Valid only from Connected with Standby. It unregisters the device and runs the full
        /// connect sequence again on a new thread, which opens a fresh socket and registers again
        /// on success.
        /// </summary>
        public void Resume()
        {
            LogInfo("Resume function Enter");
            if (Status != DeviceStatus.Connected || SubState != ConnectedSubState.Standby)
            {
                LogWarning("Invalid State to Resume");
                return;
            }

            if (AudioSource.IsInstanceAlive() == true)
            {
                AudioSource.Instance.UnRegisterDevice(this);
            }

            Status = DeviceStatus.Connecting;
            SubState = ConnectedSubState.None;

            startConnect();

            LogInfo("Resume function Exit");
        }
        #endregion 

        #region AirTunes Protocol
        /// <summary>
        /// CSeq counter. Each request increments it before sending, and connectTcpClient resets it
        /// to 0 for every connection.
        /// </summary>
        int seqNum = 0;

        /// <summary>
        /// Holds one response; no more than 1000 bytes are read per request.
        /// </summary>
        byte[] receiveBuffer = new byte[1000];
        String responsePacket = "";

        // Stuff that gets sent in each packet
        bool flushing = false;

        /// <summary>
        /// The request target shared by every request builder and by authenticationValue. OPTIONS
        /// sets it to "*", and ANNOUNCE sets the session URI built from the local address.
        /// </summary>
        string rtspUri = "";
        string rtspUriResourceId = "3121287335";

        string sessionID = "";


        // Information that needs to be set
        IPEndPoint controlEndpoint = null;
        /// <summary>
        /// The three receiver endpoints are set from the SETUP response and cleared by cleanUp and
        /// by standby.
        /// </summary>
        IPEndPoint audioEndpoint = null;
        IPEndPoint timingEndpoint = null;

        public IPEndPoint ControlEndpoint
        {
            get { return controlEndpoint; }
        }

        public IPEndPoint AudioEndpoint
        {
            get { return audioEndpoint; }
        }

        public IPEndPoint TimingEndpoint
        {
            get { return timingEndpoint; }
        }

        /// <summary>
        /// These four identity values go unchanged into the headers of every request.
        /// </summary>
        string userAgent = "RenriLin/1.0 (Windows)";
        string clientInstance = "56B6CB929BB20486"; // Apple TV generated this number from where?
        string dacpId = "56B6CB929BB20486";
        string activeRemote = "4194846275"; // Apple TV seeded this number from where?

        /// <summary>
        /// Serializes whole request and response exchanges. connect, ping, volume, flush and
        /// teardown can run on different threads, but they share one TCP stream, the CSeq counter,
        /// rtspUri and the receive buffer.
        /// </summary>
        readonly Object transactionLock = new Object();
        String unknownResponseStr = "";
        #region LogQ
        /// <summary>
        /// Created on first access and reused for the life of the device.
        /// </summary>
        public LogQClass LogQ
        {
            get
            {
                if (logQ != null)
                    return logQ;
                else
                {
                    logQ = new LogQClass();
                    return logQ; 
                }
            }
        }


        /// <summary>
        /// Keeps the 10 most recent entries, each with a timestamp prefix, so the 11th write drops
        /// the oldest. Writes, clears and reads share one lock.
        /// </summary>
        public class LogQClass
        {
            List<String> logs = null;
            int length = 10;
            object addLock = new object();

            public LogQClass()
            {
                logs = new List<String>();
            }

            public void Write(String a_log)
            {
                Add(a_log);
            }

            private void Add(String a_log)
            {
                lock (addLock)
                {
                    if (logs.Count == length) //max nums
                    {
                        logs.RemoveAt(0);
                    }
                    logs.Add("[" + DateTime.Now.ToString("yyyyMMddHHmmss") + "]" + a_log);
                }
            }

            public void ClearAllLog()
            {
                if (logs == null) return; 
                lock (addLock)
                {
                    logs.Clear();
                }
            }

            public String GetAllLog()
            {
                StringWriter output = new StringWriter();

                lock (addLock)
                {
                    foreach (String log in logs)
                    {
                        output.WriteLine(log); 
                    }
                }

                return output.ToString();
            }
        }
        private LogQClass logQ = null;
        #endregion
        #region rtsp Commands
        /// <summary>
        /// During a real connect with EncryptionNeeded, a fresh challenge is sent and the device's
        /// answer is checked through the Crypto helpers; pings skip both steps. A generated
        /// challenge whose length is not 22 sets Error without sending anything. The outcome is
        /// reported only through Status.
        /// </summary>
        private void sendOptionsRequest(bool justPing)
        {
            lock (transactionLock)
            {

                StringBuilder messageWriter = new StringBuilder("");
                string responsePacket = "";
                string appleChallenge = null;

                // Generate and encode a challenge
                if (this.EncryptionNeeded == true)
                {
                    if (justPing == false)
                    {
                        appleChallenge = Crypto.GenerateAppleChallenge();

                        if (appleChallenge.Length != 22)
                        {
                            LogError("Error generating Apple Challenge");
                            this.Status = DeviceStatus.Error;
                            return;
                        }
                    }
                }

                rtspUri = "*";
                seqNum++;

                messageWriter.Append("OPTIONS " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");

                if (this.addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("OPTIONS") + "\r\n");
                }

                if (appleChallenge != null)
                {
                    messageWriter.Append("Apple-Challenge: " + appleChallenge + "\r\n");
                }

                messageWriter.Append("\r\n");

                #region Send the packet
                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());
                #endregion

                processResponsePacket(responsePacket);

                if (Status == DeviceStatus.Error)
                {
                    // No need to log coz the frameworks would have already logged it
                    return;
                }


                // The answer header is read from the same response that processResponsePacket
                // accepted. A missing header gives "", which is passed to the check as it is.
                if (this.EncryptionNeeded == true)
                {
                    if (justPing == false)
                    {
                        string appleResponse = getValueOfHeader("Apple-Response", responsePacket);

                        if (!Crypto.VerifyAppleResponse(appleChallenge, appleResponse))
                        {
                            LogError("Invalid appleResponse");
                            LogQ.Write("ENCRYPTION_ERROR");
                            Status = DeviceStatus.Error;
                            SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "OPT_INV_AR");
                            return;
                        }
                    }
                }
            }//Lock
        }

        /// <summary>
        /// Maps a response onto Status and packetResponseError. OK leaves Status untouched. A 401
        /// stores realm and nonce for connect's retry. Responses 453 and 503 both record
        /// DeviceIsBusy; any other code records InvalidResponse. A null packet means the socket
        /// step failed, and that step has already set packetResponseError.
        /// </summary>
        private void processResponsePacket(string responsePacket)
        {
            if (responsePacket == null)
            {
                LogError("NO Response.");
                Status = DeviceStatus.Error;
                LogQ.Write("NO_RESPONSE");
                return;
            }

            ResponseCode responseCode = getResponseCode(responsePacket);

            if (responseCode == ResponseCode.OK)
            {
                // Response is OK. 
                return;
            }
            else if (responseCode == ResponseCode.UNAUTHORIZED)
            {
                // The challenge header is parsed by findValueOf, so a header such as 'Digest
                // realm="abc", nonce="1234"' gives realm "abc" and nonce "1234".
                String authString = findValueOfHeader("WWW-Authenticate", responsePacket);
                realm = findValueOf("realm", authString);
                nonce = findValueOf("nonce", authString);
                authenticationFailed = true;
                this.packetResponseError = PacketResponseErrorEnum.AuthenticationFailed;
                Status = DeviceStatus.Error;
                LogQ.Write("AUTH_FAILED");

                SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "AUTH_FAIL");
            }
            else if (responseCode == ResponseCode.BUSY)
            {
                errorInfo = "453: Receiver is busy with another stream";
                LogError(errorInfo);
                Status = DeviceStatus.Error;
                this.packetResponseError = PacketResponseErrorEnum.DeviceIsBusy;

                LogQ.Write("BUSY");


                // A dialog is posted with BeginInvoke, so it never blocks the connect thread. It
                // appears only when not disposing, not remote controlled, and auto-reconnect is
                // not in effect for this device.
                if (disposing == false)
                {
                    if (this.RemoteControlled == false)
                    {
                        if (this.AllowReconnect == false || Global.Settings.Default.AutoReconnect == false)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() => new DeviceBusyDialog(this.Name).ShowDialog()));
                        }
                        else
                        {
                            LogInfo("BusySaved.");
                        }
                    }
                }
            }
            else if (responseCode == ResponseCode.SERVICE_UNAVAILABLE)
            {
                errorInfo = "503: Receiver response: Service Unavailable";
                LogError(errorInfo);
                Status = DeviceStatus.Error;
                this.packetResponseError = PacketResponseErrorEnum.DeviceIsBusy;
                LogQ.Write("SERVICE_UNAVAILABLE");


                if (disposing == false)
                {
                    if (this.RemoteControlled == false)
                    {
                        if (this.AllowReconnect == false || Global.Settings.Default.AutoReconnect == false)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(this.Name + " : Service Unavailable.", "RenriLin", MessageBoxButton.OK, MessageBoxImage.Information)));
                        }
                    }
                }
            }
            else
            {
                LogError("Error in Response to Options");
                Status = DeviceStatus.Error;
                this.packetResponseError = PacketResponseErrorEnum.InvalidResponse;
                LogQ.Write("INVALID_RESPONSE");

                SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "ERR_" + responsePacket);
            }
        }

        /// <summary>
        /// Splits on commas when the string has any, otherwise on spaces. Each piece is matched by
        /// a substring test on the part before its first '='; the last match wins and its quotes
        /// are trimmed, so a value such as a padded base64 nonce keeps its own '='.
        /// Example: 'Digest realm="abc", nonce="1234"' splits into 'Digest realm="abc"' and '
        /// nonce="1234"', giving "abc" for realm and "1234" for nonce. A missing key gives "".
        /// </summary>
        private string findValueOf(string key, string authString)
        {
            if (key == null || authString == null)
            {
                return "";
            }

            char splitchar = ' ';
            if (authString.Contains(','))
            {
                splitchar = ',';
            }
            else
            {
                splitchar = ' ';
            }

            string[] kvList = authString.Split(splitchar);

            string value = "";

            foreach (string kv in kvList)
            {
                string[] kvARR = kv.Split(new char[] { '=' }, 2);
                if (kvARR[0].Contains(key))
                {
                    value = kvARR[1].Trim(new char[] { '"' });
                }
            }

            return value;
        }

        /// <summary>
        /// The regex is anchored at any line start because of Multiline, matches "Name: value", and
        /// captures the rest of that line. In .NET '.' also matches '\r', so the trailing '\r' is
        /// trimmed. A missing header gives "" because a failed match has empty groups.
        /// </summary>
        private string findValueOfHeader(string header, string packet)
        {
            Regex headerRegex = new Regex(@"(^" + header + ": )(.+)", RegexOptions.Multiline);
            Match headerMatch = headerRegex.Match(packet);

            return headerMatch.Groups[2].ToString().Trim(new char[] { '\r' });
        }

        /// <summary>
        /// Sends an SDP body that describes one AppleLossless audio stream, with the receiver's
        /// address in the origin and connection lines. The URI uses the local address from
        /// connectTcpClient, so ANNOUNCE must follow a successful TCP connect.
        /// </summary>
        private void sendAnnouncePacket()
        {
            lock (transactionLock)
            {
                string sdp;
                string configuration = "96 352 0 16 40 10 14 2 255 0 0 44100";
                // Content-Length further down counts characters, which equals bytes because the
                // packet is encoded as ASCII.
                rtspUri = "rtsp://" + myIPAddress.ToString() + "/" + rtspUriResourceId;

                // To build the SDP (session description protocol) body
                StringBuilder messageWriter = new StringBuilder("");
                StringBuilder sdpMsgWriter = new StringBuilder("");

                sdpMsgWriter.Append("v=0\r\n");
                sdpMsgWriter.Append("o=iTunes " + rtspUriResourceId + " 0 IN IP4 " + ipAddress + "\r\n");
                sdpMsgWriter.Append("s=iTunes\r\n");
                sdpMsgWriter.Append("c=IN IP4 " + ipAddress + "\r\n");
                sdpMsgWriter.Append("t=0 0\r\n");
                sdpMsgWriter.Append("m=audio 0 RTP/AVP 96\r\n"); //this says 96 twice in shairport
                sdpMsgWriter.Append("a=rtpmap:96 AppleLossless\r\n");
                sdpMsgWriter.Append("a=fmtp:" + configuration + "\r\n");

                // With encryption, the rsaaeskey and aesiv attributes come from
                // AudioSource.CryptoInfo, so an AudioSource instance must exist at this point.
                if (this.EncryptionNeeded == true)
                {
                    sdpMsgWriter.Append("a=rsaaeskey:" + AudioSource.Instance.CryptoInfo.RSAAES_Str + "\r\n");
                    sdpMsgWriter.Append("a=aesiv:" + AudioSource.Instance.CryptoInfo.IV_Str + "\r\n");
                }

                sdpMsgWriter.Append("\r\n");

                sdp = sdpMsgWriter.ToString();

                seqNum++;
                messageWriter.Append("ANNOUNCE " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("Content-Type: application/sdp\r\n");
                messageWriter.Append("Content-Length: " + sdp.Length + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");
                if (addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("ANNOUNCE") + "\r\n");
                }
                messageWriter.Append("\r\n");
                messageWriter.Append(sdpMsgWriter);   // append the SDP body to the end of the messageWriter

                #region Send the data, get the response
                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());
                #endregion

                processResponsePacket(responsePacket);

                if (Status == DeviceStatus.Error)
                {
                    // No need to log coz the frameworks would have already logged it
                    return;
                }

            }//lock(...)
        }

        /// <summary>
        /// Advertises the audio source's local control and timing ports in the Transport header, or
        /// 0 when no source is alive. Session is saved for every later request.
        /// </summary>
        private void sendSetupRequest()
        {
            lock (transactionLock)
            {
                StringBuilder messageWriter = new StringBuilder("");

                int controlPortNumber = 0;
                int timingPortNumber = 0;

                // Without an audio source both advertised ports stay 0, and the request is still
                // sent.
                if (AudioSource.IsInstanceAlive() == true)
                {
                    controlPortNumber = AudioSource.Instance.ControlPortNumber;
                    timingPortNumber = AudioSource.Instance.TimingPortNumber;
                }
                else
                {
                    this.LogError("Audio Source Instance not alive.");
                }

                seqNum++;
                messageWriter.Append("SETUP " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("Transport: RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port=" + controlPortNumber + ";timing_port=" + timingPortNumber + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");

                if (addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("SETUP") + "\r\n");
                }

                messageWriter.Append("\r\n");

                #region Send the data, get the response
                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());
                #endregion

                processResponsePacket(responsePacket);

                if (Status == DeviceStatus.Error)
                {
                    // No need to log coz the frameworks would have already logged it
                    return;
                }


                #region Parse the response

                try
                {
                    // Reads the receiver's ports from the response Transport header. For example,
                    // "...;server_port=6010;control_port=6011;timing_port=6012" gives audio 6010,
                    // control 6011 and timing 6012 on the device's address. Missing control or
                    // timing ports leave those endpoints null, and any parse failure sets Error.
                    sessionID = getValueOfHeader("Session", responsePacket);

                    // They say, should always be there. However Apple TV responds with an empty string of the Transport header.

                    if (getValueOfHeader("Transport", responsePacket).ToUpper().Contains("SERVER_PORT"))
                    {
                        int portNumber = Int32.Parse(getValueofParam("server_port", getValueOfHeader("Transport", responsePacket)));
                        audioEndpoint = new IPEndPoint(ipAddress, portNumber);
                    }
                    else
                    {
                        // The fixed 6000 is used when the Transport header has no server_port.
                        audioEndpoint = new IPEndPoint(ipAddress, 6000); // wrong but necessary setting
                    }



                    if (getValueOfHeader("Transport", responsePacket).ToUpper().Contains("CONTROL_PORT"))
                    {
                        int portNumber = Int32.Parse(getValueofParam("control_port", getValueOfHeader("Transport", responsePacket)));
                        controlEndpoint = new IPEndPoint(ipAddress, portNumber);
                    }
                    else
                    {
                        controlEndpoint = null;
                    }


                    if (getValueOfHeader("Transport", responsePacket).ToUpper().Contains("TIMING_PORT"))
                    {
                        int portNumber = Int32.Parse(getValueofParam("timing_port", getValueOfHeader("Transport", responsePacket)));
                        timingEndpoint = new IPEndPoint(ipAddress, portNumber);
                    }
                    else
                    {
                        timingEndpoint = null;
                    }

                }
                catch
                {
                    LogError("Unable to parse response of Setup.");

                    SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "SET_PAR_" + responsePacket);

                    Status = DeviceStatus.Error;
                    return;
                }


                String latency = null;

                try
                {
                    latency = getValueOfHeader("Audio-Latency", responsePacket);
                }
                catch (Exception e)
                {
                    this.LogInfo("Could not parse Audio-Latency in Setup Response - 497" + e.Message);
                }

                // A missing Audio-Latency header gives "" and is skipped. A non-numeric value is
                // logged, and the previous latency is kept.
                if (latency != null && latency.Length > 0)
                {
                    try
                    {
                        audioLatency = (UInt32)Int32.Parse(getValueOfHeader("Audio-Latency", responsePacket));
                    }
                    catch
                    {
                        this.LogInfo("Could not parse Audio-Latency in Setup Response");
                    }
                }

                #endregion
            }
        }


        /// <summary>
        /// Used only by connect. It needs the Session from SETUP, and its Audio-Latency header
        /// overrides the one from SETUP.
        /// </summary>
        private void sendRecordRequest(UInt16 AudioSeqNum, UInt32 RTPTime)
        {
            lock (transactionLock)
            {
                StringBuilder messageWriter = new StringBuilder();

                seqNum++;
                messageWriter.Append("RECORD " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("Session: " + sessionID + "\r\n");
                messageWriter.Append("Range: npt=0-\r\n");
                messageWriter.Append("RTP-Info: seq=" + AudioSeqNum + ";rtptime=" + RTPTime + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");

                if (addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("RECORD") + "\r\n");
                }

                messageWriter.Append("\r\n");

                #region Send, and get the response
                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());
                #endregion

                processResponsePacket(responsePacket);

                if (Status == DeviceStatus.Error)
                {
                    // No need to log coz the frameworks would have already logged it
                    return;
                }


                String latency = null;
                try
                {
                    latency = getValueOfHeader("Audio-Latency", responsePacket);
                }
                catch (Exception e)
                {
                    this.LogInfo("Could not parse Audio-Latency in Record Response - 565 : " + e.Message);
                }

                if (latency != null && latency.Length > 0)
                {
                    try
                    {
                        audioLatency = (UInt32)Int32.Parse(getValueOfHeader("Audio-Latency", responsePacket));
                    }
                    catch
                    {
                        this.LogInfo("Could not parse Audio-Latency in Record Response");
                    }
                }
            }
        }

        /// <summary>
        /// The body is one line, "volume: X", with X from percentToDB in invariant culture and six
        /// decimals. Example: Volume 35 with MasterVolume 100 gives totalVolume 3500, and 3500 /
        /// 100 = 35 percent, which sends "volume: -19.500000". Mute sends MuteVolume in the same
        /// format. The request reads the totalVolume and isTotalMute snapshots, not the live
        /// properties.
        /// </summary>
        private void sendSetParamRequest()
        {
            lock (transactionLock)
            {
                StringBuilder messageWriter = new StringBuilder("");

                String sdp;
                if (isTotalMute == true)
                {
                    sdp = "volume: " + percentToDB(0).ToString("N6", CultureInfo.InvariantCulture) + "\r\n";
                }
                else
                {
                    sdp = ("volume: " + percentToDB((double)totalVolume / 100).ToString("N6", CultureInfo.InvariantCulture) + "\r\n");    // Request a new DACP volume from the client 
                }

                #region Send request, and get response

                seqNum++;
                messageWriter.Append("SET_PARAMETER " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("Session: " + sessionID + "\r\n");
                messageWriter.Append("Content-Type: text/parameters\r\n");
                messageWriter.Append("Content-Length: " + sdp.Length + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");

                if (addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("SET_PARAMETER") + "\r\n");
                }

                messageWriter.Append("\r\n");
                messageWriter.Append(sdp);

                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());

                #endregion

                processResponsePacket(responsePacket);

                if (Status == DeviceStatus.Error)
                {
                    // No need to log coz the frameworks would have already logged it
                    return;
                }
            }
        }

        /// <summary>
        /// Marks the device Waiting and stamps FlushTime even when a flush is already running. The
        /// flushing flag allows only one FLUSH in flight. A failure cleans up and tries to
        /// reconnect, and flushing is cleared on both exits.
        /// </summary>
        public void Flush()
        {
            this.FlushTime = DateTime.Now;
            SubState = ConnectedSubState.Waiting;
            LogInfo("FLUSH!!!");

            // A second caller returns here and does not wait for the running flush to finish.
            if (flushing) { return; }

            flushing = true;

            if (AudioSource.IsInstanceAlive() == true)
            {
                sendFlushRequest(AudioSource.Instance.CurrentSeqNum, AudioSource.Instance.RTPTimestamp);
            }
            else
            {
                LogError("AudioSource Instance not allowed.");
                sendFlushRequest(0, 0);
            }


            this.FlushTime = DateTime.Now;

            if (Status == DeviceStatus.Error)
            {
                SignalSender.SendSignalAsync("Error_DuringFlush");
                cleanUp();
                LogError("FLUSH - Exit due to error");
                reconnectIfNetworkError();
                flushing = false;
                return;
            }

            flushing = false;
        }

        public DateTime FlushTime = DateTime.Now;

        private void sendFlushRequest(UInt16 AudioSeqNum, UInt32 RTPTime)
        {
            lock (transactionLock)
            {
                StringBuilder messageWriter = new StringBuilder("");

                seqNum++;
                messageWriter.Append("FLUSH " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("Session: " + sessionID + "\r\n");
                messageWriter.Append("RTP-Info: seq=" + AudioSeqNum + ";rtptime=" + RTPTime + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");

                if (addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("FLUSH") + "\r\n");
                }
                messageWriter.Append("\r\n");

                #region Send, and get response
                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());
                #endregion

                processResponsePacket(responsePacket);

                if (Status == DeviceStatus.Error)
                {
                    // No need to log coz the frameworks would have already logged it
                    return;
                }

            }
        }

        /// <summary>
        /// The response is read but never examined, so a teardown never changes Status by itself.
        /// </summary>
        private void sendTeardownRequest()
        {
            lock (transactionLock)
            {
                StringBuilder messageWriter = new StringBuilder("");

                // To make sure that the power-off, reset gets detected quickly
                try
                {
                    // Both timeouts drop to 2.5 seconds before sending. If setting them throws,
                    // for example when no socket exists, the method returns without sending
                    // anything.
                    tcpClient.ReceiveTimeout = 2500;
                    tcpClient.SendTimeout = 2500;
                }
                catch
                {
                    this.LogError("Error in setting receive and send timeouts for Teardown");
                    SignalSender.SendSignalAsync("Err_SetTimeOut");
                    return;
                }

                seqNum++;
                messageWriter.Append("TEARDOWN " + rtspUri + " RTSP/1.0\r\n");
                messageWriter.Append("CSeq: " + seqNum + "\r\n");
                messageWriter.Append("Session: " + sessionID + "\r\n");
                messageWriter.Append("User-Agent: " + userAgent + "\r\n");
                messageWriter.Append("Client-Instance: " + clientInstance + "\r\n");
                messageWriter.Append("DACP-ID: " + dacpId + "\r\n");
                messageWriter.Append("Active-Remote: " + activeRemote + "\r\n");

                if (addAuthenticationHeader == true)
                {
                    messageWriter.Append("Authorization: " + authenticationValue("TEARDOWN") + "\r\n");
                }

                messageWriter.Append("\r\n");

                #region Send, and get response
                responsePacket = sendPacketAndReceiveResponse(messageWriter.ToString());
                #endregion
            }
        }
        #endregion

        /// <summary>
        /// Builds the Authorization value from Password, the fixed user name, the last realm and
        /// nonce, the method name and rtspUri. force is true when the TXT record did not flag
        /// digest authentication, and it is passed on to Crypto.ComputeDigest. The result has the
        /// shape Digest username="...", realm="...", nonce="...", uri="...", response="...".
        /// </summary>
        private string authenticationValue(string packetType)
        {
            bool force = false;
            if (!this.digestAuthentication)
            {
                force = true;
            }

            string response = Crypto.ComputeDigest(this.Password, userName, realm, nonce, packetType, rtspUri, force);
            string authenticationValue = "Digest username=\"" + userName + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + rtspUri + "\", response=\"" + response + "\"";

            return authenticationValue;
        }

        /// <summary>
        /// Writes the request as ASCII and reads the reply into the shared buffer. Any error
        /// returns null after recording packetResponseError: IOException, including a receive
        /// timeout; any other exception; an empty reply; or a decoding failure. For a successful
        /// exchange, the round-trip time in milliseconds is added to the connection-health samples.
        /// </summary>
        private string sendPacketAndReceiveResponse(string packet)
        {
            LogInfo("Packet Sent: \n" + packet);

            DateTime packetStart = DateTime.Now;
            sendBuffer = Encoding.ASCII.GetBytes(packet.ToString());

            try
            {
                tcpClient.GetStream().Write(sendBuffer, 0, sendBuffer.Length);

                receiveBufferLength = 0;

                int lastReceiveBufferLength = 0;

                while (true)
                {
                    // Each read appends at the current length, because the two counters are equal
                    // at the start of every pass. The loop stops on a text that ends with a blank
                    // line, or when a read adds nothing, such as when the peer closes or the
                    // 1000-byte buffer is full.
                    receiveBufferLength = receiveBufferLength + tcpClient.GetStream().Read(receiveBuffer, lastReceiveBufferLength, receiveBuffer.Length - receiveBufferLength);

                    if (Encoding.ASCII.GetString(receiveBuffer, 0, receiveBufferLength).EndsWith("\r\n\r\n"))
                    {
                        break;
                    }
                    else if (Encoding.ASCII.GetString(receiveBuffer, 0, receiveBufferLength).EndsWith("\n\r\n\r"))
                    {
                        break;
                    }

                    if (lastReceiveBufferLength == receiveBufferLength)
                    {
                        break;
                    }

                    lastReceiveBufferLength = receiveBufferLength;
                }

            }

            catch (IOException e)
            {
                LogError("SPARRErr1_" + e.Message);
                this.packetResponseError = PacketResponseErrorEnum.IOException;
                SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "_SPARRErr1" + e.Message);
                return null;
            }

            catch (Exception e)
            {
                LogError("SPARRErr2_" + e.Message);
                this.packetResponseError = PacketResponseErrorEnum.UnknownException;
                SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "_SPARRErr2" + e.Message);
                return null;
            }

            // Zero bytes received counts as an empty response, separate from a socket error.
            if (receiveBuffer == null || receiveBufferLength == 0)
            {
                LogError("No Response.");
                this.packetResponseError = PacketResponseErrorEnum.EmptyResponse;
                SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "_SPARRErrNoResponse");
                return null;
            }

            try
            {
                responsePacket = Encoding.ASCII.GetString(receiveBuffer, 0, receiveBufferLength);
            }
            catch (Exception e)
            {
                LogError("ConversionErr");
                this.packetResponseError = PacketResponseErrorEnum.ConversionErr;

                SignalSender.SendSignal("Dev_" + this.FullName.Substring(0, 4) + "_SPARRErr3" + e.Message);
                return null;
            }

            LogInfo("Packet Received:" + responsePacket);

            // Only successful exchanges reach this line, so failures never add health samples.
            RegisterConnectionHealthSample((int)(DateTime.Now - packetStart).TotalMilliseconds);

            return responsePacket;
        }

        #region Misc code
        /// <summary>
        /// Each log helper writes FullName on its own trace line first, so interleaved output from
        /// several devices can be told apart.
        /// </summary>
        private void LogInfo(String info)
        {
            Trace.WriteLine(FullName + ":");
            Trace.WriteLine(info);
        }

        private void LogWarning(String warning)
        {
            Trace.WriteLine(FullName + ":");
            Trace.TraceWarning(warning);
        }

        private void LogError(String error)
        {
            Trace.WriteLine(FullName + ":");
            Trace.TraceError(error);
        }
        #endregion

        private enum ResponseCode { OK, UNAUTHORIZED, BUSY, INVALID, SERVICE_UNAVAILABLE, UNKNOWN }

        /// <summary>
        /// Looks only at the first non-empty line and tests substrings in a fixed order. "RTSP/1.0
        /// 401 Unauthorized" gives UNAUTHORIZED, and a line containing both 200 and 401 gives OK.
        /// Null or empty input, or input with only blank lines, gives INVALID. A line matching none
        /// of the tests is stored in unknownResponseStr and gives UNKNOWN.
        /// </summary>
        private ResponseCode getResponseCode(String response)
        {
            if ((response == null) || response.Length == 0)
            {
                return ResponseCode.INVALID;
            }

            String[] lines = null;

            String responseLine = "";

            try
            {
                lines = System.Text.RegularExpressions.Regex.Split(response, "\r\n|\r|\n");
            }
            catch
            {
                SignalSender.SendSignal("Err_RespCode_" + response);
                LogError("Err_RespCode_" + response);
                return ResponseCode.INVALID;
            }

            if (lines.Length < 1)
            {
                SignalSender.SendSignal("Err_RespCode2_" + response);
                LogError("Err_RespCode2_" + response);
                return ResponseCode.INVALID;
            }

            // Splitting on any line break can produce empty leading entries, and these are skipped
            // to reach the first line with text.
            foreach (String line in lines)
            {
                if (line.Length == 0)
                {
                    continue; // ignore any leading empty lines (the spec permits but doesn't require a CRLF prior to the initial empty line)
                }

                responseLine = line; // save the actual (first non-empty) line
                break;
            }

            if (responseLine.Length < 1)
            {
                SignalSender.SendSignal("Err_RespCode3_" + response);
                LogError("Err_RespCode3_" + response);
                return ResponseCode.INVALID;
            }

            if (responseLine.Contains("200"))
            {
                return ResponseCode.OK;
            }
            else if (responseLine.Contains("401"))
            {
                return ResponseCode.UNAUTHORIZED;
            }
            else if (responseLine.Contains("453"))
            {
                return ResponseCode.BUSY;
            }
            else if (responseLine.Contains("503"))
            {
                return ResponseCode.SERVICE_UNAVAILABLE;
            }
            else if (responseLine.Contains(":"))
            {
                return ResponseCode.OK;
            }

            unknownResponseStr = responseLine;

            SignalSender.SendSignal("Err_RespCode4_" + response);
            LogError("Err_RespCode4_" + response);
            return ResponseCode.UNKNOWN;
        }



        public bool isResponseOK(String response, int expectedSeqNum)
        {
            if (response == null)
            { return false; }

            if (response.Contains("200 OK"))
            {
                if (findSeqNo(response) != expectedSeqNum)
                {
                    LogError("Seq Num does NOT match.");
                    return true;
                }


                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when the packet is null, contains no "CSeq" text in any letter case, or has a
        /// CSeq header that is not an integer. For example, "CSeq: 7" gives 7. The header match
        /// itself is case-sensitive, so "cseq: 7" also gives -1.
        /// </summary>
        public int findSeqNo(String packet)
        {
            if (packet == null)
            {
                return -1;
            }

            if (packet.ToUpper().Contains("CSEQ") == false)
            {
                return -1;
            }


            int val = -1;
            try
            {
                val = Int32.Parse(getValueOfHeader("CSeq", packet));
            }
            catch
            {
                return -1;
            }

            return val;
        }

        /// <summary>
        /// Matches in the same way as findValueOfHeader. Session, Transport, Audio-Latency and CSeq
        /// are read through it.
        /// </summary>
        public String getValueOfHeader(String header, String packet)
        {
            Regex headerRegex = new Regex(@"(^" + header + ": )(.+)", RegexOptions.Multiline);
            Match headerMatch = headerRegex.Match(packet);

            return headerMatch.Groups[2].ToString().Trim(new char[] { '\r' });
        }

        /// <summary>
        /// Captures the digits after "param=". For example, "server_port" in
        /// "mode=record;server_port=6010" gives "6010". No match, or no digits, gives "", which
        /// Int32.Parse rejects, so sendSetupRequest checks that the name is present first.
        /// </summary>
        public String getValueofParam(String param, String str)
        {
            string matchPattern = @"(" + param + @"=)(\d*)";

            Regex headerRegex = new Regex(matchPattern);
            Match headerMatch = headerRegex.Match(str);

            return headerMatch.Groups[2].ToString().Trim(new char[] { '\r' });
        }

        #region Logging Utilities
        bool buffering = false;
        public bool Buffering
        {
            get
            {
                return buffering;
            }
            // When buffering ends (true to false) the volume is pushed again; UpdateVolume stays a
            // single flight and does nothing unless Connected.
            set
            {
                if (buffering == true && value == false)
                {
                    UpdateVolume();
                }

                buffering = value;
                NotifyPropertyChanged("Buffering");
            }
        }
        /// <summary>
        /// Shows how far the audio buffer has filled, counted in RTP ticks since FirstRTPPacket and
        /// clamped to 0..100. Example: 22050 ticks past FirstRTPPacket with bufferSizeInRTP 88200
        /// gives 22050 × 100 / 88200 = 25. It returns 0 when not buffering, with no audio source,
        /// with a zero buffer size, or when not Connected.
        /// </summary>
        public int BufferingPercent
        {
            get
            {
                if (Buffering == false)
                {
                    return 0;
                }

                if (AudioSource.IsInstanceAlive() == false)
                    return 0;

                if (AudioSource.Instance.bufferSizeInRTP == 0)
                    return 0;

                if (Status != DeviceStatus.Connected)
                    return 0;

                int ret = (int)(AudioSource.Instance.RTPTimestamp - this.FirstRTPPacket) * 100 / (int)(AudioSource.Instance.bufferSizeInRTP);

                if (ret > 100)
                    return 100;

                if (ret < 0)
                    return 0;

                return ret;

            }
        }

        /// <summary>
        /// Reference timestamp for BufferingPercent. Nothing in this class assigns it.
        /// </summary>
        public UInt32 FirstRTPPacket = 0;

        int connectingPercent = 0;
        /// <summary>
        /// Written by connect as the handshake advances, and set back to 0 after success.
        /// </summary>
        public int ConnectingPercent {
            get {
                return connectingPercent;
            }
            set {
                connectingPercent = value;
                NotifyPropertyChanged("ConnectingPercent");
            }
        }
        
        /// <summary>
        /// These counters are zeroed by ResetStats on every Status or SubState assignment.
        /// </summary>
        public UInt32 ResendCounter = 0;
        public UInt32 ResendBytesCounter = 0;
        public UInt32 NormalBytesCounts = 0;

        double resendRate = 0;
        /// <summary>
        /// Stored as a double and truncated toward zero when read; the setter raises ResendRate.
        /// </summary>
        public int ResendRate
        {
            get
            {
                return (int)resendRate;
            }
            set
            {
                this.resendRate = value;
                NotifyPropertyChanged("ResendRate");
            }
        }

        double normalRate = 0;
        public int NormalRate
        {
            get
            {
                return (int)normalRate;
            }
            set
            {
                this.normalRate = value;
                NotifyPropertyChanged("NormalRate");
            }
        }

         int resendPacketRate = 0;
        public int ResendPacketRate
        {
            get
            {
                return this.resendPacketRate;
            }
            set
            {
                this.resendPacketRate = value;
                NotifyPropertyChanged("ResendPacketRate");
                NotifyPropertyChanged("ResendQCount");
            }
        }

    
        /// <summary>
        /// Keeps a sliding window of recent round-trip times. A sample is dropped only when more
        /// than six are held, so the queue holds at most seven after each add. For example, samples
        /// 10, 20 and 30 average 20.
        /// </summary>
        void RegisterConnectionHealthSample(int value)
        {
            
            if (connectionHealthIndexQueue.Count > 6)
            {
                connectionHealthIndexQueue.Dequeue();
            }

            connectionHealthIndexQueue.Enqueue(value);
            LogInfo(value + ", Avg: " + (int)connectionHealthIndexQueue.Average());
        }

        /// <summary>
        /// Needs at least one sample: Enumerable.Average throws InvalidOperationException on an
        /// empty queue, which is the state until the first exchange completes.
        /// </summary>
        public int GetConnectionHealthIndex()
        {
            return (int)connectionHealthIndexQueue.Average(); 
        }

        /// <summary>
        /// Called from the Status and SubState setters. The three rate setters each raise their own
        /// notification, and ResendPacketRate also raises ResendQCount.
        /// </summary>
        public void ResetStats()
        {
            ResendCounter = 0;
            ResendBytesCounter = 0;
            NormalBytesCounts = 0;
            NormalRate = 0;
            ResendRate = 0;
            ResendPacketRate = 0;  
        }
        #endregion

        Queue<int> resendCountQueue = new Queue<int>();
        Queue<int> connectionHealthIndexQueue = new Queue<int>();

        /// <summary>
        /// Raises BufferingPercent so bindings recompute it. While buffering it also calls
        /// UpdateVolume, which stays a single flight.
        /// </summary>
        public void NotifyBufferingStatsChanged()
        {
            NotifyPropertyChanged("BufferingPercent");

            if (Buffering == true)
            {
                UpdateVolume();
            }
        }

        /// <summary>
        /// Starts at High. The setter only stores the value and notifies;
        /// SignalStrengthLastUpdateTime is not updated here.
        /// </summary>
        SignalStrengthEnum signalStrength = SignalStrengthEnum.High;
        public SignalStrengthEnum SignalStrength
        {
            get 
            {
                return signalStrength;
            }
            set
            {
                signalStrength = value;
                this.NotifyPropertyChanged("SignalStrength");
            }
        }

        public DateTime SignalStrengthLastUpdateTime = DateTime.Now;
        #endregion

        #region Audio Codec, Encryption Types, Transport Protocols,  Metadata Types, Packet Response Error Enums, Flags

        // AudioCodecs
        [FlagsAttribute]
            public enum AudioCodecs {
            /// <summary>
            /// The bit flags combine with |. TXT "cn" ids 0 to 3 map onto these members in
            /// declaration order.
            /// </summary>
            PCM = 0x1,
            ALAC = 0x2,
            AAC = 0x4,
            AAC_ELD = 0x8
        }

        // EncryptionTypes
        [FlagsAttribute]
        public enum EncryptionTypes
        {
            /// <summary>
            /// TXT "et" ids 0, 1, 3, 4 and 5 map to None, RSA, Fairplay, MFiSAP and
            /// Fairplay_SAP_2_5; id 2 has no member.
            /// </summary>
            None = 0x1,
            RSA = 0x2,
            Fairplay = 0x4,
            MFiSAP = 0x8,
            Fairplay_SAP_2_5 = 0x10
        }


        //Transport Protocols
        [FlagsAttribute]
        public enum TransportProtocols {
            /// <summary>
            /// Filled from TXT "tp" names, or set to both bits by the manual constructor.
            /// </summary>
            UDP = 0x1,
            TCP = 0x2
        }

        // MetadataTypes
        [FlagsAttribute]
        public enum MetadataTypes
        {
            /// <summary>
            /// Filled from TXT "md" ids 0, 1 and 2, in declaration order.
            /// </summary>
            text = 0x1,
            artwork = 0x2,
            progress = 0x4
        }

        /// <summary>
        /// Compared by name throughout. Of these values, reconnectIfNetworkError skips a retry only
        /// for AuthenticationFailed and ConversionErr.
        /// </summary>
        public enum PacketResponseErrorEnum { IOException, UnknownException, EmptyResponse, ConversionErr, AuthenticationFailed, DeviceIsBusy, InvalidResponse, None }
        #endregion
    }
    #endregion
}
