/*
 * Enumerates the three choices a user makes on an update notice.
 */
namespace Common.Updater
{
    public enum UserResponseToUpdateNotification
    {
        SkipVersion =0,
        RemindMeLater = 1,
        Update = 2
    }
}
