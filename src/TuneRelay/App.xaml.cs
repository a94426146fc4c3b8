/*
 * Starts the WPF application by hooking a process-wide unhandled-exception handler and then
 * showing the main window, with any failure on first show reported in a message box. The crash
 * handler logs the error, saves it to a file, optionally sends a limited number of crash reports,
 * shows a message unless shutdown is in progress, and then ends the process. Activate reuses the
 * window created in OnStartup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Global;
using Common.Analytics;

namespace TuneRelay
{
	public partial class App : Application
	{
		private MainWindow window;

		private DateTime TimeOfLaunch = DateTime.Now;

		protected override void OnStartup(StartupEventArgs e)
		{
            // Set exception handler
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered before the window is built, so exceptions thrown while constructing it
            // also reach the crash handler.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            base.OnStartup(e);

			window = new MainWindow();
			
			try
			{
				window.Show();
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.ToString());
				Trace.Flush();
				MessageBox.Show("Unable to start: " + ex.Message, "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Error);
			}

			// flush logs
			Trace.Flush();
		}

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
			try
			{
				// log unhandled exceptions
				var ex = e.ExceptionObject as Exception;
				Trace.TraceError("Global Exception handler: " + sender.ToString() + ": " + ex.Message);
				Trace.Flush();

				var logFolder = Environment.GetEnvironmentVariable("LocalAppData") + "\\TuneRelay\\Log";
				if (!Directory.Exists(logFolder))
				{
					Directory.CreateDirectory(logFolder);
				}

				var logFile = logFolder + "\\error.log";
				// The file is overwritten on each crash, so only the latest message and stack
				// trace are kept.
				File.WriteAllText(logFile, ex.Message + "\n\n" + ex.StackTrace);

				// send crash report if allowed
				if (TuneRelay.Properties.Settings.Default.SendCrashReports && TuneRelay.Properties.Settings.Default.CrashReportsSent < 4)
				{
					Analytics.SendReportNonBlocking("CRASH" + ex.Message + "\n\n" + ex.StackTrace);
					Analytics.CloseAndSendTraceNonBlocking();
					TuneRelay.Properties.Settings.Default.CrashReportsSent += 1;
					TuneRelay.Properties.Settings.Default.Save();
					// Gives the non-blocking sends time to run before the finally block ends the
					// process.
					Thread.Sleep(2000);
				}

				if (!GlobalFlags.Closing)
				{
					if (ex.Message.ToUpper().Contains("MONO.ZERO"))
					{
						MessageBox.Show("Whoops! A critical error occurred. Check permissions for TuneRelay in firewall. Contact support@store.example with this message: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else if (ex.Message.Contains("65563"))
					{
						MessageBox.Show("Whoops! The Bonjour service is not running! Start the service and retry. Contact support@store.example for any further support", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else
					{
						MessageBox.Show("Whoops! A critical error occurred in TuneRelay.Contact support@store.example with this message: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}

					Thread.Sleep(2000);
				}
			}
			catch (Exception inner)
			{
				Trace.TraceError("119: " + inner.Message);
			}
			finally
			{
				try
				{
					// Sits in finally, so the process ends even if logging or the dialog above
					// threw.
					Environment.Exit(0);
				}
				catch
				{
				}
			}
        }

		public void Activate()
		{
			try
			{
				// Exits with code 1 instead of showing the window when shutdown is in progress or
				// no window exists.
				if (GlobalFlags.Closing)
				{
					Environment.Exit(1);
					return;
				}

				if (window == null)
				{
					Environment.Exit(1);
					return;
				}

				window.ShowWindowAtDefaultPosition();
			}
			catch (NullReferenceException ex)
			{	// closing while undocking		
				if (GlobalFlags.Closing == true)
				{
					Environment.Exit(1);
					return;
				}
				// Outside shutdown, the exception is logged and swallowed, so the app keeps
				// running.
				Trace.TraceError("Activate: " + ex);
			}
			catch (Exception ex)
			{
				if (GlobalFlags.Closing == true)
				{
					Environment.Exit(1);
					return;
				}
				Trace.TraceError("Activate: " + ex);
			}
		}

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
			Trace.Flush();
        }
	}
}
