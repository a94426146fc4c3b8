/*
 * Maps NTP wall-clock times to RTP sample timestamps at a fixed sample rate. It uses the reference
 * pair from the latest sync packet. Sync and GetRTPTimeAtNTPTime share that pair under one lock,
 * and lookups return null until the first Sync.
 */
namespace AirTunesCommon {
    class SyncInformation {
        public uint SampleRate = 44100;
        NTPTime ntpRefPoint = null;
        RTPTime rtpRefPoint = null;
        public bool SyncInfoValid = false;
        object syncRoot = new object();

        public void Sync(SyncPacket syncPacket) {
            lock (this.syncRoot) {
                this.ntpRefPoint = syncPacket.ntpTime;
                this.rtpRefPoint = syncPacket.rtpTime;
                this.SyncInfoValid = true;
            }
        }


        public RTPTime GetRTPTimeAtNTPTime(NTPTime nTime) {
            lock (this.syncRoot) {
                if (!SyncInfoValid)//not synced yet
                    return null;

                // The offset goes through the branch that keeps it non-negative, because NTPTime
                // subtraction returns null for a negative result.
                if (nTime >= this.ntpRefPoint) {
                    NTPTime diff = nTime - this.ntpRefPoint;
                    RTPTime time = new RTPTime();
                    time.timestamp = ntpTimeToSamples(diff) + this.rtpRefPoint.timestamp;
                    return time;
                } else {
                    NTPTime diff = this.ntpRefPoint - nTime;
                    RTPTime time = new RTPTime();
                    // Under C#'s default unchecked arithmetic this wraps modulo 2^32 when the
                    // offset is larger than the reference timestamp.
                    time.timestamp = this.rtpRefPoint.timestamp - ntpTimeToSamples(diff);
                    return time;
                }
            }
        }

        uint ntpTimeToSamples(NTPTime ntpTime) {
            uint samples = 0;
            // 2 seconds plus half a second of fraction at 44100 Hz gives 88200 + 22050 = 110250
            // samples.
            samples = ntpTime.integer * SampleRate;
            samples += (uint)(ntpTime.fraction / 4294967295.0 * SampleRate);
            return samples;
        }
    }
}
