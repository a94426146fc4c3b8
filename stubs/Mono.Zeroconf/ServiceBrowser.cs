// Part of the Mono.Zeroconf replacement over Makaretu.Dns.Multicast: browsing a service type.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Makaretu.Dns;
using Mono.Zeroconf.Providers.Bonjour;

namespace Mono.Zeroconf
{
    /// <summary>
    /// Browses one service type. ServiceAdded is raised once per instance and ServiceRemoved on its
    /// goodbye, both on pool threads, with an unresolved BrowseService as Bonjour's browse gives.
    /// </summary>
    public class ServiceBrowser : IDisposable
    {
        // A DNS-SD query is sent once, so the browser asks again this often while it browses.
        private const int QueryIntervalMilliseconds = 10000;

        private readonly HashSet<string> found = new HashSet<string>();
        private ServiceDiscovery discovery;
        private Timer queryTimer;
        private DomainName serviceName;
        private uint interfaceIndex;
        private string regType;
        private string replyDomain;

        public event ServiceBrowseEventHandler ServiceAdded;
        public event ServiceBrowseEventHandler ServiceRemoved;

        public void Browse(uint interfaceIndex, AddressProtocol addressProtocol, string regtype, string domain)
        {
            this.interfaceIndex = interfaceIndex;
            regType = regtype;
            replyDomain = domain.TrimEnd('.') + ".";
            serviceName = MdnsNames.Service(regtype, domain);

            discovery = new ServiceDiscovery();
            discovery.ServiceInstanceDiscovered += (s, e) => instanceSeen(e.ServiceInstanceName, true);
            discovery.ServiceInstanceShutdown += (s, e) => instanceSeen(e.ServiceInstanceName, false);
            queryTimer = new Timer(query, null, 0, QueryIntervalMilliseconds);
        }

        private void query(object state)
        {
            try
            {
                discovery.Mdns.SendQuery(serviceName, DnsClass.IN, DnsType.PTR);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Bonjour: browse query failed " + ex.Message);
            }
        }

        private void instanceSeen(DomainName instance, bool added)
        {
            if (instance.Parent() != serviceName)
            {
                return;
            }
            string name = instance.Labels[0];
            lock (found)
            {
                if ((added ? found.Add(name) : found.Remove(name)) == false)
                {
                    return;
                }
            }
            ServiceBrowseEventHandler handler = added ? ServiceAdded : ServiceRemoved;
            if (handler != null)
            {
                BrowseService service = new BrowseService(name, replyDomain, regType);
                service.NetworkInterface = interfaceIndex;
                handler(this, new ServiceBrowseEventArgs(service));
            }
        }

        public void Dispose()
        {
            if (queryTimer != null)
            {
                queryTimer.Dispose();
            }
            if (discovery != null)
            {
                discovery.Dispose();
            }
        }
    }
}
