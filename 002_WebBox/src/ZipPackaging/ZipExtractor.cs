/*
 * Unpacks an update package from an in-memory ZIP with DotNetZip and reports progress to the main
 * form. ExtractZipPackage first checks that the package's wiseprodhs entry cannot be read without
 * a password. It then extracts every entry with the given password into a target directory,
 * skipping user.cfg and unsafe paths. The progress fields are shared static state: InitProgress
 * sets the range, ExtractZipPackage counts entries, and CalculateProgress turns the count into the
 * value shown. SetModelName keeps a product name chosen from a numeric code.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WebBox.Helpers;

namespace ZipPackaging
{
    class ZipExtractor
    {
        public static string ModelName = "WISE-5231";

        private static uint pro_min = 0;
        private static uint pro_max = 100;
        private static uint pro_cur = 0;
        private static uint pro_allNum = 1;

        /// <summary>
        /// Codes not listed leave ModelName at its previous value.
        /// </summary>
        public static void SetModelName(int productCode)
        {
            switch (productCode)
            {
                case 0:
                case 3:
                    ModelName = "WISE-5231";
                    break;
                case 1:
                    ModelName = "WISE-5234";
                    break;
                case 2:
                    ModelName = "WISE-5236";
                    break;
                case 0x16://22
                    ModelName = "WISE-5238";
                    break;
                case 41:
                case 42:
                case 43:
                    ModelName = "WISE-5231F";
                    break;
                case 0x64:
                    ModelName = "WISE-5039II";
                    break;
                case 0x8d:
                case 0x8e:
                case 0x8f:
                    ModelName = "WISE-5031II";
                    break;
                case 122:
                    ModelName = "WISE-5231";
                    break;
                default:
                    break;
            }
        }

        public static void InitProgress(int min, int max)
        {
            pro_cur = 0;
            pro_min = (uint)min;
            pro_max = (uint)max;
            pro_allNum = 1;
        }
        /// <summary>
        /// pro_max is a span added to pro_min, not an upper bound. With min 0 and max 100, 3 of 12
        /// entries give 0 + 300 / 12 = 25. The result is capped at pro_min + pro_max, which is also
        /// returned when the total is zero.
        /// </summary>
        public static uint CalculateProgress()
        {
            if (pro_allNum != 0)
            {
                uint cur = pro_min + (pro_cur * pro_max / pro_allNum);
                if (cur > pro_min + pro_max) cur = pro_min + pro_max;
                return cur;
            }
            return pro_min + pro_max;
        }

        public static bool IsZipFile(string path)
        {
            return Ionic.Zip.ZipFile.IsZipFile(path);
        }

        /// <summary>
        /// Rejects empty names, names starting with a slash or backslash, any name containing a
        /// colon, and any segment that trims to "..". So "a/../b" fails while "cgi-bin/x.xml"
        /// passes.
        /// </summary>
        private static bool IsRelativeEntryPath(string entryName)
        {
            if (string.IsNullOrEmpty(entryName)) return false;
            if (entryName.StartsWith("/") || entryName.StartsWith("\\") || entryName.IndexOf(':') >= 0) return false;
            foreach (string part in entryName.Split('/', '\\'))
            {
                if (part.Trim() == "..") return false;
            }
            return true;
        }

        public static int ExtractZipPackage(byte[] buf,string uzpath, string password)
        {
            // The default target is a new folder beside cgi-bin, \wwwroot\WISE-yyyyMMdd-HHmmss.
            // The formatted date has no dot, so GetFileNameWithoutExtension leaves it unchanged.
            if (string.IsNullOrEmpty(uzpath))
            {
                string wiseroot = Path.GetDirectoryName(PathHelper.DefaultWISERoot);
                string udName = @"WISE-" + Path.GetFileNameWithoutExtension(DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                uzpath = Path.Combine(wiseroot, udName);
            }

            Ionic.Zip.ZipFile zipfile = null;
            try
            {
                // Only the counter is reset; pro_min and pro_max keep whatever InitProgress last
                // set, 0 and 100 by default.
                pro_cur = 0;
                zipfile = Ionic.Zip.ZipFile.Read(new MemoryStream(buf));
                if (zipfile != null)
                {
                    bool encrypted = false,
                        wiseruntimeok = false,
                        wwwok = false;
                    // This first pass only probes. It tries to extract the file named wiseprodhs
                    // into memory without a password and treats an exception as a sign of
                    // encryption; wwwok only ends the loop early.
                    foreach (Ionic.Zip.ZipEntry entry in zipfile)
                    {
                        if (!entry.IsDirectory)
                        {
                            if (!wiseruntimeok)
                            {
                                string fname = Path.GetFileName(entry.FileName).ToLower();
                                if (fname.Equals("wiseprodhs"))
                                {
                                    wiseruntimeok = true;
                                    try
                                    {
                                        MemoryStream ms = new MemoryStream();
                                        entry.Extract(ms);
                                        encrypted = false;
                                    }
                                    catch (Exception)
                                    {
                                        encrypted = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!wwwok)
                            {
                                string fname = Path.GetFileName(entry.FileName).ToLower();
                                if (fname.Equals("cgi-bin"))
                                {
                                    wwwok = true;
                                }
                            }
                        }
                        if (wiseruntimeok && wwwok) break;
                    }
                    // A package whose wiseprodhs entry is missing or readable without a password
                    // is refused with -1.
                    if (!encrypted)
                    {
                        if (zipfile != null) zipfile.Dispose();
                        return -1;
                    }
                    ZipExtractor.pro_allNum = (uint)zipfile.Entries.Count;
                    zipfile.Password = password;
                    foreach (Ionic.Zip.ZipEntry e in zipfile)
                    {
                        string fname = Path.GetFileName(e.FileName).ToLower();
                        // Skipped entries still count toward progress, so the count reaches the
                        // total entry number.
                        if (!fname.Equals("user.cfg") && IsRelativeEntryPath(e.FileName))
                            e.ExtractWithPassword(uzpath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently, password);
                        ZipExtractor.pro_cur++;
                        WISERuntime.MainForm.Instance.UpdateLastMsg("Upgrading(" + ZipExtractor.CalculateProgress().ToString() + "%)...");
                        // Pauses 1.5 seconds after entries larger than 100000 uncompressed bytes
                        // and 0.2 seconds after others.
                        if (e.UncompressedSize > 100000) System.Threading.Thread.Sleep(1500);
                        else System.Threading.Thread.Sleep(200);
                    }
                    zipfile.Dispose();
                    // Returns 1 on success and -1 for every failure, including exceptions, after
                    // which the archive is disposed.
                    return 1;
                }
                return -1;
            }
            catch (Exception ex)
            {
                if (zipfile != null) zipfile.Dispose();
                return -1;
            }
        }
    }
}
