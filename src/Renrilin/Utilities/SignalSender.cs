/*
 * Sends short text signals, such as heartbeats, feedback and crash reports, as the query string of
 * an HTTP GET to a fixed URL. SendSignal filters by settings and a per-process count, then
 * enqueues under syncRoot and starts a lowest-priority background thread on first use. That thread
 * drains the queue, sleeping a second when it is empty, and sendSignalToSupport truncates each
 * message and starts the request without waiting. A caught failure sets ignoreSending, which stops
 * sending until the heartbeat timer clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;


namespace Renrilin.Utilities
{
    static class SignalSender
    {
        
      
        /// <summary>
        /// The message is appended after '?' as the whole query string.
        /// </summary>
        const string SignalBaseURL = "http://signals.example/Signal.xml";

        static bool ignoreSending = false;
        static Timer heartBeatTimer = null;
        static Thread signalSenderThread = null;
        /// <summary>
        /// Created on the first signal that gets past the filters; the worker thread is started
        /// after it exists.
        /// </summary>
        static Queue<string> signalQ = null;
        static object syncRoot = new object();

        /// <summary>
        /// Runs for the life of the process. Any exception stops the thread and sets ignoreSending,
        /// which blocks sending until the next heartbeat clears it; the next signal then starts a
        /// new thread.
        /// </summary>
        static void signalSenderThreadEntry()
        {
            try
            {
                
                while(true)
	            {
		            string msg;
                    // With more than 15 pending, each pass drops one ordinary signal and sends
                    // only feedback or crash ones, until the backlog is back to 15.
                    if (signalQ.Count > 15)
                    {
                        lock (syncRoot) msg = signalQ.Dequeue();
                        if (msg.ToUpper().Contains("FEEDBACK") || msg.ToUpper().Contains("CRASH"))
                        {
                            sendSignalToSupport(msg);
                            continue;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    if (signalQ.Count > 0)
                    {
                        lock (syncRoot) msg = signalQ.Dequeue();
                        sendSignalToSupport(msg);
                    }
                    // Sleeps only when the queue is empty, so a backlog is sent without pauses.
                    if (signalQ.Count == 0)
                    {
                        Thread.Sleep(1000);
                    }

                }
            }
            catch
            {
                ignoreSending = true;
                signalSenderThread = null;
            }
        }

        /// <summary>
        /// Counts signals that got past the settings filter, including ones then dropped by
        /// ignoreSending.
        /// </summary>
        static int signalsSent = 0;

        public static void SendSignal(string message)
        {
            Trace.WriteLine("SIG:" + message);
            // With signals disabled, only feedback goes through, plus crash messages when crash
            // reports are enabled.
            if (!Global.Settings.Default.SendSignals)
            {
                if (message.ToUpper().Contains("FEEDBACK"))
                {
                }
                else
                {
                    if (message.ToUpper().Contains("CRASH") && Global.Settings.Default.SendCrashReports)
                    {
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // After 100 signals, only feedback, crash and heartbeat messages go through; all these
            // checks ignore case via ToUpper.
            if (signalsSent > 100)
            {
                if (message.ToUpper().Contains("FEEDBACK") || message.ToUpper().Contains("CRASH") || message.ToUpper().Contains("HEARTBEAT"))
                {
                }
                else
                {
                    return;
                }
             
            }
            signalsSent++;

            if (ignoreSending)
            {
                return;
            }
            try
            {
                lock (syncRoot)
                {
                    if (signalQ == null)
                    {
                        signalQ = new Queue<string>();
                    }
                    if (signalSenderThread == null)
                    {
                    
                        // Created inside the lock, so two concurrent callers cannot both start a
                        // thread.
                        signalSenderThread = new Thread(new ThreadStart(signalSenderThreadEntry));
                        signalSenderThread.Priority = ThreadPriority.Lowest;
                        signalSenderThread.IsBackground = true;
                        signalSenderThread.Start();
                    }
                    signalQ.Enqueue(message);
                }
            }
            catch
            {
                ignoreSending = true;
            }
                
        }

        private static void sendSignalToSupport(string message)
        {

            // The prefix marks messages sent while the application is closing and counts toward
            // the length limit.
            if (Global.GlobalFlags.Closing)
            {
                message = "XX" + message;
            }

            // Feedback and crash messages keep up to 1500 characters and others up to 150, so a
            // 200-character heartbeat is cut to 150.
            if (message.ToUpper().Contains("FEEDBACK") || message.ToUpper().Contains("CRASH"))
            {
                if (message.Length > 1500)
                {
                    message = message.Substring(0, 1500);
                }
            }
            else
            {
             
                if (message.Length > 150)
                {
                    message = message.Substring(0, 150);
                }
            }

            if (ignoreSending)
            {
                return;
            }
            try
            {
                WebClient wc = new WebClient();
                wc.Proxy = null;
                // The request only starts here, so failures in the response never reach this
                // catch.
                wc.DownloadStringAsync(new Uri(SignalBaseURL+"?"+message));
            }
            catch
            {
                ignoreSending = true;
            }

        }
        /// <summary>
        /// Same as SendSignal, which already returns after enqueuing.
        /// </summary>
        public static void SendSignalAsync(string message)
        {
            SendSignal(message);
        }
        
        public static void StartHeartBeat()
        {
            if (!Global.Settings.Default.SendSignals)
            {
                return;
            }

            try
            {

                if (heartBeatTimer == null)
                {
                    // Created once; the first heartbeat fires after 2 minutes, then one every
                    // hour.
                    heartBeatTimer = new Timer(SendHeartbeat, null, 120000,3600000);
                }
            }
            catch 
            {
            }
        }
         
        public static void SendHeartbeat(object state)
        {
            try
            {
                // Clearing the flag first lets the heartbeat itself go out, and that signal starts
                // a new worker if the old one stopped.
                ignoreSending = false;

                if (!AudioSource.IsInstanceAlive())
                {
                    SignalSender.SendSignal("HeartBeat_AudioSourceDead");
                    return;
                }
                if (!DeviceController.IsInstanceAlive())
                {
                    SignalSender.SendSignal("HeartBeat_DeviceControllerDead");
                    return;
                }

                try
                {
                    // Joins the counts and states with underscores, so 3 devices with 1 connected
                    // give HeartBeat_3_1_ followed by mode, drops, streaming flag and glitches.
                    SignalSender.SendSignal("HeartBeat_" + DeviceController.Instance.DeviceCount + "_" + DeviceController.Instance.NumberOfConnectedDevices
                    + "_" + AudioSource.Instance.StreamingMode + "_" + AudioSource.Instance.NumberOfDrops + "_" + AudioSource.Instance.IsStreaming + "_" + AudioSource.Instance.CaptureGlitches);
                }
                catch 
                {
                    SignalSender.SendSignal("HeartBeat_Exception");
                }
                // Resets the drop count so each heartbeat reports drops since the previous one.
                AudioSource.Instance.NumberOfDrops = 0;

            }
            catch
            {
            }
        }

      
    }
}
