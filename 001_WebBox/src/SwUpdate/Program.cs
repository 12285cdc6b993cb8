/*
 * Runs as a separate helper process beside the web app: Main passes the command line to
 * ParsingCommand, which either fills the static fields or runs a console query on the spot. When
 * an update folder was given, UpdateProcess closes the running app and waits for its helper
 * processes to end. It then swaps that folder into the default root, keeps an "_old" backup, and
 * restarts the HTTP server. An exception-restart request only kills and closes the app. Unless a
 * query command cleared isNeedStartPMMS_notOnlyQueryCmd, Main then launches the API executable and
 * tells it how the update ended, and if that launch throws the program starts its own executable
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WebBox.Helpers;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using PMCWatchDog;


namespace SwUpdate
{
    class Program
    {
        /// <summary>
        /// Set from an OldVerStr= argument; when non-empty, Main's relaunch reports success or
        /// failure together with this version instead of a plain restart.
        /// </summary>
        private static string WebBoxOldVerStr = string.Empty;
        /// <summary>
        /// Set from UZ_DirPath=; a non-empty value switches Main into update mode, and
        /// UpdateProcess expects the new app files directly in this folder.
        /// </summary>
        private static string uzDirPath = string.Empty;
        /// <summary>
        /// These three are filled by UpdateProcess: the folder of the executable found in the
        /// update, that executable's path, and the www folder that must exist under it.
        /// </summary>
        private static string uzWebBoxRoot = string.Empty;
        private static string uzWebBoxExePath = string.Empty;
        private static string uzWwwRoot = string.Empty;
        /// <summary>
        /// Set by -exceptionrestart or -exception_restart; only read when no update folder was
        /// given.
        /// </summary>
        private static bool isExceptionRestart = false;
        private static bool isRebootWinCE = false;
        /// <summary>
        /// Starts true and is cleared by each query command once it completes, so Main's finally
        /// block relaunches the app only after an update, a restart request or a run without query
        /// commands.
        /// </summary>
        private static bool isNeedStartPMMS_notOnlyQueryCmd = true;
        /// <summary>
        /// Holds the message of the exception Main's inner catch last caught.
        /// </summary>
        public static string errMsg = string.Empty;

        #region -- 消失視窗
        /// <summary>
        /// FindWindow is called with IntPtr.Zero as the class name, so Close_WebBoxApp matches
        /// windows by title alone.
        /// </summary>
        [DllImport("Coredll.dll", EntryPoint = "FindWindow")]
        private extern static IntPtr FindWindow(IntPtr className, String windowName);

        [DllImport("Coredll.dll", EntryPoint = "SetForegroundWindow")]
        internal extern static int SetForegroundWindow(IntPtr hWnd);

        [DllImport("Coredll.dll", EntryPoint = "SetWindowPos")]
        private extern static bool SetWindowPos(IntPtr hwnd, int hwnd2, int x, int y, int cx, int cy, int uFlags);

        [DllImport("Coredll.dll", EntryPoint = "ShowWindow")]
        private extern static int ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// SendMessage is synchronous, so Close_WebBoxApp returns only after the window has handled
        /// its close request.
        /// </summary>
        [DllImport("Coredll.dll", EntryPoint = "SendMessage", SetLastError = false)]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        #endregion -- 消失視窗

        #region --
        static void Main(string[] args)
        {
            // Ends as 200 for a finished update, as the step number UpdateProcess stopped at, as
            // -1 when an exception was caught, or stays 0; only 200 counts as success in the
            // relaunch arguments.
            int updateStep = 0;
            try
            {
                try
                {
                    ParsingCommand(args);
                    if (!string.IsNullOrEmpty(uzDirPath))
                    {
                        if (!Directory.Exists(uzDirPath))
                        {
                            // Returning here still runs the finally block, so the app is
                            // relaunched even when the update folder is missing, reported as a
                            // failed upgrade when an old version was given.
                            return;
                        }

                        //=== +++ === 開始進行資料更新 === +++ ============
                        updateStep = UpdateProcess();
                        //=== +++ === 結束目前的程式 === +++ ============
                    }
                    else
                    {
                        // Without an update folder this branch waits two seconds, kills every
                        // httpdapi.exe process, waits again, then asks the WebBox window to close.
                        if (isExceptionRestart)
                        {
                            Thread.Sleep(2000);
                            KillProc_WebBoxApp();

                            Thread.Sleep(2000);
                            Close_WebBoxApp();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from parsing or updating land here, including the plain Exception
                    // that MountSD, UnmountSD and RebootWinCE throw when the API executable is
                    // missing; -1 makes the relaunch, when an old version is known, report a
                    // failed upgrade.
                    errMsg = e.Message;
                    updateStep = -1;
                }
                finally
                {

                    // Runs after every path through the try, including the early return above; a
                    // completed query command has cleared the flag, so nothing is launched for it.
                    if (isNeedStartPMMS_notOnlyQueryCmd)
                    {
                        //=== +++ === 啟動新的程式 === +++ ============
                        Process process = new Process();
                        process.StartInfo.WorkingDirectory = PathHelper.DefaultWISERoot;
                        process.StartInfo.FileName = System.IO.Path.Combine(PathHelper.DefaultWISERoot, BaseHelper.WebBoxApiFileName);
                        if (!string.IsNullOrEmpty(WebBoxOldVerStr))
                        {
                            process.StartInfo.Arguments = @"-" + (updateStep == 200 ? "Successfully_Upgrade" : "Fail_Upgrade") + @"_OldVer@" + WebBoxOldVerStr;
                        }
                        else
                        {
                            process.StartInfo.Arguments = @"-Restarting_By_SwUpdate";
                        }
                        process.Start();
                        //=== +++ === 啟動新的程式 === +++ ============
                    }
                }
            }
            catch
            {
                // The inner catch already handles exceptions from parsing and updating, so this is
                // reached when the finally block's launch throws; after one second the program
                // starts its own executable again, with no arguments, from its own folder.
                Thread.Sleep(1000);
                Process restartProcess = new Process();
                ProcessStartInfo restartInfo = new ProcessStartInfo();
                restartProcess.StartInfo = restartInfo;
                restartInfo.FileName = PathHelper.SwUpdateAP;
                restartInfo.WorkingDirectory = Path.GetDirectoryName(PathHelper.SwUpdateAP);
                restartProcess.Start();
            }
        }
        #endregion --

        #region -- 命令解析
        private static void ParsingCommand(string[] arguments)
        {
            foreach (string argument in arguments)
            {
                string singleArgument = (argument + @"@");

                string[] args = singleArgument.Split('@');

                foreach (string arg in args)
                {
                    // Skips the empty piece left by the appended '@' and by doubled separators.
                    if (string.IsNullOrEmpty(arg)) continue;

                    #region -- 更新檔
                    if (arg.IndexOf(@"UZ_DirPath=") >= 0)
                    {
                        int startPos = arg.IndexOf(@"UZ_DirPath=");
                        uzDirPath = arg.Substring(startPos + 11).Replace(@",", "").Replace(@"\\", @"\");
                    }
                    else if (arg.IndexOf(@"OldVerStr=") >= 0)
                    {
                        int startPos = arg.IndexOf(@"OldVerStr=");
                        // 10 is the length of OldVerStr=; the same comma and backslash cleanup
                        // applies.
                        WebBoxOldVerStr = arg.Substring(startPos + 10).Replace(@",", "").Replace(@"\\", @"\");
                    }
                    else if (arg.ToLower().IndexOf(@"-exceptionrestart") >= 0 ||
                            arg.ToLower().IndexOf(@"-exception_restart") >= 0)
                    {
                        isExceptionRestart = true;
                    }
                    #endregion -- 更新檔


                    #region -- 裝置重啟
                    else if (arg.ToLower().IndexOf(@"-rebootwince") >= 0)
                    {
                        isRebootWinCE = true;
                        // The reboot is invoked during parsing, parsing then continues with later
                        // pieces, and the relaunch flag is left set.
                        RebootWinCE();
                    }
                    #endregion -- 裝置重啟


                    #region -- 其它
                    else if (arg.ToLower().IndexOf(@"-processlist") >= 0 ||
                        arg.ToLower().IndexOf(@"-plist") >= 0)
                    {
                        ProcessList();
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-prockillbypid=") >= 0)
                    {
                        int startPos = arg.ToLower().IndexOf(@"-prockillbypid=");
                        // 15 is the length of -prockillbypid=; the rest is the hex handle that
                        // -plist prints.
                        string pidStr = arg.Substring(startPos + 15);
                        ProcessKill_byPid(pidStr);
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-prockillbynum=") >= 0)
                    {
                        int startPos = arg.ToLower().IndexOf(@"-prockillbynum=");
                        // 15 is also the length of -prockillbynum=; the rest is a 1-based row
                        // number from -plist.
                        string numStr = arg.Substring(startPos + 15);
                        ProcessKill(numStr);
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-m=") >= 0)
                    {
                        // The value after -m= is not read; any -m= argument prints the memory
                        // summary once.
                        GetGlobalMemory();
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-q=") >= 0)
                    {
                        int startPos = arg.ToLower().IndexOf(@"-q=");
                        // 3 is the length of -q=; the rest is the number of readings to take.
                        string numStr = arg.Substring(startPos + 3);
                        QueryCpuUsage(numStr);
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-sdmount") >= 0)
                    {
                        MountSD();
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-sdunmount") >= 0)
                    {
                        UnmountSD();
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                        return;
                    }
                    else if (arg.ToLower().IndexOf(@"-h") >= 0)
                    {
                        // Matched last, so any piece containing -h that no earlier branch took
                        // prints this help; unlike the other query branches it does not return, so
                        // later pieces are still parsed.
                        string res = @"可用參數如下： 
-plist      顯示執行程序的編號、名稱及 ProcessID
-M=         顯示記憶體資訊                       ex: -M=2
-prockillbypid=  刪除內部程序(null/10010)        ex: -prockillbypid=10010
-prockillbynum=  刪除特定編號程序(null,1,2...) ex: -prockillbynum=1

-Q=N		         顯示 CPU Loading 優化率      ex: -Q=2
-SDmount    掛載設備上 SD Card
-SDunmount  卸載設備上 SD Card

-rebootwince  重新啟動系統
";
                        Console.WriteLine(res);
                        isNeedStartPMMS_notOnlyQueryCmd = false;
                    }
                    #endregion
                }
            }
        }
        #endregion

        #region -- 掛載/卸載 SD Card
        /// <summary>
        /// Calls three public methods of the SD_Helper class inside the API executable through
        /// reflection and prints each result, cast to bool; the last call switches the profile root
        /// to \Storage Card. A missing executable throws before the relaunch flag is cleared, so
        /// Main still launches the app.
        /// </summary>
        private static void MountSD()
        {
            object invokeResult;
            object[] objArguments = new object[] {
                @"\Storage Card"
                     };

            string AssemblyName = Path.Combine(PathHelper.DefaultWISERoot, BaseHelper.WebBoxApiFileName);
            if (File.Exists(AssemblyName))
            {
                // Passing null as args invokes a method that takes no parameters.
                invokeResult = InvokeMethodSlow(AssemblyName, @"SD_Helper", @"SdMountLog_File", null);
                Console.WriteLine(@"Mount SD記錄      ---> {0}", ((bool)invokeResult ? @"成功" : @"失敗"));

                invokeResult = InvokeMethodSlow(AssemblyName, @"SD_Helper", @"CF_to_SD_Disk", null);
                Console.WriteLine(@"CF_to_SD_Disk     ---> {0}", ((bool)invokeResult ? @"成功" : @"失敗"));

                invokeResult = InvokeMethodSlow(AssemblyName, @"SD_Helper", @"ProfileRootPath_Change_to_SD", objArguments);
                Console.WriteLine(@"ProfileRootPath_Change_to_SD      ---> {0}", ((bool)invokeResult ? @"成功" : @"失敗"));
            }
            else
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Same calls as MountSD, except the last one gets a null path, back to the default root. A
        /// missing assembly throws the same way.
        /// </summary>
        private static void UnmountSD()
        {
            object invokeResult;

            string AssemblyName = Path.Combine(PathHelper.DefaultWISERoot, BaseHelper.WebBoxApiFileName);
            if (File.Exists(AssemblyName))
            {
                invokeResult = InvokeMethodSlow(AssemblyName, @"SD_Helper", @"SdMountLog_File", null);
                Console.WriteLine(@"Mount SD記錄      ---> {0}", ((bool)invokeResult ? @"成功" : @"失敗"));

                invokeResult = InvokeMethodSlow(AssemblyName, @"SD_Helper", @"CF_to_SD_Disk", null);
                Console.WriteLine(@"CF_to_SD_Disk     ---> {0}", ((bool)invokeResult ? @"成功" : @"失敗"));

                // The argument is wrapped in a one-element array so the method receives a single
                // null parameter; passing null alone would mean no parameters at all.
                invokeResult = InvokeMethodSlow(AssemblyName, @"SD_Helper", @"ProfileRootPath_Change_to_SD", new object[] { null });
                Console.WriteLine(@"ProfileRootPath_Change_to_SD       ---> {0}", ((bool)invokeResult ? @"成功" : @"失敗"));
            }
            else
            {
                throw new Exception();
            }
        }
        #endregion

        #region -- 獲取/終止 目前作業系統的程序
        /// <summary>
        /// Prints physical memory figures from GlobalMemoryStatus; any failure prints nothing.
        /// </summary>
        private static void GetGlobalMemory()
        {
            try
            {
                CoredllHelper.MEMORYSTATUS status = new CoredllHelper.MEMORYSTATUS();
                CoredllHelper.GlobalMemoryStatus(ref status);

                // Shifting right by 10 turns bytes into KB: 262144000 total and 102400000
                // available bytes give 256000 KB total, 156000 KB used and 156000*100/256000 = 60
                // percent after integer division. A zero total would divide by zero, which the
                // empty catch swallows.
                int totalMemInK = (int)(status.dwTotalPhys >> 10);
                int usedMemInK = (int)(totalMemInK - (status.dwAvailPhys >> 10));
                Console.WriteLine(@"TotalMem={0}KB;  UsedMem={1}KB;  Percentage={2}", totalMemInK, usedMemInK, usedMemInK * 100 / totalMemInK);
            }
            catch { }
        }

        /// <summary>
        /// Numbers rows from 1 and shows each handle as eight hex digits; those are the values
        /// -prockillbynum= and -prockillbypid= take back, which relies on GetProcesses returning
        /// the same list in the same order on the later call.
        /// </summary>
        private static void ProcessList()
        {
            try
            {
                WebBox.Helpers.ProcessHelper[] ps = WebBox.Helpers.ProcessHelper.GetProcesses();
                int num = 1;
                foreach (WebBox.Helpers.ProcessHelper p in ps)
                {
                    Console.WriteLine(@"{0} -- {1} -- {2}", num, p.ProcessName, p.Handle.ToInt32().ToString("X8"));
                    num++;
                }
            }
            catch { }
        }

        private static void ProcessKill_byPid(string pidStr)
        {
            try
            {
                // Parsed as hex to match the X8 format ProcessList prints; an unparsable value
                // ends the method silently through the catch.
                int pid = int.Parse(pidStr, System.Globalization.NumberStyles.HexNumber);
                WebBox.Helpers.ProcessHelper[] ps = WebBox.Helpers.ProcessHelper.GetProcesses();
                foreach (WebBox.Helpers.ProcessHelper p in ps)
                {
                    int intptr = p.Handle.ToInt32();
                    // Only the first process whose handle matches is killed.
                    if (pid == intptr)
                    {
                        Console.WriteLine(@"終止 ---> {0}", p.ProcessName);
                        p.Kill();
                        break;
                    }
                }
            }
            catch { }
        }

        private static void ProcessKill(string numStr)
        {
            try
            {
                int num = int.Parse(numStr);
                WebBox.Helpers.ProcessHelper[] ps = WebBox.Helpers.ProcessHelper.GetProcesses();
                // Numbers are 1-based, so 2 selects ps[1]; out-of-range values and a null list do
                // nothing.
                if (num > 0 && ps != null && num <= ps.Length)
                {
                    WebBox.Helpers.ProcessHelper p = ps[num - 1];
                    Console.WriteLine(@"終止 ---> {0}", p.ProcessName);
                    p.Kill();
                }
            }
            catch { }
        }
        #endregion

        #region -- CPU Query
        /// <summary>
        /// Takes CPU readings through two named events and a shared memory-mapped file: setting
        /// BeginEvent asks for a reading, EndEvent marks it done, and the text is then read from
        /// the mapped file and printed. Because the events are named, the answering side can be a
        /// separate process that opens the same names.
        /// </summary>
        private static void QueryCpuUsage(string numStr)
        {
            IntPtr hEnd = IntPtr.Zero;
            IntPtr hBegin = IntPtr.Zero;
            try
            {
                hEnd = EventHelper.CreateEvent(IntPtr.Zero, false, false, @"EndEvent");
                hBegin = EventHelper.CreateEvent(IntPtr.Zero, false, false, @"BeginEvent");
                MemMappedFile.OpenMappedFile();

                int queryCount = int.Parse(numStr);
                for (int i = 0; i < queryCount; i++)
                {
                    EventHelper.EventModify(hEnd, EventHelper.EVENTType.RESET);
                    EventHelper.EventModify(hBegin, EventHelper.EVENTType.SET);
                    // Each 1000 ms wait that returns nonzero also advances i, so timeouts use up
                    // readings; with -Q=2 and no answer, i goes 0, 1, 2, 3, the loop breaks, the
                    // file is read once, and the outer i++ to 4 ends the loop.
                    while (EventHelper.WaitForSingleObject(hEnd, 1000) != 0)
                    {
                        if (i > queryCount)
                        {
                            break;
                        }
                        i++;
                    }
                    // BeginEvent is reset once a reading is in or the waits ran out, so no new
                    // reading is requested until the next round.
                    EventHelper.EventModify(hBegin, EventHelper.EVENTType.RESET);
                    string memMappedStr = MemMappedFile.ReadMappedFile();
                    Console.WriteLine(memMappedStr + @" % of CPU usage...");
                    Thread.Sleep(1000);
                }
            }
            catch { }
            finally
            {
                // Both events are reset and closed on every exit, including a failed int.Parse,
                // and the mapped file is closed last.
                EventHelper.EventModify(hBegin, EventHelper.EVENTType.RESET);
                EventHelper.EventModify(hEnd, EventHelper.EVENTType.RESET);
                if (hEnd != IntPtr.Zero)
                {
                    EventHelper.CloseHandle(hEnd);
                }
                if (hBegin != IntPtr.Zero)
                {
                    EventHelper.CloseHandle(hBegin);
                }
                hEnd = IntPtr.Zero;
                hBegin = IntPtr.Zero;
                MemMappedFile.CloseMappedFile();
            }
        }
        #endregion

        #region -- Reboot WinCE
        /// <summary>
        /// Calls Reboot on the DeviceHelper class in the API executable through reflection; throws
        /// a plain Exception if that file is missing.
        /// </summary>
        private static void RebootWinCE()
        {
            string AssemblyName = Path.Combine(PathHelper.DefaultWISERoot, BaseHelper.WebBoxApiFileName);
            if (File.Exists(AssemblyName))
            {
                InvokeMethodSlow(AssemblyName, @"DeviceHelper", @"Reboot", null);
            }
            else
            {
                throw new Exception();
            }
        }
        #endregion

        #region --
        /// <summary>
        /// Loads the assembly from the given path on every call and uses the first class whose full
        /// name ends with ClassName, so a short name like SD_Helper matches in any namespace. It
        /// creates an instance through the parameterless constructor and invokes the public method
        /// of that name; no matching class throws a plain Exception, and a missing method leaves
        /// minfo null so the Invoke line throws.
        /// </summary>
        public static object InvokeMethodSlow(string AssemblyName, string ClassName, string MethodName, object[] args)
        {
            Assembly asmb = Assembly.LoadFrom(AssemblyName);
            foreach (Type type in asmb.GetTypes())
            {
                if (type.IsClass && (type.FullName.EndsWith(ClassName)))
                {
                    object obj = Activator.CreateInstance(type);
                    MethodInfo minfo = type.GetMethod(MethodName);
                    object results = minfo.Invoke(obj, args);
                    return results;
                }
            }
            throw new Exception(@"未找到類");
        }
        #endregion --

        #region --
        /// <summary>
        /// Returns 200 when the new files are in place, otherwise the howstep value where it
        /// stopped: 2 when neither executable is in the update folder, 3 when its www folder is
        /// missing, 5 when the current root could not be moved aside, 6 when the new folder could
        /// not take its place, or the step reached when an exception was caught. Main treats every
        /// value but 200 as a failed upgrade.
        /// </summary>
        static int UpdateProcess()
        {
            int howstep = 1;    //for test

            Thread.Sleep(3000);

            Close_WebBoxApp();

            Thread.Sleep(1000);

            ProcessHelper[] p = ProcessHelper.GetProcesses();
            foreach (ProcessHelper s in p)
            {
                // Only the first process named wboxupdate.exe or wiseupdate.exe is killed,
                // comparing names case-insensitively.
                if (s.ProcessName.ToLower() == "wboxupdate.exe" || s.ProcessName.ToLower() == "wiseupdate.exe")
                {
                    s.Kill();
                    break;
                }
            }

            {   //判斷程式 HttpdApi.exe 和 app-restart.exe 停止運作
                // Polls the process list until neither httpdapi.exe nor app-restart.exe runs; each
                // sighting costs one second and raises wait_xs, and from the 31st sighting on the
                // process found is killed, so forcing starts after about 30 seconds.
                bool isExit = true;
                int wait_xs = 0;
                do
                {
                    isExit = true;
                    p = ProcessHelper.GetProcesses();
                    foreach (ProcessHelper s in p)
                    {
                        if (s.ProcessName.ToLower() == "httpdapi.exe" || s.ProcessName.ToLower() == "app-restart.exe")
                        {
                            wait_xs++;
                            if (wait_xs > 30) s.Kill();
                            isExit = false;
                            Thread.Sleep(1000);
                            break;
                        }
                    }
                } while (!isExit);

                Close_WebBoxApp();
            }



            //=== +++ === 檢查更新資料夾 === +++ ============
            howstep++;  //+++ check dir1 update --- +++
            // The update folder must hold the API executable or HttpdApi.exe at its top level;
            // otherwise the whole folder is deleted and step 2 returned.
            uzWebBoxExePath = Path.Combine(uzDirPath, BaseHelper.WebBoxApiFileName);
            if (!File.Exists(uzWebBoxExePath))
            {
                uzWebBoxExePath = Path.Combine(uzDirPath, "HttpdApi.exe");
                if (!File.Exists(uzWebBoxExePath))
                {
                    Directory.Delete(uzDirPath, true);
                    return howstep;
                }
            }
            // GetDirectoryName of a path built from uzDirPath yields uzDirPath itself in
            // normalized form, e.g. without a trailing backslash, so the whole update folder later
            // becomes the new root.
            uzWebBoxRoot = Path.GetDirectoryName(uzWebBoxExePath);

            howstep++;  //+++ check dir2 update --- +++
            // A new root without a www folder is rejected the same way, returning step 3.
            uzWwwRoot = Path.Combine(uzWebBoxRoot, "www");
            if (!Directory.Exists(uzWwwRoot))
            {
                Directory.Delete(uzDirPath, true);
                return howstep;
            }
            //=== +++ === 檢查更新資料夾 === +++ ============


            //=== +++ === 開始進行資料更新 === +++ ============
            howstep++;
            // The current root is moved to this backup name so it can be moved back if the swap
            // fails.
            string oldWebBoxRoot = PathHelper.DefaultWISERoot + "_old";
            try
            {
                NetHelper.ReBindInterface();
                // The HTTP server is stopped here and started again in the finally block after the
                // folders have been moved.
                HttpdHelper.RunHttpd(false);

                howstep++;
                if (Directory.Exists(PathHelper.DefaultWISERoot))
                {
                    #region -- 刪除 oldWebBoxRoot --
                    // An existing backup is removed first; if recursive delete throws, the files
                    // are removed one by one and whatever remains is moved beside the root into a
                    // folder named by the current time in yyyyMMddHHmmss form.
                    if (Directory.Exists(oldWebBoxRoot))
                    {
                        try
                        {
                            Directory.Delete(oldWebBoxRoot, true);
                        }
                        catch (Exception)
                        {
                            DeleteDirFiles(oldWebBoxRoot);
                            try
                            {
                                string rootdir = Path.GetDirectoryName(PathHelper.DefaultWISERoot);
                                string backupPath = Path.Combine(rootdir, DateTime.Now.ToString("yyyyMMddHHmmss"));
                                Directory.Move(oldWebBoxRoot, backupPath);
                            }
                            catch { }
                        }
                    }
                    #endregion -- 刪除 oldWebBoxRoot --
                    try
                    {
                        // If the backup name is still taken, the root goes to the backup name plus
                        // a timestamp, and oldWebBoxRoot follows it so the rollback below restores
                        // the right folder.
                        if (!Directory.Exists(oldWebBoxRoot))
                        {
                            Directory.Move(PathHelper.DefaultWISERoot, oldWebBoxRoot);
                        }
                        else
                        {
                            string renameOldWebBoxRoot = oldWebBoxRoot + DateTime.Now.ToString("yyyyMMddHHmmss");
                            Directory.Move(PathHelper.DefaultWISERoot, renameOldWebBoxRoot);
                            oldWebBoxRoot = renameOldWebBoxRoot;
                        }
                    }
                    catch { }

                    // The move failures above are swallowed, so a root still present here could
                    // not be moved; step 5 returns with the old files untouched.
                    if (Directory.Exists(PathHelper.DefaultWISERoot))
                    {
                        return howstep;
                    }
                }

                howstep++;
                if (Directory.Exists(uzWebBoxRoot))
                {
                    // The new root is moved in whole; if afterwards there is no root, the backup
                    // is moved back and step 6 returned.
                    Directory.Move(uzWebBoxRoot, PathHelper.DefaultWISERoot);
                }
                if (!Directory.Exists(PathHelper.DefaultWISERoot))
                {
                    Directory.Move(oldWebBoxRoot, PathHelper.DefaultWISERoot);
                    return howstep;
                }


                howstep++;
                // Skipped when uzDirPath names the folder that was just moved in; non-recursive
                // Delete only removes an empty folder.
                if (uzDirPath != uzWebBoxRoot && Directory.Exists(uzDirPath))
                {
                    Directory.Delete(uzDirPath);
                }
            }
            catch (Exception)
            {
                // On any exception the backup is moved back if the root is gone; if that move
                // throws too, the exception reaches Main, which records step -1.
                if (!Directory.Exists(PathHelper.DefaultWISERoot))
                {
                    Directory.Move(oldWebBoxRoot, PathHelper.DefaultWISERoot);
                }
                return howstep;
            }
            finally
            {
                // Runs on the early returns at steps 5 and 6 as well, so those also restart the
                // HTTP server, with one-second pauses around the call.
                if (uzDirPath != uzWebBoxRoot && Directory.Exists(uzDirPath))
                {
                    Directory.Delete(uzDirPath);
                }

                Thread.Sleep(1000);
                HttpdHelper.RunHttpd(true);
                Thread.Sleep(1000);
            }


            howstep++;
            return 200;
        }

        /// <summary>
        /// Kills every process whose lower-cased name starts with httpdapi.exe, not just the first.
        /// </summary>
        static void KillProc_WebBoxApp()
        {
            ProcessHelper[] p = ProcessHelper.GetProcesses();
            foreach (ProcessHelper s in p)
            {
                if (s.ProcessName.ToLower().StartsWith("httpdapi.exe"))
                {
                    s.Kill();
                }
            }
        }

        /// <summary>
        /// Looks up the top-level window titled exactly WebBoxV2.0.0 and sends it WM_SYSCOMMAND
        /// with SC_CLOSE (0xF060), the same request as its close button; returns 1 when the window
        /// was found and 0 otherwise, a value the callers here ignore.
        /// </summary>
        static int Close_WebBoxApp()
        {
            const UInt32 WM_SYSCOMMAND = 0x0112;
            IntPtr hWnd_WebBoxApp = FindWindow(IntPtr.Zero, "WebBoxV2.0.0");
            if (hWnd_WebBoxApp != IntPtr.Zero)
            {
                SendMessage(hWnd_WebBoxApp, WM_SYSCOMMAND, 0xF060, 0);
                return 1;
            }

            return 0;
        }
        #endregion --


        #region -- 
        //取得檔案名稱，可使用 *.xml|*.wmv,*.jpg|abc???.cs 等型式來搜尋多個檔案類型
        public static string[] GetFiles(string path, string multiSearchPattern)
        {
            // Patterns can be separated by '|' or ','; each is trimmed, one that makes GetFiles
            // throw is skipped, and overlapping patterns can list the same file twice.
            string[] patterns = multiSearchPattern.Split('|', ',');

            List<string> fileArr = new List<string>();
            foreach (string pattern in patterns)
            {
                try
                {
                    fileArr.AddRange(Directory.GetFiles(path, pattern.Trim()));//搜尋該路徑某一副檔名之所有檔名
                }
                catch { }
            }

            // Sorting uses the default string comparer, so results come back in name order rather
            // than directory order.
            fileArr.Sort();//排序
            return fileArr.ToArray();
        }

        /// <summary>
        /// Deletes the listed files one by one, ignoring each failure, then tries to remove the
        /// folder itself, which succeeds only once it is empty; every error is swallowed, so the
        /// folder may still exist when this returns.
        /// </summary>
        public static void DeleteDirFiles(string dirPath)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    string[] fileList = GetFiles(dirPath, @"*");
                    if (fileList.Length > 0)
                    {
                        foreach (string file in fileList)
                        {
                            try
                            {
                                if (Directory.Exists(file))
                                {
                                    DeleteDirFiles(file);
                                }
                                else
                                {
                                    File.Delete(file);
                                }
                            }
                            catch { }
                        }
                    }

                    Directory.Delete(dirPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the top-level files of srcDir one by one, pausing sleepMs between them when
        /// positive, then moves each subdirectory whole into dstDir; srcDir itself stays behind.
        /// Nothing happens when srcDir is missing or equals dstDir ignoring case, and move errors
        /// such as an existing target reach the caller.
        /// </summary>
        public static void MoveDirFiles(string srcDir,
                                                        string dstDir,
                                                        int sleepMs)
        {
            if (!Directory.Exists(srcDir)
                    || srcDir.ToLower() == dstDir.ToLower())
            {
                return;
            }

            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }

            string[] filePathList = GetFiles(srcDir, @"*");
            if (filePathList.Length > 0)
            {
                foreach (string thisFilePath in filePathList)
                {
                    string thisFileName = Path.GetFileName(thisFilePath);
                    string dstFilePath = Path.Combine(dstDir, thisFileName);
                    File.Move(thisFilePath, dstFilePath);
                    if (sleepMs > 0) Thread.Sleep(sleepMs);
                }
            }

            {
                string[] dirList = Directory.GetDirectories(srcDir);
                if (dirList.Length > 0)
                {
                    foreach (string thisDirPath in dirList)
                    {
                        string thisDirName = Path.GetFileName(thisDirPath);
                        string newDir = Path.Combine(dstDir, thisDirName);
                        Directory.Move(thisDirPath, newDir);
                    }
                }
            }
        }


        #endregion --
    }
}
