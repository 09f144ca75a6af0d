using System;
using System.Collections.Generic;

namespace Agilent.TMFramework.Connectivity.MdnsBrowser
{
    /// <summary>
    /// Provides information about an instrument that publishes LXI mDNS service records
    /// and has TCP or UDP ports open for incoming connections.
    /// </summary>
    public class LxiMdnsService
    {
        private string m_serviceName;
        private LxiMdnsServiceType m_serviceType;
        private ushort m_port;
        private string m_fullDnsName;
        private string m_domain;
        private string m_hostName;
        private string m_hostIpAddress;
        private List<LxiMdnsTxtField> m_txtFields;
        
        /// <summary>
        /// Constructs a new LxiMdnsService.
        /// </summary>
        public LxiMdnsService()
        {
            // Every string field starts empty rather than null, so a service built by the browser
            // before all its records arrive still returns empty strings to subscribers instead of
            // null.
            m_serviceName = string.Empty;
            // None is zero, so a fresh service matches no service type flag until its type is set.
            m_serviceType = LxiMdnsServiceType.None;
            // Zero means no port has been filled in yet, because a ushort holds only 0 to 65535.
            m_port = 0;
            m_fullDnsName = string.Empty;
            m_domain = string.Empty;
            m_hostName = string.Empty;
            m_hostIpAddress = string.Empty;
            // The list is created once here and only exposed through a getter, so callers always
            // get the same live list and never a null one.
            m_txtFields = new List<LxiMdnsTxtField>();
        }

        /// <summary>
        /// Gets or sets the "Service Name" of the LXI service instance.
        /// </summary>
        public string ServiceName
        {
            get
            {
                return m_serviceName;
            }
            // The setters are internal, so only code in this assembly fills in a service and
            // subscribers can only read it.
            internal set
            {
                m_serviceName = value;
            }
        }

        /// <summary>
        /// Gets or sets the LXI service type.
        /// </summary>
        public LxiMdnsServiceType ServiceType
        {
            get
            {
                return m_serviceType;
            }
            internal set
            {
                m_serviceType = value;
            }
        }

        /// <summary>
        /// Gets or sets the TCP or UDP port number.
        /// </summary>
        public ushort Port
        {
            get
            {
                return m_port;
            }
            internal set
            {
                m_port = value;
            }
        }

        /// <summary>
        /// Gets the fully qualified domain name.
        /// </summary>
        public string FullDnsName
        {
            get
            {
                return m_fullDnsName;
            }
            internal set
            {
                m_fullDnsName = value;
            }
        }

        /// <summary>
        /// Gets the domain name.
        /// </summary>
        public string Domain
        {
            get
            {
                return m_domain;
            }
            internal set
            {
                m_domain = value;
            }
        }

        /// <summary>
        /// Gets the host name.
        /// </summary>
        public string HostName
        {
            get
            {
                return m_hostName;
            }
            internal set
            {
                m_hostName = value;
            }
        }

        /// <summary>
        /// Gets the host IP address in human readable form, such as "10.211.205.43" or
        /// "fe80::2856:6af6:b7b9:c1b1".
        /// </summary>
        public string HostIpAddress
        {
            get
            {
                return m_hostIpAddress;
            }
            internal set
            {
                m_hostIpAddress = value;
            }
        }

        /// <summary>
        /// Gets a list of Key/Value TXT fields, which may not be present in all
        /// instances. Some parameters are not required in any LXI service record but
        /// if the record contains the parameter it must be in the form "key=value" to be
        /// a syntactically valid TXT record.
        /// </summary>
        public List<LxiMdnsTxtField> TxtFields
        {
            // This returns the list itself, not a copy, so a subscriber that adds or removes
            // fields changes the service other subscribers see.
            get
            {
                return m_txtFields;
            }
        }
    }

    /// <summary>
    /// Provides LXI mDNS service change event arguments for [Added] or [Removed] services.
    /// </summary>
    public class LxiMdnsServiceChangedEventArgs : EventArgs
    {
        private bool m_added;
        private LxiMdnsError m_error;
        /// <summary>
        /// Holds the DNS-SD adapter index as given by the caller; the constructor does not check
        /// its range.
        /// </summary>
        private int m_adapterIndex;
        private LxiMdnsService m_service;

        /// <summary>
        /// Constructs a new LxiMdnsServiceChangedEventArgs.
        /// </summary>
        /// <param name="added">The LXI mDNS service is added or removed.</param>
        /// <param name="adapterIndex">The DNS-SD adapter index of the added or removed service.</param>
        /// <param name="error">The LXI mDNS error if any.</param>
        /// <param name="service">The LXI mDNS service.</param>
        public LxiMdnsServiceChangedEventArgs(bool added, int adapterIndex, LxiMdnsError error, LxiMdnsService service)
        {
            // The arguments are stored as given, with no null check, so Service can be null when a
            // caller passes null, for example alongside an error.
            m_added = added;
            m_adapterIndex = adapterIndex;
            m_error = error;
            m_service = service;
        }

        /// <summary>
        /// Indicates that the mDNS service is Added or Removed.
        /// </summary>
        public bool Added
        {
            get
            {
                return m_added;
            }
        }

        /// <summary>
        /// Gets the mDNS service discovery error.
        /// </summary>
        public LxiMdnsError Error
        {
            get
            {
                return m_error;
            }
        }

        /// <summary>
        /// Gets the DNS-SD adapter index (an internal value).
        /// </summary>
        public int AdapterIndex
        {
            get
            {
                return m_adapterIndex;
            }
        }

        /// <summary>
        /// Gets the LXI mDNS service.
        /// </summary>
        public LxiMdnsService Service
        {
            get
            {
                return m_service;
            }
        }
    }
}
