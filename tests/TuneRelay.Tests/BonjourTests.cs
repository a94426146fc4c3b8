/*
 * End-to-end tests of browsing and resolving over the machine's real multicast network. The first
 * test starts browsing "_raop._tcp", starts an AirTunes Server and waits for that server's
 * instance among the ServiceAdded events. It then resolves the instance with a new BrowseService
 * and checks the address, the port and the TXT items. Finally it disposes the server and expects a
 * ServiceRemoved for the same name. The second test checks that resolving an unpublished name
 * returns within a time bound without raising Resolved.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using GarnoRio.AirTunesServer;
using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;
using Xunit;

namespace TuneRelay.Tests
{
    public class BonjourTests
    {
        /// <summary>
        /// This is the wait per expected browse event. When TryTake times out it returns false, so
        /// the test fails instead of hanging.
        /// </summary>
        private const int WaitMilliseconds = 10000;

        private static int RtspPort(Server server)
        {
            // Reads the server's private listener field by reflection to get the port it actually
            // bound, so that port can be compared with the one the resolver reports.
            var listener = (TcpListener)typeof(Server).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void AReceiverIsFoundResolvedAndLostLikeDeviceControllerAndAirplayDeviceDoIt()
        {
            var added = new BlockingCollection<IResolvableService>();
            var removed = new BlockingCollection<IResolvableService>();
            Server receiver = null;
            using (ServiceBrowser browser = new ServiceBrowser())
            {
                try
                {
                    // The handlers only queue the services, because the browser raises its events
                    // on other threads; the BlockingCollection hands them to the test thread.
                    browser.ServiceAdded += (o, a) => added.Add(a.Service);
                    browser.ServiceRemoved += (o, a) => removed.Add(a.Service);
                    // Browsing starts before the server does, so the server's announcement arrives
                    // while the browser is already listening.
                    browser.Browse(0, AddressProtocol.IPv4, "_raop._tcp", "local");
                    receiver = new Server("Kitchen", false, "", null);
                    receiver.Start();
                    // The expected instance name is the server's UniqueID, then '@', then its
                    // display name.
                    string name = receiver.UniqueID + "@Kitchen";

                    IResolvableService found;
                    do
                    {
                        // Other receivers on the network may be reported first, so the loop skips
                        // every name until the expected one arrives.
                        Assert.True(added.TryTake(out found, WaitMilliseconds));
                    } while (found.Name != name);
                    Assert.Equal("_raop._tcp", found.RegType);
                    // The reply domain comes back with a trailing dot, even though Browse was
                    // given "local".
                    Assert.Equal("local.", found.ReplyDomain);

                    BrowseService resolver = new BrowseService(found.Name, found.ReplyDomain, found.RegType);
                    resolver.AddressProtocol = AddressProtocol.IPv4;
                    object sender = null;
                    resolver.Resolved += (o, a) => sender = o;
                    // Resolve is synchronous, so if it succeeded, sender is already set by the
                    // time it returns.
                    resolver.Resolve();
                    Assert.Same(resolver, sender);
                    Assert.NotEmpty(resolver.HostEntry.AddressList);
                    Assert.All(resolver.HostEntry.AddressList, a => Assert.Equal(AddressFamily.InterNetwork, a.AddressFamily));
                    // Port is a signed short, so it is cast to ushort to compare correctly above
                    // 32767: port 49152 is stored as -16384 and reads back as 49152.
                    Assert.Equal(RtspPort(receiver), (ushort)resolver.Port);
                    Assert.Equal("1", resolver.TxtRecord["et"].ValueString);
                    Assert.Equal("1", resolver.TxtRecord["cn"].ValueString);
                    Assert.Equal("UDP", resolver.TxtRecord["tp"].ValueString);
                    // The indexer gives null for a key that is absent, so this checks that the
                    // server publishes no "am" item.
                    Assert.Null(resolver.TxtRecord["am"]);

                    // The test requires that disposing the server withdraws its instance, so that
                    // ServiceRemoved arrives with the same name.
                    receiver.Dispose();
                    // Setting the reference to null keeps the finally block from disposing the
                    // server a second time.
                    receiver = null;
                    IResolvableService lost;
                    Assert.True(removed.TryTake(out lost, WaitMilliseconds));
                    Assert.Equal(name, lost.Name);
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
            // A name in the UniqueID@name form that nothing on the network publishes.
            BrowseService resolver = new BrowseService("000000000000@Nobody", "local.", "_raop._tcp");
            resolver.AddressProtocol = AddressProtocol.IPv4;
            bool resolved = false;
            resolver.Resolved += (o, a) => resolved = true;

            Stopwatch watch = Stopwatch.StartNew();
            resolver.Resolve();

            Assert.False(resolved);
            // Resolve sends at most four queries spaced 1200 ms apart, about 4.8 s in all, so 7 s
            // leaves room for starting and disposing the multicast service.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 7000);
        }
    }
}
