/*
 * Unpacks an uploaded software package into a fresh WISE_ folder beside the WISE root and reports
 * progress and outcome through shared static fields. Process_Unzip first clears leftovers from
 * earlier runs with DeleteTmpUnzipDirs. Where a plain delete fails it falls back to DeleteDirFiles
 * plus a move aside, and then it hands the bytes to ZipExtractor. On success it stores the folder
 * in SwUpdateUzDir and asks the user to press Apply; after any extraction attempt it sets
 * OnSwUnZipState to 2 and clears IsOnSwUpdate. DeleteTmpZipFiles and CopyDirectoryWithCount are
 * separate file helpers.
 */
using System;
using System.IO;
using MQNET;
using MQNET.Controls;

using PluginCore;
using WebBox.Helpers;
using ZipPackaging;

namespace WebBox.Actions
{
    public class SoftwareUpdate
    {
        private static ParameterThread m_ParameterThread = null;
        #region Field
        /// <summary>
        /// Static, so these flags and strings are shared by every caller and thread in the process;
        /// Process_Unzip clears IsOnSwUpdate when it finishes.
        /// </summary>
        public static bool IsOnSwUpdate = false;
        public static int OnSwUnZipState = 0;   //0: idle, 1: running, 2: end
        public static int OnSwUpgradeState = 0; //0: idle, 1: running, 2: end

        /// <summary>
        /// Holds the extraction folder after a successful unzip and is emptied on failure.
        /// </summary>
        public static string SwUpdateUzDir = string.Empty;
        public static string SwUnZipResultStr = string.Empty;
        public static string SwUpgradeResultStr = string.Empty;
        public static string SwUpgradeOldVerStr = string.Empty;
        #endregion

