/*
 * Creates or opens a 256-byte named mapping backed by the paging file, maps a view of all of it,
 * and reads that view as text. The handle and view live in static fields that every caller in the
 * process shares, so OpenMappedFile must run before ReadMappedFile. CloseMappedFile releases both
 * and zeroes them.
 */
using System;
using System.Runtime.InteropServices;

namespace PMCWatchDog
{
    /// <summary>
    /// The named memory mapping that the watchdog service fills with the CPU load as text.
    /// </summary>
    public static class MemMappedFile
    {
        /// <summary>
        /// Processes that create a mapping with this same name get one shared block of memory
        /// rather than separate copies.
        /// </summary>
        private const string MappingName = "PMCWatchDog_CpuUsage";
        private const int MappingSize = 256;

        /// <summary>
        /// Zero means not open; OpenMappedFile sets both fields and CloseMappedFile clears them.
        /// </summary>
        private static IntPtr hMapping = IntPtr.Zero;
        private static IntPtr pView = IntPtr.Zero;

        [DllImport("Coredll.dll", EntryPoint = "CreateFileMapping")]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, int flProtect, int dwMaximumSizeHigh, int dwMaximumSizeLow, string lpName);

        [DllImport("Coredll.dll", EntryPoint = "MapViewOfFile")]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, int dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumberOfBytesToMap);

        [DllImport("Coredll.dll", EntryPoint = "UnmapViewOfFile")]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("Coredll.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr hObject);

        public static void OpenMappedFile()
        {
            const int PAGE_READWRITE = 0x04, FILE_MAP_ALL_ACCESS = 0x000F001F;
            // A file handle of -1 backs the mapping with the paging file instead of a disk file;
            // the size goes in the low size word, so the block is 256 bytes.
            hMapping = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, PAGE_READWRITE, 0, MappingSize, MappingName);
            if (hMapping == IntPtr.Zero)
                throw new Exception("CreateFileMapping failed");
            pView = MapViewOfFile(hMapping, FILE_MAP_ALL_ACCESS, 0, 0, MappingSize);
            if (pView == IntPtr.Zero)
                throw new Exception("MapViewOfFile failed");
        }

        /// <summary>
        /// The text is UTF-16 and ends at the first NUL.
        /// </summary>
        public static string ReadMappedFile()
        {
            // Characters are two bytes each, so the 256-byte view holds at most 128 of them, the
            // NUL included.
            return Marshal.PtrToStringUni(pView);
        }

        public static void CloseMappedFile()
        {
            // Each handle is released only if set, and both are then zeroed, so a second call does
            // nothing and OpenMappedFile can run again afterwards.
            if (pView != IntPtr.Zero) UnmapViewOfFile(pView);
            if (hMapping != IntPtr.Zero) CloseHandle(hMapping);
            pView = IntPtr.Zero;
            hMapping = IntPtr.Zero;
        }
    }
}
