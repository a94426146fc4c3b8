// Part of the Mono.Zeroconf replacement over Makaretu.Dns.Multicast: publishing a service.
using System;
using System.Linq;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Mono.Zeroconf
{
    /// <summary>
    /// Publishes one service instance in "local" with this machine's IPv4 addresses. Register
    /// announces it (Makaretu sends the announcement twice, one second apart, before returning);
    /// Dispose says goodbye.
    /// </summary>
    public class RegisterService : IDisposable
    {
        private ServiceDiscovery discovery;
        private ServiceProfile profile;

        public string Name { get; set; }
        public string RegType { get; set; }
        public string ReplyDomain { get; set; }
        public short Port { get; set; }
        public ITxtRecord TxtRecord { get; set; }

        public event RegisterServiceEventHandler Response;

        public void Register()
        {
            profile = new ServiceProfile(new DomainName(new string[] { Name }), new DomainName(RegType), unchecked((ushort)Port),
                MulticastService.GetIPAddresses().Where(a => a.AddressFamily == AddressFamily.InterNetwork));
            // Makaretu starts every TXT record with "txtvers=1": the record holds the caller's items only.
            TXTRecord txt = profile.Resources.OfType<TXTRecord>().First();
            txt.Strings.Clear();
            for (int i = 0; TxtRecord != null && i < TxtRecord.Count; i++)
            {
                TxtRecordItem item = TxtRecord.GetItemAt(i);
                txt.Strings.Add(item.Key + "=" + item.ValueString);
            }

            discovery = new ServiceDiscovery();
            discovery.Advertise(profile);
            discovery.Announce(profile);

            RegisterServiceEventHandler handler = Response;
            if (handler != null)
            {
                handler(this, new RegisterServiceEventArgs(true, ServiceErrorCode.None));
            }
        }

        public void Dispose()
        {
            if (discovery != null)
            {
                // Makaretu's Dispose sends no goodbye.
                discovery.Unadvertise(profile);
                discovery.Dispose();
            }
        }
    }
}
