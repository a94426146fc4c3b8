/*
 * Gives speaker code one shared object for reading the relay's stream state. Each member forwards
 * to Relay when it is set and otherwise returns false, 0 or null, so callers need no null check.
 * CreateInstance builds the instance once under a lock; Dispose only drops the reference, so a
 * later CreateInstance makes a fresh one with Relay unset. Latency, mode and glitch count are
 * fixed values.
 */
using AirTunesCommon.Crypto;
using TuneRelay;

namespace Renrilin
{
    /// <summary>
    /// The speakers' view of the sender's stream: a singleton that hands each call on to the
    /// Relay that SystemController sets.
    /// </summary>
    internal class AudioSource
    {
        /// <summary>
        /// The sender's playback latency in RTP samples, two seconds at 44100 Hz: a speaker
        /// counts as buffered once this many samples have passed since its first packet.
        /// </summary>
        const uint SenderLatencyInRTP = 88200;

        /// <summary>
        /// Read without the lock by Instance and IsInstanceAlive; null before CreateInstance and
        /// after Dispose.
        /// </summary>
        static AudioSource instance = null;
        static readonly object instanceLock = new object();

        public static void CreateInstance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new AudioSource();
                }
            }
        }

        public static AudioSource Instance
        {
            get { return instance; }
        }

        public static bool IsInstanceAlive()
        {
            return instance != null;
        }

        public static void Dispose()
        {
            lock (instanceLock)
            {
                // Leaves Relay and its devices untouched.
                instance = null;
            }
        }

        public Relay Relay { get; set; }

        public bool RegisterDevice(AirplayDevice device)
        {
            // False both when no relay is set and when the relay refuses the device.
            return Relay != null && Relay.RegisterDevice(device);
        }

        public void UnRegisterDevice(AirplayDevice device)
        {
            if (Relay != null)
            {
                Relay.UnregisterDevice(device);
            }
        }

        public void UnregisterAllDevices()
        {
            if (Relay != null)
            {
                Relay.UnregisterAllDevices();
            }
        }

        public ushort CurrentSeqNum
        {
            // Sequence number and timestamp both read 0 until a relay is set.
            get { return Relay != null ? Relay.CurrSeqNum : (ushort)0; }
        }

        public uint RTPTimestamp
        {
            get { return Relay != null ? Relay.CurrRTPNum : 0; }
        }

        public bool UDPPacketsReceptionIsActive
        {
            get { return Relay != null && Relay.UDPPacketsReceptionIsActive; }
        }

        public CryptoInfo CryptoInfo
        {
            get { return Relay != null ? Relay.CryptoInfo : null; }
        }

        public int ControlPortNumber
        {
            get { return Relay != null ? Relay.ControlPortNumber : 0; }
        }

        public int TimingPortNumber
        {
            get { return Relay != null ? Relay.TimingPortNumber : 0; }
        }

        public uint bufferSizeInRTP
        {
            // Fixed at 88200 whatever the relay is doing.
            get { return SenderLatencyInRTP; }
        }

        public string StreamingMode
        {
            get { return "Relay"; }
        }

        public bool IsStreaming
        {
            // Streaming means a relay exists and has a buffer.
            get { return Relay != null && Relay.Buffer != null; }
        }

        public int CaptureGlitches
        {
            get { return 0; }
        }

        /// <summary>
        /// Not taken from the relay; holds whatever was last assigned, 0 at first.
        /// </summary>
        public int NumberOfDrops { get; set; }
    }
}
