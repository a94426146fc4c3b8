using System;
using System.ComponentModel;
using System.Net.Sockets;
using TuneRelay;

namespace GarnoRio.AirTunesServer
{
    internal class Server : INotifyPropertyChanged, IDisposable
    {
        public Server(string name, bool passwordRequired, string password, IAirtunesPlayer player)
        {
            throw new NotImplementedException("issue 4: the receiver");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string UniqueID { get; private set; }
        public bool IsStreaming { get; private set; }
        public TcpClient StreamingClient { get; private set; }
        public RTPReceiver RTPStreamReceiver { get; private set; }

        public void Start()
        {
            throw new NotImplementedException("issue 4: the receiver");
        }

        public void RegisterPlayer(IAirtunesPlayer player)
        {
            throw new NotImplementedException("issue 4: the receiver");
        }

        public void RegisterRelay(IRelay relay)
        {
            throw new NotImplementedException("issue 4: the receiver");
        }

        public void UnRegisterRelay(IRelay relay)
        {
            throw new NotImplementedException("issue 4: the receiver");
        }

        public void DisconnectConnectedClient()
        {
            throw new NotImplementedException("issue 4: the receiver");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 4: the receiver");
        }
    }
}
