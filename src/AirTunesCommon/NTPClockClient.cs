using System;
using System.Net;
using System.Net.Sockets;

namespace AirTunesCommon
{
    internal class NTPClockClient : IDisposable
    {
        public bool Start(UdpClient timingClient, IPEndPoint senderTimingEndpoint)
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public NTPTime GetCurrentNTPTime()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 3: AirTunes protocol pieces");
        }
    }
}
