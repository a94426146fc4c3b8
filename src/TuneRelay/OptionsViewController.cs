/*
 * Holds the editable state of an options window as one shared object that a GUI binds to, and each
 * setter raises PropertyChanged. The constructor copies the stored application settings and, when
 * the HTTP remote singleton exists, its current remote-control values. Edits stay in fields until
 * ok() writes them back or cancel() reloads them. ok() checks the remote password and port, pushes
 * the remote values to HTTPRemote and resets it if they changed, saves the settings, and adds or
 * removes a startup shortcut when the launch flag changed. Both ok() and cancel() clear the shared
 * instance, so the next access builds a fresh one from stored values.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Util;
using Renrilin.HTTPRemoteControl;
using System.IO;
using System.Windows.Forms;
using License;
using TuneRelay.Properties;


namespace TuneRelay
{
    class OptionsViewController : INotifyPropertyChanged
    {
        
        /// <summary>
        /// Volatile, so that the unlocked first null test in Instance sees a fully constructed
        /// object published under the lock by another thread.
        /// </summary>
        private static volatile OptionsViewController instance;
        /// <summary>
        /// Guards only the creation of the instance; reads of Instance after creation never take
        /// this lock.
        /// </summary>
        private static object syncRoot = new Object();


        // The GUI asks for these properties
        public string Version
        {
            get
            {
                // Computed on every read and not backed by a field, so no change notification is
                // ever raised for it.
                return GeneralUtils.ApplicationVersion().ToString();
            }
        }

        /// <summary>
        /// Read live from LicenseInfo each time; bound controls re-read it only when
        /// DeactivateLicense or UnlockLicense raise "IsUnlocked".
        /// </summary>
        public Boolean IsUnlocked
        {
            get
            {
                return LicenseInfo.IsUnlocked;
            }
        }

        public string KeyID
        {
            get
            {
                return LicenseInfo.KeyEmailID;
            }
        }


        #region Internal
        /// <summary>
        /// Listeners receive the property name as a string, so the names passed to
        /// NotifyPropertyChanged must match the property names exactly for bindings to update.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The constructor overwrites enableTracing from settings; the remote fields below keep
        /// their defaults (false, empty, 0) if HTTPRemote was not alive at construction.
        /// </summary>
        private bool enableTracing = false;
        private bool launchOnWindowsLogin;
        private bool autoCheckForUpdates;
        private bool sendCrashReports;
        private bool allowConnectionOverride;
        private string name;


        private bool runRemoteServer = false;
        private string remotePassword = "";
        private bool remoteRequiresPassword = false;
        private bool autoPortSelection = false;
        /// <summary>
        /// Stored as uint while HTTPRemote.ManualPort is int, so values are cast in both
        /// directions; a ManualPort of -1 becomes 4294967295 here, which ok() rejects unless
        /// AutoPortSelection is on.
        /// </summary>
        private uint remotePort;

        /// <summary>
        /// Setters store any value without checks; nothing is persisted until ok() runs.
        /// </summary>
        public Boolean SendCrashReports
        {
            get
            {
                return sendCrashReports;
            }
            set
            {
                sendCrashReports = value;
                NotifyPropertyChanged("SendCrashReports");
            }
        }

        public Boolean AllowConnectionOverride
        {
            get
            {
                return allowConnectionOverride;
            }
            set
            {
                allowConnectionOverride = value;
                NotifyPropertyChanged("AllowConnectionOverride");
            }
        }
        public Boolean LaunchOnWindowsLogin
        {
            get
            {
                return launchOnWindowsLogin;
            }
            set
            {
                launchOnWindowsLogin = value;
                NotifyPropertyChanged("LaunchOnWindowsLogin");
            }
        }

        public Boolean AutoCheckForUpdates
        {
            get
            {
                return autoCheckForUpdates;
            }
            set
            {
                autoCheckForUpdates = value;
                NotifyPropertyChanged("AutoCheckForUpdates");
            }
        }

        public Boolean EnableTracing
        {
            get
            {
                return enableTracing;
            }
            set
            {
                enableTracing = value;
                NotifyPropertyChanged("EnableTracing");
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }



        public Boolean RunRemoteServer
        {
            get
            {
                return runRemoteServer;
            }
            set
            {
                runRemoteServer = value;
                NotifyPropertyChanged("RunRemoteServer");
            }
        }

        public string RemotePassword
        {
            get
            {
                return remotePassword;
            }
            set
            {
                remotePassword = value;
                NotifyPropertyChanged("RemotePassword");
            }
        }

        public Boolean RemoteRequiresPassword
        {
            get
            {
                return remoteRequiresPassword;
            }
            set
            {
                remoteRequiresPassword = value;
                NotifyPropertyChanged("RemoteRequiresPassword");
            }
        }

        public Boolean AutoPortSelection
        {
            get
            {
                return autoPortSelection;
            }
            set
            {
                autoPortSelection = value;
                NotifyPropertyChanged("AutoPortSelection");
            }
        }

        /// <summary>
        /// Accepts any uint; the 1 to 65535 range is enforced only in ok().
        /// </summary>
        public uint RemotePort
        {
            get { return remotePort; }
            set
            {
                remotePort = value;
                NotifyPropertyChanged("RemotePort");
            }
        }

        #endregion

        /// <summary>
        /// Private, so the only way to get an object is through Instance.
        /// </summary>
        private OptionsViewController()
        {
            launchOnWindowsLogin = Settings.Default.LaunchOnWindowsStartup;
            autoCheckForUpdates = Settings.Default.AutoCheckForUpdates;
            sendCrashReports = Settings.Default.SendCrashReports;
            enableTracing = Settings.Default.EnableTracing;
            name = Settings.Default.Name;
            allowConnectionOverride = Settings.Default.AllowConnectionOverride;

            // Remote fields are read only when a remote instance already exists.
            if (HTTPRemote.IsInstanceAlive())
            {
                remoteRequiresPassword = HTTPRemote.Instance.RemoteRequiresPassword;
                remotePort = (uint) HTTPRemote.Instance.ManualPort;
                runRemoteServer = HTTPRemote.Instance.RunRemoteServer;
                remotePassword = HTTPRemote.Instance.RemotePassword;
                autoPortSelection = HTTPRemote.Instance.AutoPortSelection;
            }

        }



        public static OptionsViewController Instance
        {
            get
            {
                // Double-checked locking: this outer test skips the lock once an instance exists,
                // and the inner test stops two threads that both saw null from each constructing
                // one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new OptionsViewController();
                    }
                }

                return instance;
            }
        }


        /// <summary>
        /// Reports whether an instance is held without creating one; it returns false again after
        /// ok() or cancel() clear it.
        /// </summary>
        public static bool IsInstanceAlive()
        {
            if (instance == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public void ok()
        {
            Settings.Default.AutoCheckForUpdates = AutoCheckForUpdates;

            // The stored flag must be compared before it is overwritten on the next line,
            // otherwise the change could no longer be detected.
            Boolean reallyNeedToSetStartup = false;
            if (Settings.Default.LaunchOnWindowsStartup != LaunchOnWindowsLogin)
            {
                reallyNeedToSetStartup = true;
            }
            Settings.Default.LaunchOnWindowsStartup = LaunchOnWindowsLogin;

            Settings.Default.SendCrashReports = SendCrashReports;
            Settings.Default.EnableTracing = EnableTracing;
            Settings.Default.AllowConnectionOverride = AllowConnectionOverride;

            // A null or empty name is ignored: clearing the name box and pressing OK leaves
            // Settings.Default.Name unchanged.
            if (Name != null && Name.Length > 0)
            {
                if (Name != Settings.Default.Name)
                {
                    Settings.Default.Name = Name;
                }
            }

            Boolean needToResetHTTPRemote = false;


            // At most one message is shown. If either check fails, no remote value is pushed and
            // no reset happens, but the other settings are still saved and the instance is
            // cleared. The password check applies only when the server is on and a password is
            // required. The port check is skipped under auto port selection, so port 0 with auto
            // off gives the second message.
            if (RunRemoteServer && remoteRequiresPassword == true && (RemotePassword == null || RemotePassword.Length == 0))
            {
                System.Windows.MessageBox.Show("Password for remote cannot be empty", "TuneRelay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }else if (AutoPortSelection == false && (RemotePort > 65535 || RemotePort < 1))
            {
                System.Windows.MessageBox.Show("Port number for Remote is outside the range 1-65535", "TuneRelay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            else
            {
                // When no remote instance exists, the remote edits are not applied anywhere.
                if (HTTPRemote.IsInstanceAlive())
                {
                    // Differences are tested before assigning, because after the assignments below
                    // every value would match. RemotePort against the int ManualPort is compared
                    // as long.
                    if (
                        RunRemoteServer != HTTPRemote.Instance.RunRemoteServer ||
                        RemotePassword != HTTPRemote.Instance.RemotePassword ||
                        RemoteRequiresPassword != HTTPRemote.Instance.RemoteRequiresPassword ||
                        RemotePort != HTTPRemote.Instance.ManualPort ||
                        AutoPortSelection != HTTPRemote.Instance.AutoPortSelection
                        )
                    {
                        needToResetHTTPRemote = true;
                    }

                    // All five values are assigned even when none changed.
                    HTTPRemote.Instance.RunRemoteServer = this.RunRemoteServer;

                    HTTPRemote.Instance.RemoteRequiresPassword = this.RemoteRequiresPassword;

                    HTTPRemote.Instance.RemotePassword = this.RemotePassword;

                    HTTPRemote.Instance.ManualPort = (int)this.RemotePort;

                    HTTPRemote.Instance.AutoPortSelection = this.AutoPortSelection;
                }
            }


            // The flag can only be set inside the alive branch above, so the error message below
            // appears only if the remote instance is gone by the time of this second check.
            if (needToResetHTTPRemote == true)
            {
                if (HTTPRemote.IsInstanceAlive())
                {
                    HTTPRemote.Instance.Reset();
                }
                else
                {
                    System.Windows.MessageBox.Show("Error: Remote control settings could not be modified. Restart TuneRelay. Error Code: 455", "TuneRelay", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
            }


            // Saved after every settings field is written; this happens even when the remote
            // checks failed.
            Settings.Default.Save();


            // Errors from the shortcut update are only traced, so ok() still goes on to clear the
            // instance.
            try
            {
                if (reallyNeedToSetStartup == true)
                    SetStartup(Settings.Default.LaunchOnWindowsStartup);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("Could not set Launch on Windows Startup Value." + e);
            }
            // Forces the next Instance access to rebuild from stored values; references already
            // held by the GUI keep pointing at this object.
            instance = null;
        }

        /// <summary>
        /// Fields are reset directly rather than through the setters, so no PropertyChanged events
        /// fire and bound controls on this object are not told of the revert.
        /// </summary>
        public void cancel()
        {
            launchOnWindowsLogin = Settings.Default.LaunchOnWindowsStartup;
            autoCheckForUpdates = Settings.Default.AutoCheckForUpdates;
            sendCrashReports = Settings.Default.SendCrashReports;
            enableTracing = Settings.Default.EnableTracing;
            name = Settings.Default.Name;
            allowConnectionOverride = Settings.Default.AllowConnectionOverride;

            if (HTTPRemote.IsInstanceAlive())
            {
                runRemoteServer = HTTPRemote.Instance.RunRemoteServer;
                remotePassword = HTTPRemote.Instance.RemotePassword;
                remoteRequiresPassword = HTTPRemote.Instance.RemoteRequiresPassword;
                remotePort = (uint) HTTPRemote.Instance.ManualPort;
                autoPortSelection = HTTPRemote.Instance.AutoPortSelection;
            }
            instance = null;
        }

        /// <summary>
        /// Both events follow deactivation so that bindings re-read the live LicenseInfo values.
        /// </summary>
        public void DeactivateLicense()
        {
            LicenseInfo.Deactivate();
            NotifyPropertyChanged("IsUnlocked");
            NotifyPropertyChanged("KeyID");
        }

        /// <summary>
        /// The key is trimmed before activation. A null key throws inside the try and ends in a
        /// traced error and false. Notifications are raised only on success.
        /// </summary>
        public bool UnlockLicense(string key)
        {
            try
            {
                if (LicenseInfo.ActivateLicense(key.Trim()))
                {
                    NotifyPropertyChanged("IsUnlocked");
                    NotifyPropertyChanged("KeyID");
                    return true;
                }
                else
                {
                    return false;
                }
                
            }
            catch (Exception e)
            {
                Trace.TraceError("Error in Unlock License: " + e);
                return false;
            }
        }

        /// <summary>
        /// Uses the Windows Script Host COM shell to manage a "TuneRelay.lnk" shortcut in the
        /// current user's Startup folder.
        /// </summary>
        private void SetStartup(Boolean enable)
        {
            
            string startupFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            

            var shell = new IWshRuntimeLibrary.WshShell();
            string shortcutAddress = startupFolderPath + @"\TuneRelay.lnk";


            if (enable)
            {
                // CreateShortcut returns a shortcut object for the path, and Save writes it there,
                // replacing any existing file with this target, working directory and argument.
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutAddress);
                shortcut.WorkingDirectory = System.Windows.Forms.Application.StartupPath;
                shortcut.TargetPath = System.Windows.Forms.Application.ExecutablePath;
                shortcut.Arguments = "silent";
                shortcut.Save();
            }
            else
            {
                // Disabling when no shortcut exists does nothing.
                if (System.IO.File.Exists(shortcutAddress))
                {
                    System.IO.File.Delete(shortcutAddress);
                }
            }
        }


        private void NotifyPropertyChanged(String propertyName)
        {
            // The event is raised only when at least one handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
