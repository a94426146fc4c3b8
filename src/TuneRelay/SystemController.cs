/*
 * Wires the streaming components together and limits how long an unlicensed user can stream. The
 * constructor starts the AirTunes server, builds the audio source and a Relay over that server,
 * links in the device controller, starts the HTTP remote and a heartbeat, and registers this
 * object as the server's player. Server property changes named IsStreaming drive a lock-guarded
 * step that starts, cancels or lets fire a one-shot 11-minute timer. When the timer fires while
 * the user is unlicensed and still streaming, the client is disconnected and a trial-expired
 * dialog is shown on the UI thread. Dispose tears the components down one by one, logging each
 * failure and carrying on.
 */
using System;
using System.Windows;
using Renrilin;
using Renrilin.HTTPRemoteControl;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using GarnoRio.AirTunesServer;
using System.Diagnostics;
using System.Windows.Controls;
using License;

namespace TuneRelay
{
    internal class SystemController : IDisposable, INotifyPropertyChanged, IAirtunesPlayer
	{
		public Server AirtunesServer { get; private set; }
		public DeviceController DeviceController { get; private set; }
		public AudioSource AudioSourceAdaptor { get; private set; }
		public event PropertyChangedEventHandler PropertyChanged;

		private Relay _relay;
		/// <summary>
		/// Serialises the trial logic, so two concurrent notifications cannot both see trialTimer
		/// as null and start two countdowns.
		/// </summary>
		private readonly object IsStreamingNotificationReceivedLock = new object();

		/// <summary>
		/// Non-null only while an unlicensed stream is being timed; every path that disposes it
		/// also sets it back to null.
		/// </summary>
		private Timer trialTimer = null;
		/// <summary>
		/// Created and closed only through dispatcher calls; elsewhere it is only checked for null
		/// before a hide is queued.
		/// </summary>
		private TrialExpiredDialog trialDialog = null;

        public SystemController()
        {
            AirtunesServer = new Server(Properties.Settings.Default.Name, false, "", null);
            AirtunesServer.Start();
            // The handler is attached only after Start, so IsStreaming changes raised during Start
            // itself are not seen here.
            AirtunesServer.PropertyChanged += new PropertyChangedEventHandler(AirTunesServer_PropertyChanged);

            AudioSource.CreateInstance();
            AudioSourceAdaptor = AudioSource.Instance;
            // The relay wraps the server and is shared with the audio source; its DeviceController
            // is set a few lines later, once that singleton exists.
            _relay = new Relay(AirtunesServer);
            AudioSourceAdaptor.Relay = _relay;

            DeviceController.CreateInstance();
			DeviceController = DeviceController.Instance;
			// The ID is read after Start has run on the server.
			DeviceController.IgnoreID = AirtunesServer.UniqueID;

			// Link relay and mic objects
			_relay.DeviceController = DeviceController;

			// Start HTTP Remote control
			HTTPRemote.CreateInstance();

			Renrilin.Utilities.SignalSender.StartHeartBeat();

            // Registration comes last, after DeviceController is set, so volume requests reach the
            // master volume instead of the zero fallback.
            AirtunesServer.RegisterPlayer(this);
		}

		void AirTunesServer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// StartsWith also matches any longer property name that begins with IsStreaming.
			if (e.PropertyName.StartsWith("IsStreaming"))
			{
				IsStreamingNotificationReceived();
			}
		}

		public bool IsStreaming
		{
			get
			{
				// Any exception from the server is logged and reported as not streaming.
				try
				{
					if (AirtunesServer.IsStreaming == true)
					{
						return true;
					}
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.TraceError("SysControl: IsStreaming: " + e.Message);
					return false;
				}

				return false;
			}
		}

		private void IsStreamingNotificationReceived()
		{
			lock(IsStreamingNotificationReceivedLock)
			{
				try
				{
					// Licensed: cancel any countdown and queue closing of an open dialog. The
					// early return also skips the IsStreaming notification at the end of this
					// method.
					if(LicenseInfo.IsUnlocked)
					{
						if(trialTimer != null)
						{
							trialTimer.Dispose();
							trialTimer = null;
						}

						// hide the trial dialog if its open
						if(trialDialog != null)
						{
							Application.Current.Dispatcher.BeginInvoke(new Action(() => hideTrialDialog()));
						}
						return;
					}
					else if(IsStreaming)
					{
						// launch the trial timer if its not already running
						if(trialTimer == null)
						{
							// 660000 ms is 11 × 60 × 1000; an Infinite period makes it fire only
							// once.
							trialTimer = new Timer(trialExpired, null, 660000, Timeout.Infinite); // 11 minutes in milliseconds
						}

						// hide the trial expired dialog
						if(trialDialog != null)
						{
							Application.Current.Dispatcher.BeginInvoke(new Action(() => hideTrialDialog()));
						}
					}
					else
					{
						// stop the trial timer if its running
						if(trialTimer != null)
						{
							trialTimer.Dispose();
							trialTimer = null;
						}
					}
				}
				catch(Exception e)
				{
					System.Diagnostics.Trace.TraceError("SC: 203" + e.Message);
				}
			}

			// notify observers about stream status change
			NotifyPropertyChanged("IsStreaming");
		}

