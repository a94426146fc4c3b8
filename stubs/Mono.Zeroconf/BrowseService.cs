// Part of the Mono.Zeroconf replacement over Makaretu.Dns.Multicast: resolving one browsed instance.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Makaretu.Dns;

namespace Mono.Zeroconf.Providers.Bonjour
{
    /// <summary>
    /// One service instance. Resolve is synchronous: it asks for the instance's SRV and TXT records
    /// (and for its host's addresses when none came with them), raises Resolved on the calling
    /// thread and returns; when nothing answers it returns without raising Resolved.
    /// </summary>
    public class BrowseService : IResolvableService
    {
        // Makaretu ignores a packet identical to one it got in the last second, so a query is
        // repeated no faster than this.
        private const int QueryIntervalMilliseconds = 1200;
        private const int Queries = 4;

        public BrowseService(string name, string replyDomain, string regtype)
        {
            Name = name;
            ReplyDomain = replyDomain;
            RegType = regtype;
        }

        public string Name { get; private set; }
        public string RegType { get; private set; }
        public string ReplyDomain { get; private set; }
        public uint NetworkInterface { get; internal set; }
        public IPHostEntry HostEntry { get; private set; }
        public short Port { get; private set; }
        public ITxtRecord TxtRecord { get; private set; }
        public AddressProtocol AddressProtocol { get; set; }

        public event ServiceResolvedEventHandler Resolved;

        public void Resolve()
        {
            DomainName instance = MdnsNames.Instance(Name, RegType, ReplyDomain);
            SRVRecord srv = null;
            TXTRecord txt = null;
            List<AddressRecord> addresses = new List<AddressRecord>();
            List<IPAddress> hostAddresses = new List<IPAddress>();

            using (ManualResetEvent answered = new ManualResetEvent(false))
            using (MulticastService mdns = new MulticastService())
            {
                mdns.AnswerReceived += (s, e) =>
                {
                    lock (addresses)
                    {
                        foreach (ResourceRecord record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                        {
                            if (record is SRVRecord service && service.Name == instance)
                            {
                                srv = service;
                            }
                            else if (record is TXTRecord text && text.Name == instance)
                            {
                                txt = text;
                            }
                            else if (record is AddressRecord address && isWanted(address.Address))
                            {
                                addresses.Add(address);
                            }
                        }
                        if (srv != null)
                        {
                            hostAddresses = addresses.Where(a => a.Name == srv.Target).Select(a => a.Address).Distinct().ToList();
                        }
                        if (txt != null && hostAddresses.Count > 0)
                        {
                            answered.Set();
                        }
                    }
                };
                mdns.Start();

                for (int i = 0; i < Queries && answered.WaitOne(0) == false; i++)
                {
                    Message query = new Message();
                    lock (addresses)
                    {
                        query.Questions.Add(new Question { Name = instance, Type = DnsType.SRV });
                        query.Questions.Add(new Question { Name = instance, Type = DnsType.TXT });
                        if (srv != null)
                        {
                            query.Questions.Add(new Question { Name = srv.Target, Type = DnsType.ANY });
                        }
                    }
                    mdns.SendQuery(query);
                    answered.WaitOne(QueryIntervalMilliseconds);
                }
                if (answered.WaitOne(0) == false)
                {
                    return;
                }
            }

            HostEntry = new IPHostEntry { HostName = srv.Target.ToString(), AddressList = hostAddresses.ToArray() };
            Port = unchecked((short)srv.Port);
            TxtRecord items = new TxtRecord();
            foreach (string item in txt.Strings)
            {
                string[] pair = item.Split(new char[] { '=' }, 2);
                items.Add(pair[0], pair.Length > 1 ? pair[1] : null);
            }
            TxtRecord = items;

            ServiceResolvedEventHandler handler = Resolved;
            if (handler != null)
            {
                handler(this, new ServiceResolvedEventArgs());
            }
        }

        private bool isWanted(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }
    }
}