        public static int Process_Unzip(object obj)
        {

            // The object parameter carries the package bytes; anything other than a byte array
            // returns 0 without touching the state fields.
            byte[] swZipBuf = obj as byte[];
            int progCount = 0;
            if (swZipBuf == null)
                return 0;

            DeleteTmpUnzipDirs();
            string szExtractDir = String.Empty;
            try
            {
                string szParentPath = Path.GetDirectoryName(PathHelper.DefaultWISERoot);
                // The folder name is WISE_ plus a fragment of the current time, because
                // Path.GetFileNameWithoutExtension keeps only the part after the last separator it
                // recognises in the formatted text.
                string szUzPath = "WISE_" + Path.GetFileNameWithoutExtension(DateTime.Now.ToString(@"yyyy\/MM\/dd_HH:mm:ss"));
                szExtractDir = Path.Combine(szParentPath, szUzPath);
                try
                {

                    // A stale file or folder of that name is removed first so extraction starts
                    // from an empty target.
                    if (File.Exists(szExtractDir))
                        File.Delete(szExtractDir);
                    if (Directory.Exists(szExtractDir))
                    {
                        // Each cleanup step bumps progCount by one and shows it as a percentage,
                        // so a few percent are reported before extraction begins.
                        progCount += 1;
                        WISERuntime.MainForm.Instance.UpdateLastMsg("\r\nUpgrade " + progCount.ToString() + "%.\r\n");
                        Directory.Delete(szExtractDir, true);
                    }
                }
                catch (Exception ex)
                {
                    progCount += 1;
                    WISERuntime.MainForm.Instance.UpdateLastMsg("\r\nUpgrade " + progCount.ToString() + "%.\r\n");
                    DebugHelper.WriteLn("Delete szExtractDir Fail, retry moving..." + ex.Message);
                    // When the recursive delete throws, the folder is emptied file by file and
                    // then moved aside under an hour-precision timestamp name; a failing move is
                    // ignored.
                    DeleteDirFiles(szExtractDir);
                    try { Directory.Move(szExtractDir, Path.Combine(szParentPath, DateTime.Now.ToString("yyyyMMddHH")));
                    } catch { }
                }

                // The WISE folder under the default root is cleared the same way, but its fallback
                // move uses a seconds-precision name.
                string szExtractWISEDir = PathHelper.DefaultWISERoot + @"\WISE";

                try
                {
                    //Delete Folder.
                    if (Directory.Exists(szExtractWISEDir))
                    {
                        progCount += 1;
                        WISERuntime.MainForm.Instance.UpdateLastMsg("\r\nUpgrade " + progCount.ToString() + "%.\r\n");
                        Directory.Delete(szExtractWISEDir, true);
                    }
                }
                catch (Exception ex)
                {
                    progCount += 1;
                    WISERuntime.MainForm.Instance.UpdateLastMsg("\r\nUpgrade " + progCount.ToString() + "%.\r\n");
                    DebugHelper.WriteLn("Delete szExtractWISEDir Fail, retry moving..." + ex.Message);
                    DeleteDirFiles(szExtractWISEDir);
                    try
                    {
                        string szMoveTo = Path.Combine(szParentPath, DateTime.Now.ToString("yyyyMMddHHmmss"));
                        Directory.Move(szExtractWISEDir, szMoveTo);
                    }
                    catch { }
                }

                progCount += 1;
                WISERuntime.MainForm.Instance.UpdateLastMsg("\r\nUpgrade " + progCount.ToString() + "%.\r\n");

                // Passes the percent already shown and the remaining share of 100 to the
                // extractor.
                ZipExtractor.InitProgress(progCount, 100 - progCount);
                int zipRet = ZipExtractor.ExtractZipPackage(swZipBuf, szExtractDir, ZipExtractor.ModelName);
                // Any return value other than 1 counts as failure, and the partly filled folder is
                // deleted.
                if (zipRet != 1)
                {
                    SwUnZipResultStr = "UnZip new package Fail.";
                    SwUpdateUzDir = string.Empty;

                    if (Directory.Exists(szExtractDir))
                        Directory.Delete(szExtractDir, true);
                }
                else
                {

                    SwUnZipResultStr = "UnZip new package OK.";
                    SwUpdateUzDir = szExtractDir;

                    WISERuntime.MainForm.Instance.UpdateLastMsg("\r\nPress button \"Apply\" to upgrade device.");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.WriteLn("UnZip new package Fail. {0}", ex.Message);
                SwUnZipResultStr = "UnZip new package Fail.";
                SwUpdateUzDir = string.Empty;
                try
                {
                    if (Directory.Exists(szExtractDir))
                        Directory.Delete(szExtractDir, true);
                }
                catch { }
            }

            // Reached after success, after extraction failure and after a caught exception, so
            // callers polling these fields see the run end.
            OnSwUnZipState = 2;
            IsOnSwUpdate = false;

            // The return value is derived from the message text, so changing the success string in
            // one place but not the other changes the result; 1 means success and -1 failure.
            return SwUnZipResultStr == "UnZip new package OK." ? 1 : -1;
        }

        public static void DeleteTmpZipFiles()
        {
            try
            {
                // Removes SwPack_*.zip files on the SD path; a file that cannot be deleted is
                // skipped and all errors are swallowed.
                if (Directory.Exists(PathHelper.SDPath))
                {
                    string[] files = Directory.GetFiles(PathHelper.SDPath, "SwPack_*.zip");
                    if (files.Length > 0)
                    {
                        foreach (string file in files)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        public static void DeleteTmpUnzipDirs()
        {
            try
            {
                string szParentPath = Path.GetDirectoryName(PathHelper.DefaultWISERoot);
                if (Directory.Exists(szParentPath))
                {
                    // Each WISE_* sibling of the default root loses its WISE subfolder, and the
                    // folder itself is deleted only when no files remain directly inside it; an
                    // error on one folder does not stop the others.
                    string[] dirs = Directory.GetDirectories(szParentPath, "WISE_*");
                    if (dirs.Length > 0)
                    {
                        foreach (string dir in dirs)
                        {
                            try
                            {
                                string szSubDir = Path.Combine(dir, "WISE");
                                if (Directory.Exists(szSubDir))
                                    Directory.Delete(szSubDir, true);

                                string[] files = Directory.GetFiles(dir, "*.*");
                                if (files.Length <= 0)
                                    Directory.Delete(dir, true);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        public static void DeleteDirFiles(string dirPath)
        {
            try
            {
                if (Directory.Exists(dirPath))
                {
                    // Deletes files first, then recurses into subfolders, and finally removes the
                    // folder with a non-recursive Directory.Delete. Any file that could not be
                    // deleted makes that last call throw, which is swallowed, so the method
                    // removes what it can.
                    string[] files = Directory.GetFiles(dirPath, "*.*");
                    if (files.Length > 0)
                    {
                        foreach (string file in files)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch { }
                        }
                    }

                    string[] dirs = Directory.GetDirectories(dirPath, "*.*");
                    if (dirs.Length > 0)
                    {
                        foreach (string dir in dirs)
                        {
                            try
                            {
                                DeleteDirFiles(dir);
                            }
                            catch { }
                        }
                    }

                    Directory.Delete(dirPath);
                }
            }
            catch { }
        }

        //Copy all files and subdirectories, counting the copied files.
        public static void CopyDirectoryWithCount(string srcDir, string dstDir, ref int count)
        {
            // Does nothing if the source is missing or names the same folder as the destination
            // ignoring case.
            if (!Directory.Exists(srcDir) || srcDir.ToLower() == dstDir.ToLower())
                return;

            if (!Directory.Exists(dstDir))
                Directory.CreateDirectory(dstDir);

            string[] files = Directory.GetFiles(srcDir, "*.*");
            if (files.Length > 0)
            {
                foreach (string file in files)
                {
                    string fName = Path.GetFileName(file);
                    string dstFile = Path.Combine(dstDir, fName);
                    // Existing files are overwritten; a failing copy throws out of the method,
                    // unlike in the delete helpers.
                    File.Copy(file, dstFile, true);

                    // count is never reset here, so it accumulates from the caller's starting
                    // value across all recursion levels.
                    count += 1;
                }
            }

            string[] dirs = Directory.GetDirectories(srcDir);
            if (dirs.Length > 0)
            {
                foreach (string dir in dirs)
                {
                    string dName = Path.GetFileName(dir);
                    string dstSubDir = Path.Combine(dstDir, dName);

                    if (!Directory.Exists(dstSubDir))
                        Directory.CreateDirectory(dstSubDir);

                    CopyDirectoryWithCount(dir, dstSubDir, ref count);
                }
            }
        }
    }
}
