/*
 * Replaces the installed web application directory with an unpacked update package. UpgradeProcess
 * closes the window titled Status and kills the wiseprod and wiseprodhs processes, then checks
 * that the package holds an executable and a cgi-bin folder. It stops the HTTP server, renames the
 * current root aside, moves the package in, optionally copies selected files from the old copy,
 * and restarts the server. It returns 200 on success or the step counter reached on failure, and
 * puts the old root back when the new one is missing. The static path fields are overwritten by
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using WebBox.Helpers;

namespace SwUpdate
{
    public class UpgradeProc
    {
        [DllImport("Coredll.dll", EntryPoint = "FindWindow")]
        private extern static IntPtr FindWindow(IntPtr lpClassName, string lpWindowName);

        [DllImport("Coredll.dll", EntryPoint = "SetForegroundWindow")]
        internal extern static int SetForegroundWindow(IntPtr hwnd);

        [DllImport("Coredll.dll", EntryPoint = "SetWindowPos")]
        private extern static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int wFlags);

        [DllImport("Coredll.dll", EntryPoint = "ShowWindow")]
        private extern static int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("Coredll.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE = 0xF020;

        static string updateCfgPath = string.Empty;
        static string zipDirPath = string.Empty;
        static string zipUpdatePath = string.Empty;
        static string unZipDirPath = string.Empty;
        static bool isQueryLoadStatus = false;
        public static string errMsg = string.Empty;

        /// <summary>
        /// Failure codes trace as follows: 2 when neither executable is present, 3 when cgi-bin is
        /// missing or the old root could not be moved aside, 4 when the package was not moved in,
        /// and 3 to 5 from the catch depending on progress. Every return from inside the try still
        /// runs the finally, which restarts the HTTP server.
        /// </summary>
        public static int UpgradeProcess(string uzDirPath, bool backup_rule_flag)
        {
            int step = 1;
            // The window is asked to close, and after one second the matching processes are killed
            // and the close is sent again. ProcessName is lowered so the match ignores case.
            CloseMainForm();
            System.Threading.Thread.Sleep(1000);
            ProcessHelper[] processlist = ProcessHelper.GetProcesses();
            foreach (ProcessHelper proc in processlist)
            {
                if (proc.ProcessName.ToLower() == "wiseprod" || proc.ProcessName.ToLower() == "wiseprodhs")
                {
                    proc.Kill();
                }
            }
            CloseMainForm();
            step++;
            //Get New Version File
            zipUpdatePath = System.IO.Path.Combine(uzDirPath, "WISEProd.exe");
            if (!System.IO.File.Exists(zipUpdatePath))
            {
                zipUpdatePath = System.IO.Path.Combine(uzDirPath, "WISEProdHS.exe");
                if (!System.IO.File.Exists(zipUpdatePath))
                {
                    Directory.Delete(uzDirPath, true);
                    return step;
                }
            }
            // zipUpdatePath was built from uzDirPath, so zipDirPath normally names the same
            // directory and differs from uzDirPath only in spelling, such as a trailing separator.
            zipDirPath = System.IO.Path.GetDirectoryName(zipUpdatePath);
            step++;
            updateCfgPath = System.IO.Path.Combine(zipDirPath, "cgi-bin");
            if (!System.IO.Directory.Exists(updateCfgPath))
            {
                Directory.Delete(uzDirPath, true);
                return step;
            }

            // With DefaultWISERoot = \wwwroot\cgi-bin this is \wwwroot\cgi-bin_old, the slot the
            // running copy is moved into.
            string old_wise_root = PathHelper.DefaultWISERoot + @"_old";
            try
            {
                NetHelper.SetInterfaceName(NetHelper.LAN1_INTERFACE);
                NetHelper.ReBindInterface();
                System.Threading.Thread.Sleep(2000);
                HttpdHelper.RefreshHTTPD();                
                System.Threading.Thread.Sleep(2000);
                HttpdHelper.RunHttpd(false);

                if (Directory.Exists(PathHelper.DefaultWISERoot))
                {
                    if (Directory.Exists(old_wise_root))
                    {
                        // A previous _old copy that cannot be deleted is emptied as far as
                        // possible. Whatever remains is renamed to a timestamped
                        // _Old_yyMMdd-HHmmss folder beside the root, which frees the name for the
                        // move below.
                        try
                        {
                            Directory.Delete(old_wise_root, true);
                        }
                        catch (Exception ex)
                        {
                            DeleteDirFiles(old_wise_root);
                            try
                            {
                                string wise_root = System.IO.Path.GetDirectoryName(PathHelper.DefaultWISERoot);
                                string old_wise = System.IO.Path.Combine(wise_root, DateTime.Now.ToString("_Old_yyMMdd-HHmmss"));
                                Directory.Move(old_wise_root, old_wise);
                            }
                            catch { }
                        }
                    }
                    Directory.Move(PathHelper.DefaultWISERoot, old_wise_root);
                    // If the root still exists, the move did not happen, so the upgrade stops
                    // before touching it.
                    if (Directory.Exists(PathHelper.DefaultWISERoot)) return step;
                }
               
                step++;
                if (Directory.Exists(zipDirPath))
                {
                    Directory.Move(zipDirPath, PathHelper.DefaultWISERoot);
                }
                // A missing root here means the package was not moved in, so the old copy is
                // restored.
                if (!Directory.Exists(PathHelper.DefaultWISERoot))
                {
                    Directory.Move(old_wise_root, PathHelper.DefaultWISERoot);
                    return step;
                }
                #region backup info files
                if (backup_rule_flag)
                {
                    try
                    {
                        string cgiBinPath = System.IO.Path.Combine(old_wise_root, "cgi-bin");
                        System.Threading.Thread.Sleep(2000);
                        // Files come from the cgi-bin folder inside the old copy and are copied,
                        // overwriting, into DefaultWwwRoot. Errors here are only logged and do not
                        // fail the upgrade.
                        string[] fList = GetFilesByPatterns(cgiBinPath, "rule_list*.xml|_infosetcfg|schprofile*.xml");
                        if (fList != null)
                        {
                            if (fList.Length > 0)
                            {
                                foreach (string file in fList)
                                {
                                    string filename = System.IO.Path.GetFileName(file);
                                    string updatepath = System.IO.Path.Combine(PathHelper.DefaultWwwRoot, filename);
                                    System.IO.File.Copy(file, updatepath, true);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Console.WriteLine(@"Backup Info Files Error: {0}", ex.ToString()); }
                }
                #endregion
                step++;
                // Directory.Delete without the recursive flag removes only an empty directory.
                if (uzDirPath != zipDirPath && Directory.Exists(uzDirPath))
                    Directory.Delete(uzDirPath);
            }
            catch (Exception ex)
            {
                // Restores the old copy only when the new root is absent, so a partly installed
                // new root is left in place.
                if (!Directory.Exists(PathHelper.DefaultWISERoot) && Directory.Exists(old_wise_root))
                {
                    Directory.Move(old_wise_root, PathHelper.DefaultWISERoot);
                }
                return step;
            }
            finally
            {
                if (uzDirPath != zipDirPath && Directory.Exists(uzDirPath))
                    Directory.Delete(uzDirPath);
                System.Threading.Thread.Sleep(1000);
                HttpdHelper.RunHttpd(true);
            }
            step++;
            return 200;
        }

        /// <summary>
        /// Splits on '|' and ',' and runs each trimmed pattern against dir without recursion. A
        /// file matching two patterns appears twice, and the combined list is sorted by the default
        /// string comparer. A missing dir throws.
        /// </summary>
        internal static string[] GetFilesByPatterns(string dir, string pattern)
        {
            var patterns = pattern.Split('|', ',');
            var files = new List<string> { };
            foreach (var p in patterns)
            {
                string pa = p.Trim();
                files.AddRange(System.IO.Directory.GetFiles(dir, pa));
            }
            files.Sort();
            return files.ToArray();
        }

        /// <summary>
        /// Kills every process named wiseprod or wiseprodhs, ignoring case; UpgradeProcess runs the
        /// same loop inline.
        /// </summary>
        private static void CloseStatus()
        {
            ProcessHelper[] processlist = ProcessHelper.GetProcesses();
            foreach (ProcessHelper proc in processlist)
            {
                if (proc.ProcessName.ToLower() == "wiseprod" || proc.ProcessName.ToLower() == "wiseprodhs")
                {
                    proc.Kill();
                }
            }
        }

        /// <summary>
        /// Finds a top-level window of any class titled Status and sends it SC_CLOSE through
        /// WM_SYSCOMMAND, the same request its close box makes. Returns 1 when the window was
        /// found, else 0.
        /// </summary>
        private static int CloseMainForm()
        {
            IntPtr hWnd = FindWindow(IntPtr.Zero, "Status");
            if (hWnd != IntPtr.Zero)
            {
                UpgradeProc.SendMessage(hWnd, WM_SYSCOMMAND, SC_CLOSE, 0);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Deletes depth first and on a best-effort basis: a file or subfolder that fails is
        /// skipped. The final non-recursive Directory.Delete then fails if anything remains, and
        /// that error is swallowed too, leaving the directory in place.
        /// </summary>
        public static void DeleteDirFiles(string dirPath)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    string[] files = Directory.GetFileSystemEntries(dirPath);
                    if (files.Length > 0)
                    {
                        foreach (string file in files)
                        {
                            try
                            {
                                if (Directory.Exists(file)) DeleteDirFiles(file);
                                else File.Delete(file);
                            }
                            catch (Exception ex)
                            { 
                            }
                        }
                    }
                    Directory.Delete(dirPath);
                }
            }catch(Exception ex){ }
        }
    }
}
