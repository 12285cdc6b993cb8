/*
 * Writes debug text to the console or appends it to a per-day log file, all gated by one static
 * switch, EnableDebug, which is false until a caller sets it. While it is false every method
 * returns without doing anything. LogToFile picks a file in PathHelper.DebugDir, retries under a
 * new numbered name when an append fails, and swallows every exception so that logging never
 * throws to the caller.
 */
using System;

namespace WebBox.Helpers
{
    public static class DebugHelper
    {
        public static bool EnableDebug = false;

        public static void Write(string format, params object[] arg)
        {
            if (EnableDebug)
            {
                // The arguments go to Console.Write's own formatting overload, whereas WriteLn
                // formats the string itself before printing.
                Console.Write(format, arg);
            }
        }

        public static void WriteLn(string format, params object[] arg)
        {
            if (EnableDebug)
            {
                Console.WriteLine(string.Format(format, arg));
            }
        }

        private static string dateTimeFormat = "_yyyyMMdd";

        public static void LogToFile(string format, params object[] arg)
        {
            if (EnableDebug)
            {
                int suffix = 0;
                try
                {
                    // There are at most three attempts. A failed append, for example on a locked
                    // file, falls through to the next pass, and a successful one breaks out. A
                    // suffix found on the first pass carries into the later ones.
                    for (int i = 0; i < 3; i++)
                    {
                        var debugDir = PathHelper.DebugDir;
                        if (!System.IO.Directory.Exists(debugDir))
                        {
                            System.IO.Directory.CreateDirectory(debugDir);
                        }
                        var dheader = "debug" + DateTime.Now.Date.ToString(dateTimeFormat);
                        // The pattern needs an underscore after the date, so it matches numbered
                        // files only. While only the unnumbered file exists the list is empty, and
                        // the else branch reuses that plain name.
                        var ar = System.IO.Directory.GetFiles(debugDir, dheader + "_*.log");
                        string fm;
                        // First pass with matching files present: reuse the last name in sorted
                        // order and take its trailing number, e.g. debug_<date>_2.log gives
                        // suffix = 2.
                        if (ar.Length > 0 && i == 0)
                        {
                            System.Array.Sort(ar);
                            fm = System.IO.Path.GetFileName(ar[ar.Length - 1]);
                            string fn = System.IO.Path.GetFileNameWithoutExtension(fm);
                            string[] exs = fn.Split(new[] { '_' });
                            if (exs.Length > 2)
                            {
                                // A trailing part that isn't a number throws into the outer catch,
                                // which drops this line.
                                suffix = int.Parse(exs[exs.Length - 1]);
                            }
                        }
                        else
                        {
                            // Later passes, or no matching file yet: the number is suffix + i, so
                            // after _2 fails the next try is _3. With suffix and i both 0 the name
                            // has no number.
                            int next = suffix + i;
                            fm = dheader + (next == 0 ? "" : "_" + next) + ".log";
                        }
                        var fileName = System.IO.Path.Combine(debugDir, fm);
                        try
                        {
                            // The true argument opens the file in append mode and creates it if it
                            // isn't there.
                            using (System.IO.TextWriter tw = new System.IO.StreamWriter(fileName, true))
                            {
                                tw.WriteLine(string.Format(format, arg));
                                tw.Close();
                            }
                            break;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
