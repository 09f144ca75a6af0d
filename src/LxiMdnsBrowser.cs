using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace Agilent.TMFramework.Connectivity.MdnsBrowser
{
    /// <summary>
    /// Describes the results of an LXI service discovery operation.
    /// </summary>
    public enum LxiMdnsError
    {
        /// <summary>
        /// No error occurred.
        /// </summary>
        NoError = 0,
        /// <summary>Unknown error.</summary>
        Unknown = -65537,
        NoSuchName = -65538,
        NoMemory = -65539,
        BadParam = -65540,
        BadReference = -65541,
        BadState = -65542,
        BadFlags = -65543,
        Unsupported = -65544,
        NotInitialized = -65545,
        AlreadyRegistered = -65547,
        NameConflict = -65548,
        Invalid = -65549,
        Firewall = -65550,
        Incompatible = -65551,
        BadInterfaceIndex = -65552,
        Refused = -65553,
        NoSuchRecord = -65554,
        NoAuth = -65555,
        NoSuchKey = -65556,
        NATTraversal = -65557,
        DoubleNAT = -65558,
        BadTime = -65559,
    }

    /// <summary>
    /// Describes the LXI mDNS service type.
    /// </summary>
    [Flags]
    public enum LxiMdnsServiceType
    {
        /// <summary>
        /// Each type takes its own bit, so several types combine with bitwise OR; for example Lxi |
        /// Http is 0x006.
        /// </summary>
        HISlip = 0x080,
        ScpiRawControl = 0x040,
        Vxi11 = 0x020,
        ScpiTelnet = 0x010,
        ScpiRaw = 0x008,
        Http = 0x004,
        Lxi = 0x002,
        /// <summary>
        /// Address sets the lowest bit, so it can be combined with the service bits like any other
        /// flag.
        /// </summary>
        Address = 0x001,
        None = 0x000,
    }

    /// <summary>
    /// Represents the mDNS browser's native (unmanaged) service instance in C#.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 32)]
    [CLSCompliant(false)]
    public unsafe struct LxiMdnsServiceInstance
    {
        private long m_data;
    }

    /// <summary>
    /// A linked list element describing an LXI mDNS service-change event from the
    /// native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 96)]
    [CLSCompliant(false)]
    public unsafe struct LxiMdnsServiceListElement
    {
        private long m_data;
    }

    /// <summary>
    /// Contains functions for LXI mDNS browser functionality.
    /// </summary>
    public class LxiMdnsBrowser
    {
        /// <summary>
        /// These static pointers hold the head and tail of native lists shared by the whole
        /// process. They start null, and destroying the list sets both ends back to null together.
        /// </summary>
        private static unsafe LxiMdnsServiceListElement* s_firstBrowseService;
        private static unsafe LxiMdnsServiceListElement* s_lastBrowseService;
        private static unsafe LxiMdnsServiceInstance* s_firstServiceInstance;
        private static unsafe LxiMdnsServiceInstance* s_lastServiceInstance;
        private static EventHandler<LxiMdnsServiceChangedEventArgs> s_lxiMdnsServiceChanged;
        private static LxiMdnsServiceType s_browseServiceTypes;
        /// <summary>
        /// The length is stored apart from the array and is never checked against
        /// macAddress.Length, so the two can disagree.
        /// </summary>
        private static uint s_browseMacAddressLength;
        private static byte[] s_browseMacAddress;
        /// <summary>
        /// Set to stop the browse; cleared when AdapterAddressChangeEvent starts a new one.
        /// </summary>
        private static bool s_browseStopNow;
        private static Thread s_browseReplyWorkerThread;
        private static bool s_adapterWasDeleted;
        private static readonly object s_browseLock = new object();
        private static readonly object s_lxiMdnsServiceChangedLock = new object();
        /// <summary>
        /// The services reported as added and not yet removed, by their full DNS name.
        /// </summary>
        private static readonly Dictionary<string, LxiMdnsService> s_reportedServices = new Dictionary<string, LxiMdnsService>();
        private static readonly Dictionary<LxiMdnsServiceType, DomainName> s_serviceTypeNames = new Dictionary<LxiMdnsServiceType, DomainName>
        {
            { LxiMdnsServiceType.Lxi, new DomainName("_lxi._tcp.local") },
            { LxiMdnsServiceType.Http, new DomainName("_http._tcp.local") },
            { LxiMdnsServiceType.ScpiRaw, new DomainName("_scpi-raw._tcp.local") },
            { LxiMdnsServiceType.ScpiTelnet, new DomainName("_scpi-telnet._tcp.local") },
            { LxiMdnsServiceType.Vxi11, new DomainName("_vxi-11._tcp.local") },
            { LxiMdnsServiceType.HISlip, new DomainName("_hislip._tcp.local") },
        };

        static LxiMdnsBrowser()
        {
            unsafe
            {
                s_firstBrowseService = null;
                s_lastBrowseService = null;
                s_firstServiceInstance = null;
                s_lastServiceInstance = null;
            }
            s_browseServiceTypes = LxiMdnsServiceType.None;
        }

        private LxiMdnsBrowser()
        {
        }

        /// <summary>
        /// Responds to mDNS adapter address change events in order to
        /// start, restart, or stop mDNS service discovery.
        /// </summary>
        internal static void AdapterAddressChangeEvent(object sender, EventArgs args)
        {
            lock (s_browseLock)
            {
                // A browse that still runs is restarted; after a stop the services are heard anew.
                bool restart = s_browseReplyWorkerThread != null && !s_browseStopNow;
                s_browseStopNow = true;
                if (s_browseReplyWorkerThread != null)
                {
                    s_browseReplyWorkerThread.Join();
                    s_browseReplyWorkerThread = null;
                }
                if (s_lxiMdnsServiceChanged == null)
                {
                    return;
                }
                NetworkInterface adapter = null;
                if (s_browseMacAddress != null && s_browseMacAddressLength != 0)
                {
                    PhysicalAddress macAddress = new PhysicalAddress(s_browseMacAddress);
                    adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                        nic => nic.OperationalStatus == OperationalStatus.Up && nic.GetPhysicalAddress().Equals(macAddress));
                    if (adapter == null)
                    {
                        if (!s_adapterWasDeleted)
                        {
                            s_adapterWasDeleted = true;
                            OnLxiMdnsServiceChanged(new LxiMdnsServiceChangedEventArgs(false, 0, LxiMdnsError.BadInterfaceIndex, null));
                        }
                        return;
                    }
                }
                if (!restart)
                {
                    s_reportedServices.Clear();
                }
                s_adapterWasDeleted = false;
                s_browseStopNow = false;
                s_browseReplyWorkerThread = new Thread(BrowseReplyWorker);
                s_browseReplyWorkerThread.IsBackground = true;
                s_browseReplyWorkerThread.Start(adapter);
            }
        }

        /// <summary>
        /// Browses for the configured service types on the given adapter, or on all adapters when it
        /// is null, asking again at intervals until BrowseStopNow is set.
        /// </summary>
        private static void BrowseReplyWorker(object adapter)
        {
            NetworkInterface chosen = (NetworkInterface)adapter;
            int adapterIndex = chosen == null ? 0 : chosen.GetIPProperties().GetIPv4Properties().Index;
            Dictionary<LxiMdnsServiceType, DomainName> types = s_serviceTypeNames
                .Where(type => s_browseServiceTypes == LxiMdnsServiceType.None || (s_browseServiceTypes & type.Key) != 0)
                .ToDictionary(type => type.Key, type => type.Value);
            using (MulticastService mdns = new MulticastService(chosen == null ? null : nics => nics.Where(nic => nic.Id == chosen.Id)))
            {
                mdns.AnswerReceived += (sender, args) => OnBrowseReply(args.Message, types, adapterIndex);
                mdns.Start();
                while (!BrowseStopNow)
                {
                    foreach (DomainName name in types.Values)
                    {
                        mdns.SendQuery(name, DnsClass.IN, DnsType.PTR);
                    }
                    for (int wait = 0; wait < 20 && !BrowseStopNow; wait++)
                    {
                        Thread.Sleep(100);
                    }
                }
                mdns.Stop();
            }
        }

        /// <summary>
        /// Reports each browsed service instance that a reply adds, once, and each that a goodbye
        /// (TTL 0) removes, once.
        /// </summary>
        private static void OnBrowseReply(Message message, Dictionary<LxiMdnsServiceType, DomainName> types, int adapterIndex)
        {
            List<ResourceRecord> records = message.Answers.Concat(message.AdditionalRecords).ToList();
            foreach (PTRRecord pointer in records.OfType<PTRRecord>())
            {
                KeyValuePair<LxiMdnsServiceType, DomainName> type = types.FirstOrDefault(pair => pair.Value.Equals(pointer.Name));
                string fullDnsName = pointer.DomainName.ToString();
                bool added = pointer.TTL > TimeSpan.Zero;
                LxiMdnsService service;
                lock (s_reportedServices)
                {
                    // Skips types not browsed, a stopping browse, and a service already added, or
                    // never added, before.
                    if (type.Value == null || BrowseStopNow || added == s_reportedServices.ContainsKey(fullDnsName))
                    {
                        continue;
                    }
                    if (added)
                    {
                        service = ReadService(pointer, type.Key, records);
                        if (service == null)
                        {
                            continue;
                        }
                        s_reportedServices.Add(fullDnsName, service);
                    }
                    else
                    {
                        s_reportedServices.Remove(fullDnsName, out service);
                    }
                }
                OnLxiMdnsServiceChanged(new LxiMdnsServiceChangedEventArgs(added, adapterIndex, LxiMdnsError.NoError, service));
            }
        }

        /// <summary>
        /// Fills a service from the SRV, TXT and address records sent with its PTR record, or returns
        /// null while its SRV or address record is missing.
        /// </summary>
        private static LxiMdnsService ReadService(PTRRecord pointer, LxiMdnsServiceType type, List<ResourceRecord> records)
        {
            SRVRecord server = records.OfType<SRVRecord>().FirstOrDefault(record => record.Name.Equals(pointer.DomainName));
            AddressRecord address = server == null ? null :
                records.OfType<AddressRecord>().FirstOrDefault(record => record.Name.Equals(server.Target));
            if (address == null)
            {
                return null;
            }
            LxiMdnsService service = new LxiMdnsService();
            service.ServiceName = pointer.DomainName.Labels[0];
            service.ServiceType = type;
            service.FullDnsName = pointer.DomainName.ToString();
            service.Domain = pointer.Name.Parent().Parent().ToString();
            service.Port = server.Port;
            service.HostName = server.Target.ToString();
            service.HostIpAddress = address.Address.ToString();
            TXTRecord text = records.OfType<TXTRecord>().FirstOrDefault(record => record.Name.Equals(pointer.DomainName));
            foreach (string field in text == null ? new List<string>() : text.Strings)
            {
                int equals = field.IndexOf('=');
                if (equals >= 0)
                {
                    LxiMdnsTxtField txtField = new LxiMdnsTxtField();
                    txtField.Key = field.Substring(0, equals);
                    txtField.Value = field.Substring(equals + 1);
                    service.TxtFields.Add(txtField);
                }
            }
            return service;
        }

        internal static bool BrowseStopNow
        {
            get
            {
                return s_browseStopNow;
            }
        }

        /// <summary>
        /// Optionally configures mDNS service monitoring to be based upon a specific MAC address
        /// and LXI mDNS service type, in order to support single-instrument publishing
        /// and identification and browse filtering.
        /// </summary>
        /// <param name="macAddressLength">The length of the passed-in MAC address, if any.</param>
        /// <param name="macAddress">The MAC address to be published and enumerated, if any.</param>
        /// <param name="serviceTypes">The LXI mDNS service types to be published and enumerated, if any.</param>
        public static void ConfigureServiceMonitoring(uint macAddressLength, byte[] macAddress, LxiMdnsServiceType serviceTypes)
        {
            // These three writes are plain stores with no lock, so a browse already running may
            // see a mix of old and new settings. A null or zero-length address is stored as given.
            s_browseMacAddressLength = macAddressLength;
            s_browseMacAddress = macAddress;
            s_browseServiceTypes = serviceTypes;
        }

        /// <summary>
        /// Occurs when an LXI service record is [Added] or [Removed].
        /// </summary>
        public static event EventHandler<LxiMdnsServiceChangedEventArgs> LxiMdnsServiceChanged
        {
            add
            {
                // Combining delegates with += and -= on a static field takes a lock of its own, so
                // that add and remove on different threads lose no handler; nothing waits inside it.
                bool first;
                lock (s_lxiMdnsServiceChangedLock)
                {
                    first = s_lxiMdnsServiceChanged == null;
                    s_lxiMdnsServiceChanged += value;
                }
                // The first handler starts discovery and has it follow the adapters' changes; on
                // Linux a link that goes down or up is told only as a change of availability.
                if (first)
                {
                    NetworkChange.NetworkAddressChanged += AdapterAddressChangeEvent;
                    NetworkChange.NetworkAvailabilityChanged += AdapterAddressChangeEvent;
                    AdapterAddressChangeEvent(null, EventArgs.Empty);
                }
            }
            remove
            {
                lock (s_lxiMdnsServiceChangedLock)
                {
                    s_lxiMdnsServiceChanged -= value;
                    // Removing the last handler stops discovery. It sets the stop flag first, then
                    // frees the native browse list once and clears both ends, so a second removal
                    // skips the destroy call.
                    if (s_lxiMdnsServiceChanged == null)
                    {
                        s_browseStopNow = true;
                        NetworkChange.NetworkAddressChanged -= AdapterAddressChangeEvent;
                        NetworkChange.NetworkAvailabilityChanged -= AdapterAddressChangeEvent;
                        unsafe
                        {
                            if (s_firstBrowseService != null)
                            {
                                NativeMethods.LxiMdnsServiceListElementDestroy(s_firstBrowseService);
                                s_firstBrowseService = null;
                                s_lastBrowseService = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invokes the LxiMdnsServiceChanged subscribers, if any.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="args">The event arguments.</param>
        public static void raise_LxiMdnsServiceChanged(object sender, LxiMdnsServiceChangedEventArgs args)
        {
            // The delegate is copied into a local before the null check, so that a handler removed
            // on another thread between the check and the call cannot turn into a null reference.
            EventHandler<LxiMdnsServiceChangedEventArgs> handler = s_lxiMdnsServiceChanged;
            if (handler != null)
            {
                handler(sender, args);
            }
        }

        /// <summary>
        /// Raises the LxiMdnsServiceChanged event to inform subscribers that an LXI service
        /// record has been [Added] or [Removed].
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal static void OnLxiMdnsServiceChanged(LxiMdnsServiceChangedEventArgs args)
        {
            // The sender is always null, so handlers must not rely on it to find the browser.
            raise_LxiMdnsServiceChanged(null, args);
        }
    }
}
