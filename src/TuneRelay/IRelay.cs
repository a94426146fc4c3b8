namespace TuneRelay
{
    /// <summary>
    /// What the receiver hands on to the relay: each sync packet as it arrives, and a change of
    /// its audio buffer.
    /// </summary>
    internal interface IRelay
    {
        void SendSynchronizationPacket(byte[] rawPacket);
        void BufferChanged();
    }
}
