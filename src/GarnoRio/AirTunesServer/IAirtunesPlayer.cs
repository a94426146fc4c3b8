using System;

namespace GarnoRio.AirTunesServer
{
    /// <summary>
    /// A player the receiver drives: it gets the buffer and a clock of the sample to play.
    /// </summary>
    internal interface IAirtunesPlayer
    {
        int Volume { get; set; }
        void Play(IAirTunesBuffer buffer, Func<uint> getCurrentSampleNumToPlay);
        void Stop();
        void Init();
        void Close();
    }
}
