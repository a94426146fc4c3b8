/*
 * Keeps a single shared list of AirPlay receivers and offers bulk connect, disconnect, reconnect,
 * ping and volume actions over it for data binding. The list is fed by Bonjour browsing for
 * "_raop._tcp" services and by manually entered devices saved through ManualDeviceSettingsManager.
 * ServiceFound and ServiceLost run under syncService, reference-count devices and make list
 * changes on the WPF dispatcher. Each device's Status change reaches device_PropertyChanged, which
 * recomputes the controller's own Status through findStatus. CreateInstance must run before
 * Instance returns anything, and browsing starts only when refreshBrowsing rebuilds the list:
 * manual devices first, then a new browser.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Mono.Zeroconf;
using Renrilin;
using Renrilin.Utilities;
using Util;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net;

namespace Renrilin {
    /// <summary>
    /// Raises PropertyChanged for its bindable properties; the constructor is private, so instances
    /// come only from CreateInstance.
    /// </summary>
    class DeviceController : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Observable list bound by the UI; several bulk operations iterate a ToArray snapshot so
        /// that device callbacks which add or remove entries do not disturb the enumeration.
        /// </summary>
        ObservableCollection<AirplayDevice> devices = null;
        /// <summary>
        /// Created by startBrowser, replaced on each refreshBrowsing and disposed by the static
        /// Dispose.
        /// </summary>
        ServiceBrowser browser = null;

        /// <summary>
        /// Starts from the persisted setting, so the last master level survives restarts.
        /// </summary>
        private int masterVolume = Global.Settings.Default.MasterVolume;
        private bool isMute = false;

        private RelayCommand masterMuteToggleCommand;
        private RelayCommand connectToggleCommand;

        DeviceControllerStatusEnum status = DeviceControllerStatusEnum.Disconnected;
        SignalStrengthEnum sendingSignalStrength = SignalStrengthEnum.High;


        /// <summary>
        /// Raised for two seconds after the most recent MasterVolume change and lowered by
        /// updatingVolumeTimerElapsed; the lock guards the flag and the one-shot timer together.
        /// </summary>
        bool updatingVolume = false;
        object updatingVolumeLock = new object();
        Timer updatingVolumeTimer = null;

        /// <summary>
        /// Stops PingAll from queuing a second pass while one is still running on the thread pool.
        /// </summary>
        bool pingAllInProgress = false;
        object reconnectLock = new object();
        /// <summary>
        /// Checked and set under reconnectLock so only one ReconnectAll pass runs at a time.
        /// </summary>
        bool reconnectionInProgress = false;

        /// <summary>
        /// Serialises every recomputation of the aggregate Status, whether triggered by a device
        /// event or by a removal.
        /// </summary>
        object lockForDevicePropertyChanged = new object();
        object listLock = new object();
        object syncService = new object();
        /// <summary>
        /// Makes the static Dispose return at once on a second call.
        /// </summary>
        bool disposing = false;

        private static volatile DeviceController instance;
        private static object syncRoot = new object();

        /// <summary>
        /// Replaced wholesale by the stored list each time loadDeviceListWithManualDevices runs.
        /// </summary>
        private List<ManualDeviceSettings> manualDeviceList;
        /// <summary>
        /// Bonjour services whose name, before the first '@', equals this value ignoring case are
        /// skipped by ServiceFound and ServiceLost.
        /// </summary>
        private String ignoreID;

        public SignalStrengthEnum SendingSignalStrength { 
            get{return sendingSignalStrength;}
            set
            {
                sendingSignalStrength = value;
                NotifyPropertyChanged("SendingSignalStrength");
            }	 
        }

        /// <summary>
        /// Backed directly by the saved settings rather than a field.
        /// </summary>
        public Boolean ShowMasterPanel
        {
            get { return Global.Settings.Default.ShowMasterPanel; }
            set
            {
                Global.Settings.Default.ShowMasterPanel = value;
                GeneralUtils.SaveSettings();

                NotifyPropertyChanged("ShowMasterPanel");
                // Reassigning MasterVolume to itself reapplies the stored level to connected
                // devices once the panel is turned on; when the panel is turned off, the setter
                // returns early and nothing is pushed.
                MasterVolume = masterVolume;
            }
        }

        /// <summary>
        /// DeviceController status
        /// </summary>
        public DeviceControllerStatusEnum Status
        {
            get { return status; }
            set
            {
                status = value;
                NotifyPropertyChanged("Status");
            }
        }


        /// <summary>
        /// Connect or disconnect all devices toggle
        /// </summary>
        public RelayCommand ConnectToggleCommand
        {
            get
            {
                // Created lazily; the can-execute check always returns true, so the command is
                // never disabled.
                if (connectToggleCommand == null)
                    connectToggleCommand = new RelayCommand(param => this.connectToggle(), param => this.canConnect());
                return connectToggleCommand;
            }
        }

        /// <summary>
        /// True if there is at least device to connect to
        /// </summary>
        /// <returns>True if device exists</returns>
        private bool canConnect()
        {
            return true;
        }

        /// <summary>
        /// Connect or disconnect all devices
        /// </summary>
        private void connectToggle()
        {
            // Disconnecting falls through both branches, so a toggle during a disconnect does
            // nothing.
            if (status == DeviceControllerStatusEnum.Connected || status == DeviceControllerStatusEnum.Connecting)// Even if connecting then it shoude be disconnected
                DisconnectAll();
            else if (status == DeviceControllerStatusEnum.Disconnected)
                ConnectAll(false);
        }

        /// <summary>
        /// Number of "Connected" devices
        /// </summary>
        public int DeviceCount
        {
            // Counts every device in the list whatever its status; NumberOfConnectedDevices counts
            // only connected ones.
            get { return devices.Count; }
        }


        /// <summary>
        /// Volume Master Control
        /// </summary>
        public int MasterVolume
        {
            get
            {
                // While the panel is hidden the getter reports 100 and leaves the stored level
                // untouched, so that level comes back when the panel is shown again.
                if (ShowMasterPanel == false)
                {
                    return 100;
                }
                return masterVolume;
            }
            set
            {
                // Values such as 101 or -1 are dropped silently, with no change notification.
                if (value > 100 || value < 0)
                    return;

                if (ShowMasterPanel == false)
                {
                    return;
                }

                Global.Settings.Default.MasterVolume = value;
                GeneralUtils.SaveSettings();
                masterVolume = value;
                // The elapsed callback disposes and nulls the timer under this same lock, so a
                // setter either re-arms a live timer or creates a new one, never both.
                lock (updatingVolumeLock)
                {
                    UpdatingVolume = true;
                    if (updatingVolumeTimer == null)
                    {
                        // One-shot timer with a 2000 ms delay and no period; a change at 0 s and
                        // another at 1.5 s move the flag's end from 2 s to 3.5 s through Change.
                        updatingVolumeTimer = new Timer(updatingVolumeTimerElapsed, null, 2000, 0);
                    }
                    else
                    {
                        updatingVolumeTimer.Change(2000, 0);
                    }
                }
                // Runs after masterVolume is stored, so devices reading the level see the new
                // value.
                updateConnectedDevicesVolume();
                NotifyPropertyChanged("MasterVolume");
            }
        }

        /// <summary>
        /// Mute Master Control
        /// </summary>
        public bool IsMute
        {
            get { return isMute; }
            private set
            {
                isMute = value;
                NotifyPropertyChanged("IsMute");
            }
        }

        public bool BigUI
        {
            get { return Global.Settings.Default.BigUI; }
            set
            {
                Global.Settings.Default.BigUI = value;
                GeneralUtils.SaveSettings();
                NotifyPropertyChanged("BigUI");
            }
        }

        public string IgnoreID
        {
            get { return ignoreID; }
            set { ignoreID = value; }
        }

        public bool UpdatingVolume
        {
            get { return updatingVolume; }
            set
            {
                updatingVolume = value;
                NotifyPropertyChanged("UpdatingVolume");
            }
        }

        /// <summary>
        /// Runs on a thread-pool timer thread, so the UpdatingVolume notification is raised off the
        /// UI thread; nulling the timer makes the next volume change create a fresh one.
        /// </summary>
        private void updatingVolumeTimerElapsed(object state)
        {
            lock (updatingVolumeLock)
            {
                UpdatingVolume = false;
                try
                {
                    updatingVolumeTimer.Dispose();
                }
                finally
                {
                    updatingVolumeTimer = null;
                }
            }
        }

        /// <summary>
        ///Notify Data Binding 
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private DeviceController()
        {
            devices = new ObservableCollection<AirplayDevice>();
            manualDeviceList = new List<ManualDeviceSettings>();
            // Nothing can be subscribed yet inside the constructor, so this notification reaches
            // no handler.
            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Returns at once and does the pinging on the thread pool; PingAllEntryPoint clears the
        /// flag when it finishes.
        /// </summary>
        public void PingAll()
        {
            Trace.WriteLine("PingAll - Enter");

            if (pingAllInProgress == true)
                return;

            pingAllInProgress = true;
            ThreadPool.QueueUserWorkItem(o => this.PingAllEntryPoint());
        }
       
        private void PingAllEntryPoint()
        {
            try
            {
                // Only connected devices that are actively streaming are pinged.
                foreach(AirplayDevice device in devices.ToArray())
                {
                    if (device.Status == AirplayDevice.DeviceStatus.Connected
                        && device.SubState == AirplayDevice.ConnectedSubState.Streaming)
                       device.Ping();
                }
            }
            catch (Exception ex) { SignalSender.SendSignal("ErrDEvCon352" + ex.Message); }
            // Reached even after an exception, because the catch above only reports it, so later
            // PingAll calls are not blocked.
            pingAllInProgress = false;
        }


        /// <summary>
        /// Adds a saved manual receiver: an unparsable IP or a null or empty name returns without
        /// saving anything, and the device object itself is created by the reload at the end.
        /// </summary>
        public void AddManualDevice(String ip, UInt16 port, String Name, Boolean encryption, Boolean digestAuth)
        {
            IPAddress ipAddress = null;
            if (IPAddress.TryParse(ip, out ipAddress) == false)
            {
                Trace.WriteLine("DC 307: The IPaddress is invalid");
                return;
            }

            if (Name == null || Name.Length == 0)
            {
                return;
            }
            ManualDeviceSettings device = new ManualDeviceSettings();

            uint postfix = ManualDeviceSettingsManager.GenerateUniquePostfix(manualDeviceList);
            // The unique number becomes the ID part before '@', the same part findServiceinList
            // matches on; number 3 and name "Den" give "3@Den".
            device.FullName = postfix + "@" +  Name;

            device.IPAddress = ip;
            device.Port = port;
            device.Encryption = encryption;
            device.DigestAuth = digestAuth;
            device.UniqueID = postfix;
            
            if (manualDeviceList == null)
                manualDeviceList = new List<ManualDeviceSettings>();

            manualDeviceList.Add(device);
            ManualDeviceSettingsManager.SaveSettings(manualDeviceList);

            // The reload reads the list back from storage, so the new entry appears in Devices
            // only after the save round trip.
            loadDeviceListWithManualDevices();
        }

        /// <summary>
        /// Removes the first saved entry whose FullName matches exactly; when none matches, nothing
        /// is saved or reloaded.
        /// </summary>
        public void RemoveManualDevice(String FullName)
        {
            if (manualDeviceList == null)
                return;
            ManualDeviceSettings dev = null;
            foreach (ManualDeviceSettings device in manualDeviceList)
            {
                if(device.FullName == FullName)
                {
                    dev = device;
                    break;
                }

            }
            if (dev != null)
            {
                manualDeviceList.Remove(dev);
                ManualDeviceSettingsManager.SaveSettings(manualDeviceList);
                // The reload's second pass then disconnects, disposes and removes the matching
                // AirplayDevice.
                loadDeviceListWithManualDevices();
            }
        }

        /// <summary>
        /// Runs in two passes: it adds each saved manual device that is not yet listed, then drops
        /// listed manual devices that are no longer saved; devices already in the list keep their
        /// current settings.
        /// </summary>
        private void loadDeviceListWithManualDevices()
        {
            manualDeviceList = ManualDeviceSettingsManager.GetSavedSettings();
            
            // With nothing stored, both passes are skipped, so manual devices already in the list
            // stay.
            if(manualDeviceList == null)
                return;

            IPAddress ip_address;
            foreach(ManualDeviceSettings manualDevice in manualDeviceList)
            {
                //1.Check whether the device is already in the list
                AirplayDevice device = DeviceForFullName(manualDevice.FullName);

                // Entries are matched by FullName, so a saved device whose name is already listed
                // is not created again.
                if (device == null)
                {
                    if (IPAddress.TryParse(manualDevice.IPAddress, out ip_address))
                    {
                        //Create the device
                        device = new AirplayDevice(manualDevice.FullName, ip_address, manualDevice.Port, manualDevice.Encryption, manualDevice.DigestAuth);
                        device.PropertyChanged += new PropertyChangedEventHandler(device_PropertyChanged);

                        devices.Add(device);

                        // The global AutoConnect setting or the device's own flag triggers a
                        // connect, but hidden devices are never connected here.
                        if (Global.Settings.Default.AutoConnect || device.AutoConnect)
                        {
                            if (device.IsHidden == false)
                            {
                                device.ConnectToggleCommand.Execute(null);
                                device.AllowReconnect = true; // Set Reconnect after connected has been processed
                            }
                        }
                    }
                    else
                    {
                        Trace.TraceError("The IP address of the device could not be parsed:" + manualDevice.FullName);
                    }
                }
                else
                {
                    //There is already a device in the list. We will leave the device as is in the main list.
                }
            }

            //Remove manual devices that are not in the saved list
            DeviceControllerStatusEnum Status_local;
            // Snapshot needed because devices are removed inside this loop.
            foreach (AirplayDevice device in devices.ToArray())
            {
                if (device.IsManual)
                {
                    if (ManualDeviceForFullName(device.FullName) == null)
                    {
                        // Only Connected devices are toggled off first; a device still Connecting
                        // is disposed and removed without a toggle.
                        if (device.Status == AirplayDevice.DeviceStatus.Connected)
                        {
                            //Need to disconnect the device
                            device.ConnectToggleCommand.Execute(null);
                        }

                        //When any of the devices is still in connecting state then we would not be able to reach disconnected state
                        device.Dispose();
                        devices.Remove(device);

                        // Recomputed after every removal under the same lock as
                        // device_PropertyChanged, so the two paths cannot interleave.
                        lock(lockForDevicePropertyChanged)
                        {
                            Status_local = findStatus();
                            //Update the status of the Devices controller and fire the other events
                            if (Status != Status_local)
                            {
                                Status = Status_local ;

                            }
                        }
                    }
                }
            }

            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Linear, case-sensitive search of the saved list; returns null when the list is missing
        /// or nothing matches.
        /// </summary>
        public ManualDeviceSettings ManualDeviceForFullName(String a_FullName)
        {
            if (manualDeviceList == null)
                return null;

            foreach (ManualDeviceSettings device in manualDeviceList)
            {
                if (a_FullName == device.FullName)
                {
                    return device;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first device whose FullName matches exactly, enumerating the live
        /// collection.
        /// </summary>
        public AirplayDevice DeviceForFullName(String a_FullName)
        {
            foreach (AirplayDevice device in devices)
            {
                if (device.FullName == a_FullName)
                    return device;
            }

            return null;
            
        }

        /// <summary>
        /// Handlers are attached before Browse starts, so no announcement is missed; either failure
        /// is reported and rethrown to the caller.
        /// </summary>
        private void startBrowser()
        {
            //Creates Browser Instance
            try
            {
                browser = new ServiceBrowser();
                browser.ServiceAdded += new ServiceBrowseEventHandler(ServiceFound);
                browser.ServiceRemoved += new ServiceBrowseEventHandler(ServiceLost);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error while Bonjour init in Device Controller. " + ex);
                SignalSender.SendSignal("Error_DeviceController_BonjourNotFound" + ex.Message);
                // A missing Bonjour service also shows a message box before the exception
                // propagates.
                System.Windows.MessageBox.Show("There was a problem connecting with Apple Bonjour Service", "RenriLin");
                throw ex;
            }

            //Browse for AirTunes devices
            try
            {
                // Browses IPv4 only, with interface index 0, for the "_raop._tcp" type in the
                // "local" domain.
                browser.Browse(0, AddressProtocol.IPv4, "_raop._tcp", "local");
            }
            catch (Exception ex)
            {
                SignalSender.SendSignal("BonjourBrowsingFailed");
                Trace.TraceError("Bonjour: Browsing Failed");
                throw ex;
            }
            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// List of all devices
        /// </summary>
        public ObservableCollection<AirplayDevice> Devices
        {
            get { return devices; }
        }

        /// <summary>
        /// Mute All Toggle
        /// </summary>
        private void masterMuteToggle()
        {
            if (IsMute == false)
            {
                IsMute = true;
            }
            else
            {
                IsMute = false;
            }
            updateConnectedDevicesVolume();
        }

        private void updateConnectedDevicesVolume()
        {
            foreach (AirplayDevice device in devices.ToArray())
            {
                if (device.Status == AirplayDevice.DeviceStatus.Connected)
                {
                    device.UpdateVolume();
                }
            }
        }

        /// <summary>
        /// Disconnects all connected devices
        /// </summary>
        /// <returns>True if any device was connected</returns> 
        public Boolean DisconnectAllButOpenSourceDevices()
        {
            Trace.WriteLine("DiconnectALLBut - Enter");
            bool retVal = false;
            
            try
            {
                foreach (AirplayDevice device in devices.ToArray())
                {
                    if (device.Status == AirplayDevice.DeviceStatus.Connected)
                    {
                        if (device.IsOpenSource() == false)
                        {
                            retVal = true;
                            device.ConnectToggleCommand.Execute(null);
                        }
                    }
                }
            }
            catch (Exception ex) { SignalSender.SendSignal("ErrDEvCon323" + ex.Message); }

            Trace.WriteLine("DiconnectALLBut - Exit, Return - " + retVal.ToString());

            return retVal;
        }

        /// <summary>
        /// Unlike DisconnectAllButOpenSourceDevices, this also toggles devices still Connecting and
        /// applies to every device type.
        /// </summary>
        public Boolean DisconnectAll()
        {
            Trace.WriteLine("DiconnectALL - Enter");
            bool retVal = false;
            try
            {
                foreach (AirplayDevice device in devices.ToArray())
                {
                    if (device.Status == AirplayDevice.DeviceStatus.Connected || device.Status == AirplayDevice.DeviceStatus.Connecting)
                    {
                        retVal = true;
                        device.ConnectToggleCommand.Execute(null);
                    }
                }
            }
            catch (Exception ex) { SignalSender.SendSignal("ErrDEvCon296" + ex.Message); }
            Trace.WriteLine("DiconnectALL - Exit, Return - " + retVal.ToString());
            return retVal;
        }

        /// <summary>
        /// Saves settings of all devices
        /// </summary>
        public void SaveAllDeviceSettings()
        {
            Trace.WriteLine("SaveAllDeviceSettings - Enter");
            try
            {
                foreach (AirplayDevice device in devices.ToArray())
                {
                    device.SaveSettings();
                }
            }
            catch (Exception ex) { SignalSender.SendSignal("ErrDEvCon640" + ex.Message); }
            Trace.WriteLine("SaveAllDeviceSettings - Exit");
        }

        /// <summary>
        /// Blocking, so it runs on the caller's thread: each connected device is toggled off and
        /// polled once a second up to 10 times; once Disconnected and still listed, it is toggled
        /// back on.
        /// </summary>
        public void ReconnectAll()
        {
            Trace.WriteLine("ReconnectALL - Enter");

            lock (reconnectLock)
            {
                if (reconnectionInProgress == true)
                    return;
                reconnectionInProgress = true;
            }

            try
            {
                // This early exit must reset the flag itself, since it returns before the shared
                // reset at the end.
                if (NumberOfConnectedDevices < 1)
                {
                    reconnectionInProgress = false;
                    Trace.WriteLine("ReconnectALL - Exit, No connected devices");
                    return;
                }

                int loopCounter;
                foreach (AirplayDevice device in devices.ToArray())
                {
                    if (device == null)
                        continue;

                    //Do for connected devices only.
                    if (device.Status == AirplayDevice.DeviceStatus.Connected)
                    {
                        device.ConnectToggleCommand.Execute(null); // return value is not used
                        
                        // Wait for the device status to become disconnected
                        loopCounter = 0;
                        
                        // Loop for 10 seconds
                        while(loopCounter < 10)
                        {
                            if (device != null)
                            {
                                //Check for the disconnected status
                                if (device.Status == AirplayDevice.DeviceStatus.Disconnected)
                                {
                                    // Skips devices removed meanwhile, for example by ServiceLost,
                                    // so a disposed device is not reconnected.
                                    if (devices.Contains(device))
                                    {
                                        device.ConnectToggleCommand.Execute(null); // return value is not used


                                        // Set after the connect command, as in the auto-connect
                                        // paths.
                                        device.AllowReconnect = true;
                                    }
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                            else
                            {
                                break;
                            }
                            loopCounter++;
                        }
                    }
                }
            }
            catch (Exception ex) { SignalSender.SendSignal("ErrorDEvCon371" + ex.Message); }
            Trace.WriteLine("ReconnectALL - Exit, Return ");
            // Reached after a swallowed exception too, so a failed pass does not block later
            // reconnects.
            reconnectionInProgress = false;
        }

        /// <summary>
        /// Connects only Disconnected, non-hidden devices, marking each with IsRemoteControlled
        /// first; it enumerates the live collection, not a snapshot.
        /// </summary>
        public void ConnectAll(Boolean IsRemoteControlled)
        {
            foreach (AirplayDevice device in devices)
            {
                if (device.Status == AirplayDevice.DeviceStatus.Disconnected)
                {
                    if (device.IsHidden == false)
                    {
                        device.RemoteControlled = IsRemoteControlled;
                        device.ConnectToggleCommand.Execute(null);
                    }
                }
            }
        }

        /// <summary>
        /// Mute all Toggle command
        /// </summary>
        public RelayCommand MuteToggleCommand
        {
            get
            {
                if (masterMuteToggleCommand == null)
                    masterMuteToggleCommand = new RelayCommand(param => this.masterMuteToggle());
                return masterMuteToggleCommand;
            }
        }


        /// <summary>
        /// Counts Connected devices from a snapshot, skipping null entries.
        /// </summary>
        public int NumberOfConnectedDevices
        {
            get
            {
                int count = 0;
                foreach (AirplayDevice device in devices.ToArray())
                {
                    if (device != null && device.Status == AirplayDevice.DeviceStatus.Connected)
                    {
                        count++;
                    }

                }

                return count;
            }
        }

        /// <summary>
        /// Only Status changes from devices affect the aggregate. The lock serialises recomputation
        /// with the removals in loadDeviceListWithManualDevices and ServiceLost.
        /// </summary>
        void device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DeviceControllerStatusEnum status;
            lock (lockForDevicePropertyChanged)
            {
                if (e.PropertyName == "Status")
                {
                    status = findStatus();
                    // Assigned only on a real change, so Status notifications fire only on
                    // transitions.
                    if (Status != status)
                    {
                        Status = status;
                    }
                }
            }
        }

        /// <summary>
        /// The first device in list order with a Connecting, Disconnecting or Connected status
        /// decides the result; with [Connected, Connecting] the result is Connected. An empty list,
        /// or one with no device in these states, gives Disconnected.
        /// </summary>
        private DeviceControllerStatusEnum findStatus()
        {
            foreach (AirplayDevice dev in devices.ToArray())
            {
                if (dev.Status == AirplayDevice.DeviceStatus.Connecting)
                    return DeviceControllerStatusEnum.Connecting;

                if (dev.Status == AirplayDevice.DeviceStatus.Disconnecting)
                    return DeviceControllerStatusEnum.Disconnecting;

                if (dev.Status == AirplayDevice.DeviceStatus.Connected)
                    return DeviceControllerStatusEnum.Connected;
            }

            return DeviceControllerStatusEnum.Disconnected;
        }

        /// <summary>
        /// Rebuilds everything: it disposes the browser, disconnects and disposes every device,
        /// unregisters them from AudioSource, clears the list, reloads manual devices and starts a
        /// new browser, whose failures reach the caller.
        /// </summary>
        public void refreshBrowsing()
        {
            try
            {
                if (browser != null)
                {
                    browser.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A failing browser dispose is only logged, so the rebuild continues.
                Trace.TraceError("DC: Unable to Dispose Browser during rrefresh" + ex.Message);
                SignalSender.SendSignal("DC_Unable_Dispose_Browser_Refresh" + ex.Message);
            }

            if (devices != null)
            {
                foreach (AirplayDevice device in devices)
                {
                    if (device != null)
                    {
                        if (device.Status == AirplayDevice.DeviceStatus.Connected || device.Status == AirplayDevice.DeviceStatus.Connecting)
                        {
                            //Need to disconnect the device
                            device.ConnectToggleCommand.Execute(null);
                        }
                        // Disposing does not remove the device from the collection, so the live
                        // enumeration stays valid; the list is cleared afterwards.
                        device.Dispose();
                    }
                }
            }
            if (AudioSource.IsInstanceAlive())
            {
                AudioSource.Instance.UnregisterAllDevices();
            }

            devices.Clear();

            // With the list just emptied, DeviceForFullName finds nothing, so every saved manual
            // device is created again and may auto-connect.
            loadDeviceListWithManualDevices();

            // Forces the aggregate to Disconnected after the reload, whatever findStatus would
            // report.
            Status = DeviceControllerStatusEnum.Disconnected;
            try
            {

                startBrowser();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Handles a Bonjour announcement under syncService: invalid names and the ignore ID are
        /// skipped. A new ID creates a device with one reference, while a known ID gains a
        /// reference and takes the new name; "A1@Den" then "A1@Lounge" gives References 2 and
        /// FullName "A1@Lounge".
        /// </summary>
        public void ServiceFound(object o, ServiceBrowseEventArgs args)
        {
            Trace.WriteLine("Device Controller: Service Found:" + args.Service.Name);
            lock(syncService)
            {
                // validate the name
                if (AirplayDevice.isNameValid(args.Service.Name) == false)
                {
                    Trace.WriteLine("Device Controller: Invalid Service Name: "+ args.Service.Name);
                    SignalSender.SendSignal("ErrorInvalidServiceName_" + args.Service.Name);
                    return;
                }
                // Check ignore for duplicate
                try
                {
                    if(ignoreID!=null && ignoreID.Length >0)
                    {
                        // A name with no '@' is compared whole; ToUpper on both sides makes the
                        // match case-insensitive.
                        if (args.Service.Name.Split('@')[0].ToUpper() == IgnoreID.ToUpper())
                        {
                            Trace.WriteLine("Ignore ID Matched 923");
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the check drops the announcement instead of risking an
                    // unwanted device.
                    Trace.TraceError("Unable to check ignore ID 929: " + ex.Message);
                    return;
                }
                //this is for existing connection just add one to the referances and rename so the 
                //old device can recconect as the same name.
                int index = findServiceinList(args.Service.Name);
                if (index == -1)
                {
                    AirplayDevice pDevice = new AirplayDevice(args.Service.Name);
                    pDevice.References = 1;
                    pDevice.InterfaceIndex = args.Service.NetworkInterface;
                    pDevice.ServiceType = args.Service.RegType;
                    pDevice.Domain = args.Service.ReplyDomain;

                    pDevice.PropertyChanged += new PropertyChangedEventHandler(device_PropertyChanged);

                    // If the application does not come alive, the process exits with code 1 after
                    // a 3 s pause.
                    if (EnvironmentCheck.WaitForCurrentAppToComeAlive() == false)
                    {
                        SignalSender.SendSignal("ERR_DC_EV_EXIT1");
                        Thread.Sleep(3000);
                        System.Environment.Exit(1);
                    }

                    // Invoke blocks until the UI thread has added the device, while syncService is
                    // still held, so a ServiceLost for the same device cannot run before the add.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            devices.Add(pDevice);

                            if (Global.Settings.Default.AutoConnect || pDevice.AutoConnect)
                            {
                                if (pDevice.IsHidden == false)
                                {
                                    pDevice.ConnectToggleCommand.Execute(null);
                                    pDevice.AllowReconnect = true; // Set Reconnect after connected has been processed
                                }
                            }
                        }));

                    Trace.WriteLine("Device Controller: New Device Added: " + args.Service.Name);
                    // Raised on the browser's callback thread, not the UI thread.
                    NotifyPropertyChanged("DeviceCount");
                }
                else
                {
                    Trace.WriteLine("Device Controller: Duplicate device: " + args.Service.Name);
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                        () =>
                            {
                                // Index found before the dispatcher call; it stays valid because
                                // removals also run under syncService.
                                devices[index].References += 1;
                                if (devices[index].FullName != args.Service.Name)
                                {
                                    devices[index].FullName = args.Service.Name;
                                }
                            }));
                }
            }
            
        }

        /// <summary>
        /// Drops one reference per Bonjour removal and tears the device down only at zero; a device
        /// found twice survives the first loss with References 1.
        /// </summary>
        public void ServiceLost(object o, ServiceBrowseEventArgs args)
        {
            lock (syncService)
            {
                Trace.WriteLine("Service Lost: " + args.Service.Name);

                // Check ignore for duplicate
                try
                {
                    if (ignoreID != null && ignoreID.Length > 0)
                    {
                        if (args.Service.Name.Split('@')[0].ToUpper() == IgnoreID.ToUpper())
                        {
                            Trace.WriteLine("Ignore ID Matched 1032");
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Unable to check ignore ID 1039: " + ex.Message);
                    return;
                }

                int index = findServiceinList(args.Service.Name);
                if (index != -1)
                {
                    AirplayDevice device = devices[index];
                    try
                    {
                        // A failure here is only reported, and the zero check below still runs on
                        // whatever count remains.
                        device.References -= 1;
                    }
                    catch (Exception e)
                    {
                        SignalSender.SendSignalAsync("EXC_DC_SL_1_" + e.Message);
                    }
                    if (device.References == 0)
                    {
                        if (device.Status == AirplayDevice.DeviceStatus.Connected)
                        {
                            //Need to disconnect the device
                            device.ConnectToggleCommand.Execute(null);
                        }

                        device.Dispose();
                        // Unregistering from AudioSource happens after Dispose and before the list
                        // removal.
                        if (AudioSource.IsInstanceAlive())
                        {
                            AudioSource.Instance.UnRegisterDevice(device);
                        }

                        // Removal runs synchronously on the UI thread, so findStatus below no
                        // longer sees the device.
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                            () => devices.Remove(device)));

                        Trace.WriteLine("Service Removed: " + args.Service.Name);
                        lock (lockForDevicePropertyChanged)
                        {
                            // Assigned without comparing, so a Status notification fires even if
                            // the aggregate did not change.
                            Status = findStatus();
                        }
                        NotifyPropertyChanged("DeviceCount");
                    }
                    else
                    {
                        Trace.WriteLine("Service Not Removed, as there are pending references: " + args.Service.Name);
                    }
                }
            }
        }
        
        /// <summary>
        /// Compares the ID part of the service name with each device's UniqueID and returns the
        /// first match's index, or -1; a null service name ends up in the catch and also gives -1.
        /// </summary>
        private int findServiceinList(String serviceName)
        {
            try
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    if (idForFriendlyName(serviceName).Equals(devices[i].UniqueID))
                    {
                        return i;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("DC 1190; " + ex.Message);
            }

            return -1;
        }

        // Extracts the device/base name
        private string friendlyNameForServiceName(String serviceName)
        {
            try
            {
                // Splits only at the first '@': "A1@Den@X" gives "Den@X", and a name without '@'
                // throws inside the try and yields null.
                return serviceName.Split(new char[] { '@' }, 2)[1];
            }
            catch
            {
                return null;
            }
        }

        // Extracts the ID given the service name
        private string idForFriendlyName(String serviceName)
        {
            try
            {
                // With no '@' the whole name comes back; a null name throws inside the try and
                // yields null.
                return serviceName.Split(new char[] { '@' }, 2)[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Disposes the browser, every device and the AudioSource; devices is set to null, while
        /// instance is left in place, so IsInstanceAlive still returns true afterwards.
        /// </summary>
        public static void Dispose()
        {
            if (instance != null)
            {
                if (instance.disposing == true)
                {
                    return;
                }
                instance.disposing = true;
                try
                {
                    // Failures here are only logged, so the devices and audio source are still
                    // released.
                    instance.browser.Dispose();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("DC: Unable to Dispose Browser" + ex.Message);
                    SignalSender.SendSignal("DC_Unable_Dispose_Browser" + ex.Message);
                }
                if (instance.devices != null)
                {
                    foreach (AirplayDevice device in instance.devices)
                    {
                        if (device != null)
                        {
                            device.Dispose();
                        }
                    }
                    instance.devices = null;
                }
                if (AudioSource.IsInstanceAlive())
                {
                    AudioSource.Dispose();
                }
            }
        }

        /// <summary>
        /// True once CreateInstance has run; the static Dispose does not reset it.
        /// </summary>
        public static Boolean IsInstanceAlive()
        {
            if (instance != null)
            {
                return true;
            }
            return false;
        }

        public static DeviceController Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Each call builds a fresh controller and replaces the stored one; no browsing starts and
        /// no manual devices are loaded until refreshBrowsing runs.
        /// </summary>
        public static DeviceController CreateInstance()
        {
            instance = new DeviceController();
            return instance;
        }        
    }
}
