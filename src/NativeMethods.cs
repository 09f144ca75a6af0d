using System;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity.MdnsBrowser
{
    /// <summary>
    /// Holds the functions that release the browser's unmanaged memory.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Frees the unmanaged memory of a browse list element.
        /// </summary>
        /// <param name="element">The element to free.</param>
        internal static unsafe void LxiMdnsServiceListElementDestroy(LxiMdnsServiceListElement* element)
        {
            Marshal.FreeHGlobal((IntPtr)element);
        }
    }
}
