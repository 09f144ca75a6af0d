using System;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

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
        HISlip = 0x0080,
        ScpiRawControl = 0x0040,
        Vxi11 = 0x20,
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
        /// Once this is set it is never cleared here, so a browse loop that reads BrowseStopNow
        /// stays stopped even after a new subscriber arrives.
        /// </summary>
        private static bool s_browseStopNow;
        private static Thread s_browseReplyWorkerThread;
        private static bool s_adapterWasDeleted;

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
        /// start, restart, or stop mDDS service discovery.
        /// </summary>
        internal static void AdapterAddressChangeEvent(object sender, EventArgs args)
        {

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
                // Combining delegates with += and -= on a static field without a lock is not
                // atomic when add and remove run on different threads.
                s_lxiMdnsServiceChanged += value;
            }
            remove
            {
                s_lxiMdnsServiceChanged -= value;
                // Removing the last handler stops discovery. It sets the stop flag first, then
                // frees the native browse list once and clears both ends, so a second removal
                // skips the destroy call.
                if (s_lxiMdnsServiceChanged == null)
                {
                    s_browseStopNow = true;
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

        /// <summary>
        /// Invokes the LxiMdnsServiceChanged subscribers, if any.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="args">The event arguments.</param>
        public static void raise_LxiMdnsServiceChanged(object sender, LxiMdnsServiceChangedEventArgs args)
        {
            // Copying the delegate into a local before the null check would keep a handler removed
            // on another thread between the check and the call from turning into a null reference.
            if (s_lxiMdnsServiceChanged != null)
            {
                s_lxiMdnsServiceChanged(sender, args);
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
