/*
 * Exposes the Windows CE GlobalMemoryStatus call, which fills MEMORYSTATUS with memory load and
 * byte totals.
 */
using System;
using System.Runtime.InteropServices;

namespace WebBox.Helpers
{
    public class CoredllHelper
    {
        [DllImportAttribute("coredll.dll", EntryPoint = "GlobalMemoryStatus", SetLastError = false)]
        public static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

        public struct MEMORYSTATUS
        {
            /// <summary>
            /// Fields must keep this order and type to match the native struct layout.
            /// </summary>
            public UInt32 dwLength;
            public UInt32 dwMemoryLoad;
            public UInt32 dwTotalPhys;
            public UInt32 dwAvailPhys;
            public UInt32 dwTotalPageFile;
            public UInt32 dwAvailPageFile;
            public UInt32 dwTotalVirtual;
            public UInt32 dwAvailVirtual;
        }
    }
}
