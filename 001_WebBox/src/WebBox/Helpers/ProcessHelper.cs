/*
 * Lists running processes through the ToolHelp snapshot API and can terminate one of them by ID.
 * GetProcesses fills one byte buffer per entry with Process32First and Process32Next, parses it at
 * fixed offsets into a private PROCESSENTRY32, and copies the name, ID, thread count and base
 * address into a new ProcessHelper. Instances made by the public constructor keep default fields,
 * so only those returned by GetProcesses describe a process.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;


namespace WebBox.Helpers
{
    public class ProcessHelper
    {
        /// <summary>
        /// A managed view of the raw entry buffer: the byte[] constructor reads each field at its
        /// offset, and ToByteArray builds the empty buffer that the snapshot calls fill.
        /// </summary>
        private class PROCESSENTRY32 : IDisposable
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public uint th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public long pcPriClassBase;
            public uint dwFlags;
            public string szExeFile;
            public uint th32MemoryBase;
            public uint th32AccessKey;

            public PROCESSENTRY32()
            {
            }
            /// <summary>
            /// The offsets step by 4 bytes up to 36. The name takes 520 bytes (36 to 556), and the
            /// last two fields sit at 556 and 560, so the buffer must hold at least 564 bytes.
            /// </summary>
            public PROCESSENTRY32(byte[] aData)
            {
                dwSize = GetUInt(aData, 0);
                cntUsage = GetUInt(aData, 4);
                th32ProcessID = GetUInt(aData, 8);
                th32DefaultHeapID = GetUInt(aData, 12);
                th32ModuleID = GetUInt(aData, 16);
                cntThreads = GetUInt(aData, 20);
                th32ParentProcessID = GetUInt(aData, 24);
                pcPriClassBase = GetUInt(aData, 28);
                dwFlags = GetUInt(aData, 32);
                szExeFile = GetString(aData, 36, 520);
                th32MemoryBase = GetUInt(aData, 556);
                th32AccessKey = GetUInt(aData, 560);
            }
            #region IDisposable implementation
            public void Dispose()
            {
                Dispose(true);
            }

            public virtual void Dispose(bool disposing)
            {
                szExeFile = null;
            }
            ~PROCESSENTRY32()
            {
                Dispose(false);
            }
            #endregion


            private static uint GetUInt(byte[] aData, int Offset)
            {
                return BitConverter.ToUInt32(aData, Offset);
            }

            private static void SetUInt(byte[] aData, int Offset, int Value)
            {
                byte[] btmp;
                btmp = BitConverter.GetBytes(Value);
                Buffer.BlockCopy(btmp, 0, aData, Offset, btmp.Length);
            }

            private static UInt16 GetUShort(byte[] aData, int Offset)
            {
                return BitConverter.ToUInt16(aData, Offset);
            }

            private static void SetUShort(byte[] aData, int Offset, int Value)
            {
                byte[] btmp;
                btmp = BitConverter.GetBytes((Int16)Value);
                Buffer.BlockCopy(btmp, 0, aData, Offset, btmp.Length);
            }

            private static string GetString(byte[] aData, int Offset, int Length)
            {
                String strValue;
                // Decodes the bytes as UTF-16, so 520 bytes give 260 characters, padding included.
                strValue = System.Text.Encoding.Unicode.GetString(aData, Offset, Length);
                return strValue;
            }

            private static void SetString(byte[] aData, int Offset, string Value)
            {
                byte[] btmp;
                btmp = System.Text.Encoding.ASCII.GetBytes(Value);
                Buffer.BlockCopy(btmp, 0, aData, Offset, btmp.Length);
            }

            /// <summary>
            /// 0x234 is 564 bytes, just enough for the last field read at offset 560. The same
            /// number goes into the first four bytes as the size field, which Process32First
            /// expects to be set, and every other byte stays zero.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] btmp = new byte[0x234];
                SetUInt(btmp, 0x0, 0x234);
                return btmp;
            }
            /// <summary>
            /// Cuts the 260-character field at its first NUL, dropping the padding that follows the
            /// name.
            /// </summary>
            public string Name
            {
                get
                {
                    return szExeFile.Substring(0, szExeFile.IndexOf('\0'));
                }
            }
            public UInt64 PID
            {
                get
                {
                    return th32ProcessID;
                }
            }

            public UInt64 BaseAddress
            {
                get
                {
                    return th32MemoryBase;
                }
            }
            public UInt64 ThreadCount
            {
                get
                {
                    return cntThreads;
                }
            }
        }
        [DllImport("toolhelp.dll", EntryPoint = "CreateToolhelp32Snapshot")]
        public static extern IntPtr CreateToolhelp32Snapshot(UInt32 flags, UInt32 processid);
        [DllImport("toolhelp.dll", EntryPoint = "CloseToolhelp32Snapshot")]
        public static extern Int32 CloseToolhelp32Snapshot(IntPtr handle);
        [DllImport("toolhelp.dll", EntryPoint = "Process32First")]
        public static extern Int32 Process32First(IntPtr handle, byte[] pe);
        [DllImport("toolhelp.dll", EntryPoint = "Process32Next")]
        public static extern Int32 Process32Next(IntPtr handle, byte[] pe);
        [DllImport("Coredll.dll", EntryPoint = "OpenProcess")]
        private static extern IntPtr OpenProcess(Int32 flags, bool fInherit, int PID);
        [DllImport("Coredll.dll", EntryPoint = "TerminateProcess")]
        private static extern bool TerminateProcess(IntPtr hProcess, uint ExitCode);
        [DllImport("Coredll.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// handle holds the process ID taken from the snapshot, wrapped in an IntPtr; it is not an
        /// OS handle.
        /// </summary>
        private string processName;
        private IntPtr handle;
        private int threadCount;
        private int baseAddress;

        public ProcessHelper()
        {
        }

        /// <summary>
        /// used to create a process details.
        /// </summary>
        private ProcessHelper(IntPtr id, string procname, int threadcount, int baseaddress)
        {
            handle = id;
            processName = procname;
            threadCount = threadcount;
            baseAddress = baseaddress;
        }
        /// <summary>
        /// the ToString method will display the process name.
        /// </summary>
        public override string ToString()
        {
            return processName;
        }

        public int BaseAddress
        {
            get { return baseAddress; }
        }

        public int ThreadCount
        {
            get { return threadCount; }
        }

        public IntPtr Handle
        {
            get
            {
                return handle;
            }
        }

        public string ProcessName
        {
            get
            {
                return processName;
            }
        }

        public int BaseAddess
        {
            get
            {
                return baseAddress;
            }
        }

        /// <summary>
        /// kill / terminate the process.
        /// </summary>
        public void Kill()
        {
            // Opens the process by that ID, terminates it with exit code 0 and closes the opened
            // handle. When OpenProcess returns zero nothing happens and no error is reported.
            IntPtr hProcess = OpenProcess(1, false, (int)handle);
            if (hProcess != IntPtr.Zero)
            {
                TerminateProcess(hProcess, 0);
                CloseHandle(hProcess);
            }
        }

        /// <summary>
        /// static method to get the current processes from device memory.
        /// </summary>
        public static ProcessHelper[] GetProcesses()
        {
            ArrayList returnValue = new ArrayList();
            // A handle that is zero or negative as an int means failure, and the method then
            // throws below.
            IntPtr hSnapshot = CreateToolhelp32Snapshot(0x40000000 | 0x00000002, 0);
            if ((int)hSnapshot > 0)
            {
                try
                {
                    PROCESSENTRY32 pe;
                    pe = new PROCESSENTRY32();
                    // One buffer is reused for every entry: each call overwrites it, and a new
                    // PROCESSENTRY32 copies the fields out before the next call.
                    byte[] lpData = pe.ToByteArray();
                    int retValue = Process32First(hSnapshot, lpData);
                    // Process32First and Process32Next return 1 while they have written an entry,
                    // and any other value ends the loop.
                    while (retValue == 1)
                    {
                        pe = new PROCESSENTRY32(lpData);
                        ProcessHelper ps = new ProcessHelper(new IntPtr((int)pe.PID), pe.Name, (int)pe.ThreadCount, (int)pe.BaseAddress);
                        returnValue.Add(ps);
                        retValue = Process32Next(hSnapshot, lpData);
                    }
                }
                catch (Exception ex)
                {
                    // Closes the snapshot before rethrowing so the handle isn't left open. The
                    // original exception survives only as message text.
                    CloseToolhelp32Snapshot(hSnapshot);
                    throw new Exception("Unable to get the current processes - " + ex.Message);
                }
                // On success the snapshot is closed here and the list is converted to a typed
                // array, which is empty if the first call found nothing.
                CloseToolhelp32Snapshot(hSnapshot);
                return (ProcessHelper[])returnValue.ToArray(typeof(ProcessHelper));
            }
            else
                throw new Exception("Unable to get the current processes");
        }

        /// <summary>
        /// The current processes whose name is the given one, compared without regard to case.
        /// </summary>
        public static ProcessHelper[] GetProcesses(string name)
        {
            // Takes a fresh snapshot on each call and returns an empty array when no name matches.
            // A failed snapshot throws just as in GetProcesses().
            return Array.FindAll(GetProcesses(), p => string.Compare(p.ProcessName, name, true) == 0);
        }
    }
}
