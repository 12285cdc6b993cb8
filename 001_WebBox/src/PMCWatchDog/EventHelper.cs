using System;
using System.Runtime.InteropServices;

namespace PMCWatchDog
{
    /// <summary>
    /// Named events of the device OS, shared between processes by name.
    /// </summary>
    public static class EventHelper
    {
        public enum EVENTType
        {
            RESET = 2,
            SET = 3
        }

        [DllImport("Coredll.dll", EntryPoint = "CreateEvent")]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("Coredll.dll", EntryPoint = "EventModify")]
        public static extern bool EventModify(IntPtr hEvent, EVENTType func);

        /// <summary>
        /// Returns 0 once the event is signalled, or 0x102 when the timeout passes first.
        /// </summary>
        [DllImport("Coredll.dll", EntryPoint = "WaitForSingleObject")]
        public static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

        [DllImport("Coredll.dll", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
