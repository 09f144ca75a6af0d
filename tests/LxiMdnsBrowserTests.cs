/*
 * Tests LxiMdnsBrowser's static event and monitoring settings against LxiInstrument publishers on
 * the host network, including an adapter named lxi0. Each test instance resets the settings in its
 * constructor and subscribes OnChanged, which queues every event. Next then takes the events one
 * at a time, and Dispose unsubscribes. Because the browser is static, a test that skips the reset
 * or the unsubscribe affects the next one. Some tests drive internals directly:
 * raise_LxiMdnsServiceChanged, AdapterAddressChangeEvent, BrowseStopNow, and a private
 * worker-thread field read by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LxiStubs;
using Xunit;

namespace Agilent.TMFramework.Connectivity.MdnsBrowser.Tests
{
    /// <summary>
    /// Runs the browser against the stand-in instrument; run inside stubs/lan.
    /// </summary>
    public class LxiMdnsBrowserTests : IDisposable
    {
        /// <summary>
        /// Filtering on this MAC must yield lxi0's IPv4 index, so the tests expect lxi0 to have
        /// this address. It is always passed with a length of 6.
        /// </summary>
        private static readonly byte[] s_lxi0MacAddress = { 2, 0, 0, 0, 0, 1 };
        /// <summary>
        /// This queue is thread-safe and unbounded. It is filled from whichever thread raises the
        /// event and drained by Next and by TryTake.
        /// </summary>
        private readonly BlockingCollection<LxiMdnsServiceChangedEventArgs> m_events = new BlockingCollection<LxiMdnsServiceChangedEventArgs>();

        public LxiMdnsBrowserTests()
        {
            // Clears any MAC or type filter left by an earlier test, so each test starts
            // unfiltered.
            LxiMdnsBrowser.ConfigureServiceMonitoring(0, null, LxiMdnsServiceType.None);
        }

        public void Dispose()
        {
            LxiMdnsBrowser.LxiMdnsServiceChanged -= OnChanged;
        }

        private void OnChanged(object sender, LxiMdnsServiceChangedEventArgs args)
        {
            m_events.Add(args);
        }

        private LxiMdnsServiceChangedEventArgs Next()
        {
            LxiMdnsServiceChangedEventArgs args;
            // Waits at most 10000 ms. A timeout fails the test instead of hanging it.
            Assert.True(m_events.TryTake(out args, 10000), "no event came");
            return args;
        }

        private static LxiInstrument Publish(string name, params string[] typePorts)
        {
            // "Model=DSO=1" checks that the split happens at the first "=", and "flag" checks that
            // a string with no "=" yields no field.
            return new LxiInstrument(name, typePorts, new[] { "Manufacturer=Acme", "Model=DSO=1", "flag" });
        }

        private static int Lxi0Index()
        {
            // Single throws unless exactly one adapter is named lxi0.
            NetworkInterface lxi0 = NetworkInterface.GetAllNetworkInterfaces().Single(nic => nic.Name == "lxi0");
            return lxi0.GetIPProperties().GetIPv4Properties().Index;
        }

        [Fact]
        public void RaiseHandsSenderAndArgsToEverySubscriber()
        {
            object secondSender = null;
            EventHandler<LxiMdnsServiceChangedEventArgs> second = (sender, args) => secondSender = sender;
            LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
            LxiMdnsBrowser.LxiMdnsServiceChanged += second;
            // The values are arbitrary. The test checks only that this same object reaches every
            // handler.
            LxiMdnsServiceChangedEventArgs sent = new LxiMdnsServiceChangedEventArgs(true, 7, LxiMdnsError.NoError, null);
            LxiMdnsBrowser.raise_LxiMdnsServiceChanged(this, sent);
            LxiMdnsBrowser.LxiMdnsServiceChanged -= second;
            Assert.Same(this, secondSender);
            Assert.Same(sent, Next());
        }

        [Fact]
        public void SubscribersAddedAndRemovedTogetherAreNoneLost()
        {
            int calls = 0;
            EventHandler<LxiMdnsServiceChangedEventArgs> handler = (sender, args) => Interlocked.Increment(ref calls);
            // Two threads, started together, each add or remove the handler 2000 times.
            Action<Action> onTwoThreads = change =>
            {
                // The barrier makes both tasks start their loops together, so the adds or removes
                // really overlap.
                Barrier barrier = new Barrier(2);
                Action repeat = () =>
                {
                    barrier.SignalAndWait();
                    for (int index = 0; index < 2000; index++)
                    {
                        change();
                    }
                };
                Task.WaitAll(Task.Run(repeat), Task.Run(repeat));
            };
            LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
            onTwoThreads(() => LxiMdnsBrowser.LxiMdnsServiceChanged += handler);
            LxiMdnsBrowser.raise_LxiMdnsServiceChanged(null, null);
            // 2 threads × 2000 adds = 4000 subscriptions of the same handler, each run once per
            // raise. An add lost under contention would give fewer.
            Assert.Equal(4000, calls);
            onTwoThreads(() => LxiMdnsBrowser.LxiMdnsServiceChanged -= handler);
            LxiMdnsBrowser.raise_LxiMdnsServiceChanged(null, null);
            // The count stays 4000 only if all 4000 removals took effect.
            Assert.Equal(4000, calls);
        }

        [Fact]
        public void DiscoveryReportsEachServiceOnceWithEveryField()
        {
            using (Publish("scope1", "_lxi._tcp:80", "_scpi-raw._tcp:5025"))
            {
                LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
                // Two published types give two added events in either order, so the lookups below
                // use Single.
                LxiMdnsServiceChangedEventArgs[] added = { Next(), Next() };
                // With no MAC filter set, AdapterIndex is expected to be 0.
                Assert.All(added, args => Assert.True(args.Added && args.Error == LxiMdnsError.NoError && args.AdapterIndex == 0));
                LxiMdnsService lxi = added.Single(args => args.Service.ServiceType == LxiMdnsServiceType.Lxi).Service;
                Assert.Equal("scope1", lxi.ServiceName);
                Assert.Equal("scope1._lxi._tcp.local", lxi.FullDnsName);
                Assert.Equal("local", lxi.Domain);
                Assert.Equal(80, lxi.Port);
                Assert.Equal("scope1.lxi.local", lxi.HostName);
                Assert.Contains(lxi.HostIpAddress, new[] { "192.0.2.1", "192.0.2.2" });
                // A TXT string splits at its first "=", and one with no "=" is no field.
                Assert.Equal(new[] { "Manufacturer|Acme", "Model|DSO=1" }, lxi.TxtFields.Select(field => field.Key + "|" + field.Value));
                Assert.Equal(5025, added.Single(args => args.Service.ServiceType == LxiMdnsServiceType.ScpiRaw).Service.Port);
                LxiMdnsServiceChangedEventArgs more;
                // A quiet 3-second window, while the services are still published, shows that each
                // service was reported only once.
                Assert.False(m_events.TryTake(out more, 3000));
            }
        }

        [Fact]
        public void GoodbyeReportsTheServiceRemoved()
        {
            LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
            LxiInstrument instrument = Publish("scope2", "_lxi._tcp:80");
            LxiMdnsService service = Next().Service;
            instrument.Dispose();
            LxiMdnsServiceChangedEventArgs removed = Next();
            Assert.False(removed.Added);
            // The removal must carry the same object that the add delivered, not an equal copy.
            Assert.Same(service, removed.Service);
        }

        [Fact]
        public void LastUnsubscribeStopsAndNextSubscriberHearsAgain()
        {
            using (Publish("scope3", "_lxi._tcp:80"))
            {
                LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
                Next();
                // The worker thread is read before unsubscribing, so the Join below waits on the
                // thread that was running.
                Thread worker = (Thread)typeof(LxiMdnsBrowser).GetField("s_browseReplyWorkerThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                LxiMdnsBrowser.LxiMdnsServiceChanged -= OnChanged;
                Assert.True(LxiMdnsBrowser.BrowseStopNow);
                Assert.True(worker.Join(5000));
                LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
                // Subscribing again after a stop must restart browsing and report the
                // still-published service again.
                Assert.Equal("scope3", Next().Service.ServiceName);
            }
        }

        [Fact]
        public void TypeAndMacFiltersReportOnlyThatTypeOnThatAdapter()
        {
            // Sets a 6-byte MAC filter together with the Lxi type filter, so the published
            // _http._tcp service must not be reported.
            LxiMdnsBrowser.ConfigureServiceMonitoring(6, s_lxi0MacAddress, LxiMdnsServiceType.Lxi);
            using (Publish("scope4", "_lxi._tcp:80", "_http._tcp:80"))
            {
                LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
                LxiMdnsServiceChangedEventArgs args = Next();
                Assert.Equal(LxiMdnsServiceType.Lxi, args.Service.ServiceType);
                Assert.Equal(Lxi0Index(), args.AdapterIndex);
                Assert.False(m_events.TryTake(out args, 3000));
            }
        }

        [Fact]
        public void UnknownMacGivesOneErrorAndAdapterChangeStartsBrowse()
        {
            // No adapter is expected to have this MAC, so browsing should yield an error event
            // with no service.
            LxiMdnsBrowser.ConfigureServiceMonitoring(6, new byte[] { 2, 0, 0, 0, 0, 0x99 }, LxiMdnsServiceType.None);
            using (Publish("scope5", "_lxi._tcp:80"))
            {
                LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
                LxiMdnsServiceChangedEventArgs error = Next();
                Assert.Equal(LxiMdnsError.BadInterfaceIndex, error.Error);
                Assert.False(error.Added);
                Assert.Null(error.Service);
                // The address change is simulated while the unknown MAC is still configured. The
                // Empty check runs at once, without waiting.
                LxiMdnsBrowser.AdapterAddressChangeEvent(null, EventArgs.Empty);
                Assert.Empty(m_events);
                LxiMdnsBrowser.ConfigureServiceMonitoring(6, s_lxi0MacAddress, LxiMdnsServiceType.None);
                // Once the MAC matches lxi0, the next address change starts browsing.
                LxiMdnsBrowser.AdapterAddressChangeEvent(null, EventArgs.Empty);
                Assert.Equal("scope5", Next().Service.ServiceName);
            }
        }

        [Fact]
        public void AdapterDownStopsBrowseAndUpStartsItAgain()
        {
            LxiMdnsBrowser.ConfigureServiceMonitoring(6, s_lxi0MacAddress, LxiMdnsServiceType.None);
            using (Publish("scope6", "_lxi._tcp:80"))
            {
                LxiMdnsBrowser.LxiMdnsServiceChanged += OnChanged;
                Assert.True(Next().Added);
                // Taking lxi0 down should produce a BadInterfaceIndex error event.
                Process.Start("ip", "link set lxi0 down").WaitForExit();
                try
                {
                    Assert.Equal(LxiMdnsError.BadInterfaceIndex, Next().Error);
                }
                finally
                {
                    // Runs even if the assertion fails, so later tests still have lxi0 up.
                    Process.Start("ip", "link set lxi0 up").WaitForExit();
                }
                // After lxi0 comes back up, the service must be found again and reported on lxi0's
                // index.
                LxiMdnsServiceChangedEventArgs back = Next();
                Assert.Equal("scope6", back.Service.ServiceName);
                Assert.Equal(Lxi0Index(), back.AdapterIndex);
            }
        }
    }
}
