namespace GarnoRio.AirTunesServer
{
    /// <summary>
    /// The receiver's audio buffer as a player sees it.
    /// </summary>
    internal interface IAirTunesBuffer
    {
    }
}
