/*
 * Starts the app as a single instance on top of the VB application base. The first launch runs
 * OnStartup, which migrates settings, sets a default name, checks Bonjour and raises process
 * priority before building the WPF App and running it on this thread. Later launches are routed to
 * the running process's OnStartupNextInstance, which activates the existing app.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Global;
using Util;
using Common.Analytics;
using System.Windows.Interop;
using System.Windows.Shell;
using Microsoft.Win32;

namespace TuneRelay
{
    public class SingleInstanceManager : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        App application;

        public SingleInstanceManager()
        {
            // Makes the base class send a second launch to the running process's
            // OnStartupNextInstance instead of running OnStartup again.
            this.IsSingleInstance = true;
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            // First time app is launched
            if (Properties.Settings.Default.SettingsUpgradeNeeded == true)
            {
                // Upgrade brings over the values stored for an earlier build; clearing the flag
                // and saving keeps this to once per upgrade, and the crash-report count starts
                // again from 0.
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.SettingsUpgradeNeeded = false;
                Properties.Settings.Default.CrashReportsSent = 0;
                Properties.Settings.Default.Save();
            }

            if (Properties.Settings.Default.Name == null || Properties.Settings.Default.Name.Length == 0)
            {
                // Next(0, 9999) gives 0 to 9998, padded to four digits, so 42 gives "TuneRelay
                // 0042".
                Properties.Settings.Default.Name = "TuneRelay " + new Random().Next(0, 9999).ToString().PadLeft(4, '0');
                Properties.Settings.Default.Save();
            }

            try
            {
                // An analytics failure is traced and start-up continues.
                Analytics.InitTrace();
            }
            catch (Exception ex)
            {
                Trace.TraceError("In Init Trace" + ex.Message);
            }

            // Without Bonjour the app never starts: the user may run the installer package, but
            // false is returned either way.
            if (!EnvironmentCheck.IsBonjourInstalled())
            {
                Trace.WriteLine("Bonjour Not Found");

                if (MessageBox.Show("Bonjour not found. Would you like to install it now?", "TuneRelay", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (EnvironmentCheck.Is64BitOperatingSystem)
                        {
                            // The .msi is opened through its shell association, looked up relative
                            // to the current directory.
                            System.Diagnostics.Process.Start("Bonjour64.msi");
                        }
                        else
                        {
                            System.Diagnostics.Process.Start("Bonjour.msi");
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Unable to install Bonjour." + e.Message);
                        System.Windows.MessageBox.Show("Unable to install Bonjour. Install iTunes to get Bonjour.", "TuneRelay");
                    }
                }
                return false;
            }

            // A stopped service only warns; the status text is matched for "RUN" in any case.
            if (!EnvironmentCheck.BonjourServiceStatus().ToUpper().Contains("RUN"))
            {
                Trace.TraceError("Bonjour Service is not running");
                MessageBox.Show("Apple Bonjour Service is not running.", "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            try
            {
                Process p = Process.GetCurrentProcess();
                // A failure to raise priority is only traced.
                p.PriorityClass = ProcessPriorityClass.High;
            }
            catch (Exception ex)
            {
                Trace.TraceError("ElevationFailed_" + ex.Message);
            }


            application = new App();
            application.InitializeComponent();
            // Blocks until the WPF app shuts down.
            application.Run();

            // False tells the base class not to start its own message loop, so the process ends
            // once Run returns.
            return false;
        }

        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);

            application.Activate();
            GlobalFlags.SilentStart = false;
        }
    }
}