		/// <summary>
		/// called when the timer expires while the user is NOT licensed
		/// </summary>
		/// <param name="state"></param>
		private void trialExpired(object state)
		{
			// shut the timer off
			if(trialTimer != null)
			{
				// Runs as a thread-pool timer callback, outside the notification lock; clearing
				// the field lets a later stream start a new countdown.
				trialTimer.Dispose();
				trialTimer = null;
			}

			// don't do anything if the license got unlocked while the time was counting
			if(LicenseInfo.IsUnlocked)
			{
				return;
			}

			// check if the stream is still in progress and shut it down
			if(IsStreaming)
			{
				// disconnect any clients
				disconnectAllServers();

				// pop up the trial expired dialog
				Application.Current.Dispatcher.BeginInvoke(new Action(() => showTrialDialog()));
			}
		}

		#region Trial Expired UI

		/// <summary>
		/// Runs on the UI thread through the dispatcher; closing any existing dialog first keeps at
		/// most one open.
		/// </summary>
		private void showTrialDialog()
		{
			// in case it's already open, hide the other one
			hideTrialDialog();

			trialDialog = new TrialExpiredDialog();
			trialDialog.Show();
		}

		private void hideTrialDialog()
		{
			if(trialDialog != null)
			{
				// Errors from Close are swallowed, so the field is cleared in every case.
				try
				{
					trialDialog.Close();
				}
				catch
				{
					// ignore it
				}

				trialDialog = null;
			}
		}
		#endregion Trial Expired UI

        private void disconnectAllServers()
        {
			// Only the server's currently connected client is disconnected.
			AirtunesServer.DisconnectConnectedClient();
        }

		private bool _disposing = false;
		public void Dispose()
		{
			// The flag is set before teardown starts, so repeat calls and re-entrant calls during
			// teardown return at once.
			if (_disposing)
			{
				return;
			}

			_disposing = true;

			try
			{
				// stop the trial expired UI stuff
				Application.Current.Dispatcher.Invoke(new Action(() => hideTrialDialog()));
			}
			catch
			{
				// does the program close before this gets a chance to execute?  nobody cares...
			}
		    
            // Teardown order is relay, server, HTTP remote, device controller, then audio source;
            // each step is wrapped so that a failure is logged and the later steps still run.
            if (_relay != null)
            {
                try
                {
                    _relay.Dispose();
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Relay Dispose Exception" + e.Message);
                }
            }

            if (AirtunesServer != null)
            {
                try
                {
                    AirtunesServer.Dispose();
                }
                catch(Exception e)
                {
                    System.Diagnostics.Trace.TraceError("Server Dispose Exception" + e.Message);
                }
            }

            // HTTPRemote is a static singleton, so its liveness is checked instead of a field.
            if (HTTPRemote.IsInstanceAlive())
            {
                try
                {
                    HTTPRemote.Dispose();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("HTTPRemoteControl Dispose Exception" + e.Message);
                }
            }

            if (DeviceController != null)
            {
                try
                {
                    DeviceController.Dispose();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("DeviceController Dispose Exception" + e.Message);
                }
            }

            if (AudioSourceAdaptor != null)
            {
                try
                {
                    // This static Dispose acts on the AudioSource singleton, not on the
                    // AudioSourceAdaptor reference itself.
                    AudioSource.Dispose();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError("AudioSource Dispose Exception" + e.Message);
                }
            }
		}

		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

        #region IAirtunesPlayer Members

        int IAirtunesPlayer.Volume
        {
            get
            {
                // Before DeviceController is set, reads return 0 and writes are dropped.
                if (DeviceController != null)
                {
                    return DeviceController.MasterVolume;
                }
                return 0;
            }
            set
            {
                if (DeviceController != null)
                {
                    DeviceController.MasterVolume = value;
                }
            }
        }

        void IAirtunesPlayer.Play(IAirTunesBuffer buffer, Func<uint> a_getCurrentSampleNumToPlay)
        {
            
        }

        void IAirtunesPlayer.Stop()
        {
            
        }

        void IAirtunesPlayer.Init()
        {
            
        }

        void IAirtunesPlayer.Close()
        {
            
        }
        #endregion
    }
}
