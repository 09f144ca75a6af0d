// Stand-in for an LXI instrument (a device), not the real thing: it publishes one instance name with
// the given service types, ports and TXT strings over mDNS/DNS-SD on its own adapters' addresses, and
// withdraws them with a goodbye when it is disposed.
using System;
using System.Collections.Generic;
using System.Linq;
using Makaretu.Dns;

namespace LxiStubs
{
    /// <summary>
    /// Publishes the services of one stand-in LXI instrument.
    /// </summary>
    public class LxiInstrument : IDisposable
    {
        private ServiceDiscovery m_serviceDiscovery;

        /// <summary>
        /// Advertises instanceName with each "type:port" pair, such as "_lxi._tcp:80", and the TXT strings.
        /// </summary>
        public LxiInstrument(string instanceName, IEnumerable<string> typePorts, IEnumerable<string> txtStrings)
        {
            m_serviceDiscovery = new ServiceDiscovery();
            foreach (string typePort in typePorts)
            {
                string[] parts = typePort.Split(':');
                ServiceProfile profile = new ServiceProfile(instanceName, parts[0], ushort.Parse(parts[1]));
                profile.Resources.OfType<TXTRecord>().First().Strings = txtStrings.ToList();
                m_serviceDiscovery.Advertise(profile);
            }
        }

        /// <summary>
        /// Sends the goodbye for every service and closes the sockets.
        /// </summary>
        public void Dispose()
        {
            m_serviceDiscovery.Unadvertise();
            m_serviceDiscovery.Dispose();
        }

        /// <summary>
        /// Usage: LxiInstrument name type:port... key=value...; publishes until Enter or the end of input.
        /// </summary>
        public static void Main(string[] args)
        {
            using (LxiInstrument instrument = new LxiInstrument(args[0],
                args.Skip(1).Where(arg => !arg.Contains('=')), args.Skip(1).Where(arg => arg.Contains('='))))
            {
                Console.WriteLine("Publishing " + string.Join(" ", args) + "; Enter ends.");
                Console.ReadLine();
            }
        }
    }
}
