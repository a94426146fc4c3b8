/*
 * Lists the answers a trial dialog can record, None included.
 */
namespace TuneRelay
{
    public enum UserResponseToTrialDialog
    {
        None,
        ContinueTrial,
        BuyNow
    }
}
