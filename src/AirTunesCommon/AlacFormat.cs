/*
 * Declares three enums: single-bit sample format flags that can be OR-ed into one mask, sequential
 * source bit-depth codes, and a two-value choice between the lossless and linear PCM formats.
 */
namespace AirTunesCommon
{
    ///kALACFormatFlagIsFloat            = (1L << 0),            // 0x1
    ///kALACFormatFlagIsBigEndian        = (1L << 1),            // 0x2
    ///kALACFormatFlagIsSignedInteger    = (1L << 2),            // 0x4
    ///kALACFormatFlagIsPacked            = (1L << 3),            // 0x8
    ///kALACFormatFlagIsAlignedHigh    = (1L << 4)                // 0x10
    public enum AlacFlagpack
    {
        /// <summary>
        /// Each value is one bit, as in the shifts above, so 2 | 4 = 6 marks big-endian signed
        /// integer.
        /// </summary>
        kALACFormatFlagIsFloat = 1,
        kALACFormatFlagIsBigEndian = 2,
        kALACFormatFlagIsSignedInteger = 4,
        kALACFormatFlagIsPacked = 8,
        kALACFormatFlagIsAlignedHigh = 16
    }

    public enum AudioTypes
    {
        /// <summary>
        /// Sequential codes 1 to 4 rather than bits, so one is chosen, not combined.
        /// </summary>
        kTestFormatFlag_16BitSourceData = 1,
        kTestFormatFlag_20BitSourceData = 2,
        kTestFormatFlag_24BitSourceData = 3,
        kTestFormatFlag_32BitSourceData = 4
    }


    public enum AlacFormat
    {
        kALACFormatAppleLossless = 0,
        kALACFormatLinearPCM = 1
    }
}
