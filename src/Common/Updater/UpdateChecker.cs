using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Global;
using Util;

namespace Common.Updater
{
    /// <summary>
    /// Reads the newest version from Constants.UpdateCheckURL on a background thread and, when it
    /// is newer than this one and not the version the user chose to skip, asks the user on the UI
    /// thread. The document there has this form, and nothing else in it is read:
    /// &lt;latestVersion&gt;&lt;version&gt;1.2.3.4&lt;/version&gt;&lt;url&gt;download address&lt;/url&gt;&lt;/latestVersion&gt;
    /// </summary>
    internal class UpdateChecker
    {
        static UpdateChecker instance = null;
        static readonly object instanceLock = new object();

        public static UpdateChecker Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new UpdateChecker();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Stops a check in progress and closes the dialog if it is open.
        /// </summary>
        public static void Dispose()
        {
            UpdateChecker checker;
            lock (instanceLock)
            {
                checker = instance;
                instance = null;
            }
            if (checker != null)
            {
                checker.stop();
            }
        }

        Thread checkThread = null;
        WebRequest request = null;
        /// <summary>
        /// Closes the open dialog. Kept as a delegate rather than the window itself, so that this
        /// class also loads where WPF is absent.
        /// </summary>
        Action closeDialog = null;
        bool stopped = false;

        /// <summary>
        /// Nothing is shown unless a newer version is found: failures only go to the trace.
        /// </summary>
        public void CheckForUpdate(bool silent)
        {
            if (checkThread != null && checkThread.IsAlive)
            {
                return;
            }
            checkThread = new Thread(new ThreadStart(checkThreadEntry));
            checkThread.Priority = ThreadPriority.Lowest;
            checkThread.IsBackground = true;
            checkThread.Start();
        }

        void checkThreadEntry()
        {
            try
            {
                request = WebRequest.Create(Constants.UpdateCheckURL);
                if (stopped)
                {
                    return;
                }
                string document;
                using (WebResponse response = request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    document = sr.ReadToEnd();
                }

                Version version;
                string url;
                if (IsUpdateOffered(document, GeneralUtils.ApplicationVersion(), Settings.Default.SkippedUpdateVersion, out version, out url))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => askUser(version, url)));
                }
            }
            catch (Exception e)
            {
                // Dispose aborting the request is not a failure.
                if (!stopped)
                {
                    Trace.TraceError("Update check failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// True when the version document names a version newer than current that is not the
        /// skipped one; a document that cannot be read offers nothing.
        /// </summary>
        internal static bool IsUpdateOffered(string document, Version current, string skippedVersion, out Version version, out string url)
        {
            version = null;
            url = null;
            try
            {
                XElement root = XDocument.Parse(document).Root;
                version = Version.Parse(root.Element("version").Value);
                url = root.Element("url").Value;
            }
            catch (Exception e)
            {
                Trace.TraceError("Update check, bad version document: " + e.Message);
                return false;
            }
            return version > current && version.ToString() != skippedVersion;
        }

        /// <summary>
        /// Runs on the UI thread; the dialog is modal, and Dispose closing it reads as
        /// RemindMeLater.
        /// </summary>
        void askUser(Version version, string url)
        {
            if (stopped)
            {
                return;
            }
            UpdateNotificationDialog dialog = new UpdateNotificationDialog(version.ToString());
            closeDialog = dialog.Close;
            dialog.ShowDialog();
            closeDialog = null;
            UserResponseToUpdateNotification response = dialog.UserResponse;

            if (response == UserResponseToUpdateNotification.Update)
            {
                try
                {
                    Process.Start(url);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Update download failed to open: " + e.Message);
                }
            }
            else if (response == UserResponseToUpdateNotification.SkipVersion)
            {
                Settings.Default.SkippedUpdateVersion = version.ToString();
                GeneralUtils.SaveSettings();
            }
        }

        void stop()
        {
            stopped = true;
            WebRequest r = request;
            if (r != null)
            {
                r.Abort();
            }
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (closeDialog != null)
                    {
                        closeDialog();
                    }
                }));
            }
            catch (Exception e)
            {
                Trace.TraceError("Update checker stop: " + e.Message);
            }
        }
    }
}
