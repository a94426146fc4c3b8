/*
 * Holds an NTP timestamp as a 32-bit seconds part and a 32-bit fraction of a second, and reads and
 * writes it as 8 big-endian bytes. Arithmetic and comparisons convert both operands to double
 * seconds and rebuild the result through FromDouble. Subtraction and FromDouble return null for a
 * negative result, so callers compare first. The millisecond helpers map between the fraction and
 * whole milliseconds 0..999 and truncate both ways.
 */
using System;
using System.Linq;

namespace AirTunesCommon {
    class NTPTime {
        public const int SizeOfNTPTime = 8;
        public uint integer;
        public uint fraction;

        public double DoubleValue {
            get {
                // The fraction is divided by 2^32-1, not 2^32, so the largest fraction reads as a
                // full extra second; integer 5 with fraction 2147483648 gives about 5.5.
                return this.integer + this.fraction / 4294967295.0;
            }
        }

        public int Milliseconds {
            get {
                // Truncates toward zero; fraction 2147483648 gives 500.
                return (int)(this.fraction / 4294967295.0 * 1000);
            }
        }

        public long TotalMilliseconds{
            get {
                // The long multiply keeps large seconds from wrapping; integer 5000000 gives
                // 5000000000.
                return this.integer * 1000L + Milliseconds;
            }
        }

        public static NTPTime deserialize(byte[] bytes, int offset) {
            // Returns null instead of throwing when fewer than 8 bytes remain after offset.
            if (offset + SizeOfNTPTime > bytes.Length)
                return null;

            byte[] integer = new byte[4];
            byte[] fraction = new byte[4];

            Buffer.BlockCopy(bytes, offset, integer, 0, 4);
            Buffer.BlockCopy(bytes, offset + 4, fraction, 0, 4);

            NTPTime time = new NTPTime();

            // Reverse turns the big-endian wire bytes into the order BitConverter reads on
            // little-endian machines.
            time.integer = BitConverter.ToUInt32(integer.Reverse().ToArray(), 0);
            time.fraction = BitConverter.ToUInt32(fraction.Reverse().ToArray(), 0);

            return time;
        }

        public static uint MillisecondsToFraction(uint millisecs) {
            // Values of 1000 or more are not below one second, so they map to a fraction of 0.
            if (millisecs > 999)
                return 0;

            // 500 ms gives 0.5 * 4294967295, truncated to 2147483647.
            return (uint)(((double)millisecs) / 1000 * 4294967295);
        }

        public static uint FractionToMillisecs(uint fraction) {
            return (uint)(((double)fraction / 4294967295) * 1000);
        }

        public static NTPTime operator +(NTPTime time1, NTPTime time2) {
            double t = time1.DoubleValue + time2.DoubleValue;
            return NTPTime.FromDouble(t);
        }

        //returns null if result is negative time
        public static NTPTime operator -(NTPTime time1, NTPTime time2) {
            double t = time1.DoubleValue - time2.DoubleValue;
            if (t < 0)
                return null;
            else
                return NTPTime.FromDouble(t);
        }

        public static bool operator >(NTPTime time1, NTPTime time2) {
            return (time1.DoubleValue > time2.DoubleValue);
        }

        public static bool operator <(NTPTime time1, NTPTime time2) {
            return (time1.DoubleValue < time2.DoubleValue);
        }

        public static bool operator >=(NTPTime time1, NTPTime time2) {
            return (time1.DoubleValue >= time2.DoubleValue);
        }

        public static bool operator <=(NTPTime time1, NTPTime time2) {
            return (time1.DoubleValue <= time2.DoubleValue);
        }

        public NTPTime() {
            this.integer = 0;
            this.fraction = 0;
        }

        public override string ToString() {
            return this.integer + ":" + this.fraction;
        }

        public NTPTime(uint integer, uint fraction) {
            this.integer = integer;
            this.fraction = fraction;
        }

        /// <summary>
        /// Truncates the fraction to whole milliseconds and rebuilds it, so the fraction for 123.7
        /// ms becomes the one for 123 ms. It changes this instance and returns it for chaining.
        /// </summary>
        public NTPTime RemovePrecisionMoreThanMilliSec() {
            this.fraction = NTPTime.MillisecondsToFraction(NTPTime.FractionToMillisecs(this.fraction));
            return this;
        }

        public static NTPTime FromDouble(double time) {
            if (time < 0)
                return null;

            // The cast truncates, so 3.75 gives integer 3 and fraction 0.75 * 4294967295 =
            // 3221225471.
            uint integer = (uint)time;
            double temp = time - integer;
            uint fraction = (uint)(temp * 4294967295);

            return new NTPTime(integer, fraction);
        }

        public byte[] serialize() {
            byte[] bytes = new byte[SizeOfNTPTime];

            // Writes seconds first and both halves big-endian, matching deserialize.
            byte[] integer = BitConverter.GetBytes(this.integer).Reverse().ToArray();
            byte[] fraction = BitConverter.GetBytes(this.fraction).Reverse().ToArray();

            Buffer.BlockCopy(integer, 0, bytes, 0, 4);
            Buffer.BlockCopy(fraction, 0, bytes, 4, 4);

            return bytes;
        }
    }
}
