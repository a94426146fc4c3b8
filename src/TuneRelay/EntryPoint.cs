/*
 * Starts the program. It scans the arguments for a silent-start switch and shows a splash screen
 * unless that switch was found. It then hands control to a SingleInstanceManager, whose Run call
 * carries the rest of the application's lifetime. Any exception that escapes Run ends in a
 * critical-error message box.
 */
using System;
using Renrilin;
using System.Windows;
using TuneRelay.Properties;
using GarnoRio.AirTunesServer;
using System.Security.Cryptography.X509Certificates;
using Global;
using License;
using Common.Analytics;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Xml.XPath;
using System.Windows.Controls;
using Microsoft.Win32.SafeHandles;

namespace TuneRelay
{
	// contains entry point
	public class EntryPoint
	{
		public static SplashScreen SplashScreen;

		[STAThread]
		public static void Main(string[] args)
		{
			// Do you need to silent start?
			if (args.Length > 0)
			{
				// The comparison goes through ToUpper, so silent and Silent also match, and the
				// switch may appear at any position.
				foreach (var arg in args)
					if (arg.ToUpper() == "SILENT")
						GlobalFlags.SilentStart = true;
			}

			// show splash screen automatically
			if (!GlobalFlags.SilentStart)
			{
				SplashScreen = new SplashScreen("Images/Icon_128.png");
				// Passing false turns off auto-close, so the splash stays up until something calls
				// Close on this public field.
				SplashScreen.Show(false);
			}

			// create a single instance manager
			var singleInstance = new SingleInstanceManager();

			try
			{
				singleInstance.Run(args);
			}
			catch(Exception ex)
			{
				MessageBox.Show("Critical Error: " + ex.Message, "TuneRelay", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
