using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;
using Xunit;

namespace TuneRelay.Tests
{
    public class BonjourTests
    {
        private const int WaitMilliseconds = 10000;

        // Advertises "_raop._tcp" exactly as the receiver does; once the receiver lands, a started
        // Server takes its place here.
        private static RegisterService StartReceiver(string name, short port)
        {
            TxtRecord txt = new TxtRecord();
            foreach (string item in new[] { "txtvers=1", "ch=2", "cn=0,1", "et=0,1", "sr=44100", "ss=16", "tp=UDP", "pw=false", "vn=3" })
            {
                txt.Add(item.Split('=')[0], item.Split('=')[1]);
            }
            RegisterService service = new RegisterService { Name = name, RegType = "_raop._tcp", ReplyDomain = "local.", Port = port, TxtRecord = txt };
            service.Register();
            return service;
        }

        [Fact]
        public void AReceiverIsFoundResolvedAndLostLikeDeviceControllerAndAirplayDeviceDoIt()
        {
            var added = new BlockingCollection<IResolvableService>();
            var removed = new BlockingCollection<IResolvableService>();
            RegisterService receiver = null;
            using (ServiceBrowser browser = new ServiceBrowser())
            {
                try
                {
                    browser.ServiceAdded += (o, a) => added.Add(a.Service);
                    browser.ServiceRemoved += (o, a) => removed.Add(a.Service);
                    browser.Browse(0, AddressProtocol.IPv4, "_raop._tcp", "local");
                    receiver = StartReceiver("ABCDEF123456@Kitchen", 5011);

                    IResolvableService found;
                    Assert.True(added.TryTake(out found, WaitMilliseconds));
                    Assert.Equal("ABCDEF123456@Kitchen", found.Name);
                    Assert.Equal("_raop._tcp", found.RegType);
                    Assert.Equal("local.", found.ReplyDomain);

                    BrowseService resolver = new BrowseService(found.Name, found.ReplyDomain, found.RegType);
                    resolver.AddressProtocol = AddressProtocol.IPv4;
                    object sender = null;
                    resolver.Resolved += (o, a) => sender = o;
                    resolver.Resolve();
                    Assert.Same(resolver, sender);
                    Assert.NotEmpty(resolver.HostEntry.AddressList);
                    Assert.All(resolver.HostEntry.AddressList, a => Assert.Equal(AddressFamily.InterNetwork, a.AddressFamily));
                    Assert.Equal(5011, resolver.Port);
                    Assert.Equal("0,1", resolver.TxtRecord["et"].ValueString);
                    Assert.Equal("0,1", resolver.TxtRecord["cn"].ValueString);
                    Assert.Equal("UDP", resolver.TxtRecord["tp"].ValueString);
                    Assert.Null(resolver.TxtRecord["am"]);

                    receiver.Dispose();
                    receiver = null;
                    IResolvableService lost;
                    Assert.True(removed.TryTake(out lost, WaitMilliseconds));
                    Assert.Equal("ABCDEF123456@Kitchen", lost.Name);
                }
                finally
                {
                    if (receiver != null)
                    {
                        receiver.Dispose();
                    }
                }
            }
        }

        [Fact]
        public void ResolvingANameNobodyPublishesReturnsWithoutResolved()
        {
            BrowseService resolver = new BrowseService("000000000000@Nobody", "local.", "_raop._tcp");
            resolver.AddressProtocol = AddressProtocol.IPv4;
            bool resolved = false;
            resolver.Resolved += (o, a) => resolved = true;

            Stopwatch watch = Stopwatch.StartNew();
            resolver.Resolve();

            Assert.False(resolved);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 7000);
        }
    }
}
