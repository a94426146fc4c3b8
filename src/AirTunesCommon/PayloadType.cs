/*
 * Names numeric payload type codes, visible only within this assembly.
 */
namespace AirTunesCommon
{
    internal enum PayloadType
    {
        TimingRequest = 0x52,
        TimingResponse = 0x53,
        Sync = 0x54,
        RangeResend = 0x55,
        RangeResendResponse = 0x56,

        AudioData = 0x60
    }

}
