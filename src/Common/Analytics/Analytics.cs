/*
 * Sets up file tracing and uploads text reports. InitTrace picks a timestamped log file, prunes
 * old ones, points Trace at the new file and records its path. The CloseAndSend methods close
 * Trace so the file is flushed, then upload its contents. Every upload goes through
 * SendReportToServerBlocking, which posts UTF-8 text and traces failures instead of throwing; the
 * non-blocking variants run it on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Util;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Common.Analytics
{
    static class Analytics
    {
        /// <summary>
        /// Stays empty until InitTrace creates a log file; empty means there is no trace to upload.
        /// </summary>
        static string TraceFileLocation = "";

        public static void SendReportNonBlocking(string reportText)
        {
            ThreadPool.QueueUserWorkItem(f => SendReportToServerBlocking(reportText));
        }
        
        public static void CloseAndSendTraceNonBlocking()
        {
            try
            {
                // Closing the listeners flushes and releases the log file so File.ReadAllText sees
                // all of it.
                Trace.Close();
                if(TraceFileLocation.Length > 0)
                    ThreadPool.QueueUserWorkItem(f => SendReportToServerBlocking(File.ReadAllText(TraceFileLocation)));
            }
            catch (Exception e)
            {
                Trace.TraceError("Analytics Send Trace failed: " + e.Message);
            }
        }

        public static void CloseAndSendTraceBlocking()
        {
            try
            {
                Trace.Close();
                if (TraceFileLocation.Length > 0)
                    SendReportToServerBlocking(File.ReadAllText(TraceFileLocation));
            }
            catch (Exception e)
            {
                Trace.TraceError("Analytics Send Trace failed 2: " + e.Message);
            }
        }
        public static void SendReportToServerBlocking(string text)
        {
            try
            {
                // Reports over 50000 characters are replaced by a short notice, not cut down.
                if (text.Length > 50000)
                    text = "text too large";

                var request = WebRequest.Create("http://reports.example/analytics.cshtml");
                request.Method = "POST";
                request.ContentType = "text/plain; charset=utf-8";
                byte[] byteArray = Encoding.UTF8.GetBytes(text);
                // Set the ContentLength property of the WebRequest.
                int length = byteArray.Length;
                // ContentLength counts UTF-8 bytes, not characters, which matches the body because
                // StreamWriter writes UTF-8 without a byte order mark by default.
                request.ContentLength = length;
                // Get the request stream.
                Stream dataStream = request.GetRequestStream();
                // Write the data to the request stream.
                using (StreamWriter sw = new StreamWriter(dataStream))
                {
                    sw.Write(text);
                    sw.Flush();
                }

                // Get the response.
                WebResponse response = request.GetResponse();
                // The reply body is read and then ignored.
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    // Read the content.
                    string responseFromServer = sr.ReadToEnd();
                }
            }
            catch(Exception e)
            {
                Trace.TraceError("Analytics Send Text failed: " + e.Message);
            }
        }

        public static void InitTrace()
        {
            // With tracing off, every listener is removed and TraceFileLocation stays empty, so
            // the later trace sends upload nothing.
            if (!Global.Settings.Default.EnableTracing)
            {
                Trace.Listeners.Clear();
                return;
            }

            string logFolder = Environment.GetEnvironmentVariable("LocalAppData") + @"\TuneRelay\Log";
            // Keeps five older files in addition to the one created below.
            int maxTraceFiles = 5; //+1 (current trace file)
            if (!Directory.Exists(logFolder))
                Directory.CreateDirectory(logFolder);

            //Delete old log files
            var fileList = Directory.GetFiles(logFolder);
            if(fileList.Length > maxTraceFiles)
            {
                var dtList = new List<DateTime>();
                foreach(var file in fileList)
                {
                    try
                    {
                        // Uses the first 19 characters of the name as the timestamp; names that
                        // are shorter or do not parse are skipped and never deleted.
                        var timeString = Path.GetFileName(file).Remove("yyyy-MM-dd-HH-mm-ss".Length);
                        var dt = DateTime.ParseExact(timeString, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                        dtList.Add(dt);
                    }
                    catch{}
                }
                if(dtList.Count > maxTraceFiles)
                {
                    dtList.Sort();
                    // After sorting oldest first, deletes the Count - 5 oldest; 8 dated files
                    // removes 3.
                    for(int i=0 ; i<(dtList.Count-maxTraceFiles) ; i++)
                    {
                        // Rebuilds the name from the parsed date, so only files named exactly
                        // timestamp plus ".log" are deleted.
                        File.Delete(logFolder + "\\" + dtList[i].ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + ".log");
                    }
                }
            }


            // Names resolve to the second, so two starts within one second get the same file name.
            TraceFileLocation = logFolder + "\\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + ".log";
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new TextWriterTraceListener(TraceFileLocation)); //File trace listener
            // The opening lines record when the run started, OS, core count, assembly version,
            // working directory and bitness.
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));
            Trace.WriteLine(Environment.OSVersion + ", Cores:" + Environment.ProcessorCount);
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Trace.WriteLine("Version:" + version);
            Trace.WriteLine("Directory: " + Directory.GetCurrentDirectory());
            if (EnvironmentCheck.Is64BitOperatingSystem)
            {
                Trace.WriteLine("64 bit OS");
            }
            else
            {
                Trace.WriteLine("32 bit OS");
            }
        }
    }
}
