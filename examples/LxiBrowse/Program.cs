/*
 * Turns the command-line arguments into a service-type filter and an optional adapter MAC address,
 * and hands both to LxiMdnsBrowser.ConfigureServiceMonitoring before subscribing PrintEvent, so
 * the filter is in place when browsing begins. The main thread then blocks on Console.ReadLine
 * while PrintEvent writes one line per event. An error event prints only the error and the adapter
 * index; any other event prints added or removed with the service's fields and TXT pairs. The
 * handler is detached after Enter.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Agilent.TMFramework.Connectivity.MdnsBrowser;

namespace LxiBrowse
{
    /// <summary>
    /// Prints the LXI services found on the LAN until Enter is pressed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Optional arguments: service types such as "Lxi, Http" and a MAC address such as 02-00-00-00-00-01.
        /// </summary>
        public static void Main(string[] args)
        {
            LxiMdnsServiceType serviceTypes = LxiMdnsServiceType.None;
            byte[] macAddress = null;
            foreach (string arg in args)
            {
                LxiMdnsServiceType parsedTypes;
                // Enum.TryParse ignores case and also accepts a comma-separated list of names,
                // such as "Lxi, Http" given as one quoted argument. If several type arguments are
                // given, the last one wins.
                if (Enum.TryParse(arg, true, out parsedTypes))
                {
                    serviceTypes = parsedTypes;
                }
                else
                {
                    // Any argument that is not a type name is parsed as a MAC address.
                    // PhysicalAddress.Parse throws on text it cannot read, which ends the program.
                    // If several MAC arguments are given, the last one wins.
                    macAddress = PhysicalAddress.Parse(arg).GetAddressBytes();
                }
            }
            // With no MAC argument, the length is 0 and the array is null.
            LxiMdnsBrowser.ConfigureServiceMonitoring(macAddress == null ? 0u : (uint)macAddress.Length, macAddress, serviceTypes);
            LxiMdnsBrowser.LxiMdnsServiceChanged += PrintEvent;
            Console.WriteLine("Browsing; Enter ends.");
            Console.ReadLine();
            LxiMdnsBrowser.LxiMdnsServiceChanged -= PrintEvent;
        }

        private static void PrintEvent(object sender, LxiMdnsServiceChangedEventArgs args)
        {
            LxiMdnsService service = args.Service;
            if (args.Error != LxiMdnsError.NoError)
            {
                Console.WriteLine("error " + args.Error + " on adapter " + args.AdapterIndex);
                return;
            }
            Console.WriteLine((args.Added ? "added " : "removed ") + service.ServiceType + " \"" + service.ServiceName
                + "\" host " + service.HostName + " address " + service.HostIpAddress + " port " + service.Port
                + " adapter " + args.AdapterIndex + " txt " + string.Join(" ", service.TxtFields.Select(field => field.Key + "=" + field.Value)));
        }
    }
}
