/*
 * Four states, from Disconnected (0) to Disconnecting (3).
 */
namespace Renrilin
{
    public enum DeviceControllerStatusEnum
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
