/*
 * Runs SwUpdate as its own process through Device and checks what it does on disk, in its output
 * and in the runtime's log file. Each test starts from a fresh live folder that holds a copy of
 * WISEProd.exe and a live.txt marker; the constructor and Dispose delete the fixed device folders,
 * so every test sees the same start. RuntimeLines polls the log inside the live folder. StartNamed
 * and End give the process-list, kill and restart tests real processes under chosen names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WebBox.Tests
{
    /// <summary>
    /// SwUpdate.exe run as its own process under the stand-ins. It works on the device folders
    /// /wwwroot/cgi-bin (PathHelper.DefaultWISERoot) and /wwwroot/cgi-bin_old.
    /// </summary>
    public class SwUpdateTests : IDisposable
    {
        const string Live = "/wwwroot/cgi-bin";
        const string Old = "/wwwroot/cgi-bin_old";
        /// <summary>
        /// Because the log sits inside Live, deleting or swapping that folder also drops the log,
        /// so a missing file shows that no runtime was started.
        /// </summary>
        static readonly string RuntimeLog = Path.Combine(Live, "WISEProd.log");
        readonly Device device = new Device();

        public SwUpdateTests()
        {
            // Leftovers from an interrupted run are removed first, since File.Copy without
            // overwrite throws if the target already exists.
            RemoveDeviceFolders();
            Directory.CreateDirectory(Live);
            File.Copy(Path.Combine(Device.Out, "WISEProd.exe"), Path.Combine(Live, "WISEProd.exe"));
            // This marker lets the tests tell where the previous live folder ended up after an
            // update.
            File.WriteAllText(Path.Combine(Live, "live.txt"), "old version");
        }

        public void Dispose()
        {
            RemoveDeviceFolders();
            device.Dispose();
        }

        static void RemoveDeviceFolders()
        {
            // The update folder is included because the update tests create it, and a failing test
            // could leave it behind.
            foreach (string dir in new[] { Live, Old, "/wwwroot/upd-test" })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// The lines the runtime stand-in logged, once it has logged at least count of them.
        /// </summary>
        static string[] RuntimeLines(int count)
        {
            // Polls at most 100 times at 100 ms, about ten seconds. RuntimeLines(2) returns as
            // soon as a second line exists.
            for (int i = 0; i < 100 && (!File.Exists(RuntimeLog) || File.ReadAllLines(RuntimeLog).Length < count); i++)
                Thread.Sleep(100);
            // On timeout it returns what is there, even if that is fewer than count lines, so the
            // caller's Assert.Equal shows the shortfall.
            return File.Exists(RuntimeLog) ? File.ReadAllLines(RuntimeLog) : new string[0];
        }

        static Process StartNamed(string name)
        {
            // A folder with a new Guid lets several copies with the same name exist at once.
            string dir = Path.Combine(Path.GetTempPath(), "procs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", Path.Combine(dir, name));
            // A copy of sleep with argument 300 stays alive for 300 seconds under the chosen file
            // name, unless it is killed.
            return Process.Start(new ProcessStartInfo(Path.Combine(dir, name), "300") { UseShellExecute = false });
        }

        static void End(params Process[] processes)
        {
            foreach (Process p in processes)
            {
                if (!p.HasExited) p.Kill();
                // Waits for the process to end before its folder, found from StartInfo.FileName,
                // is deleted.
                p.WaitForExit();
                Directory.Delete(Path.GetDirectoryName(p.StartInfo.FileName), true);
            }
        }

        [Fact]
        public void HelpListsTheCommandsAndStartsNothing()
        {
            string output = device.SwUpdate("-h");
            foreach (string command in new[] { "-plist", "-M=", "-prockillbypid=", "-prockillbynum=", "-Q=N", "-SDmount", "-SDunmount", "-rebootwince" })
                Assert.Contains(command, output);
            // Gives a runtime that was started by mistake a second to write its log before the
            // test checks for it.
            Thread.Sleep(1000);
            Assert.False(File.Exists(RuntimeLog));
        }

        [Fact]
        public void UpdateSwapsTheLiveFolderAndRestartsTheRuntime()
        {
            // The web server is on, as the installer leaves it.
            device.Start(Path.Combine(Device.Out, "SwitchHttpd.exe"), "/httpd_port 80").WaitForExit();
            Directory.CreateDirectory("/wwwroot/upd-test/www");
            File.Copy(Path.Combine(Device.Out, "WISEProd.exe"), "/wwwroot/upd-test/WISEProd.exe");
            File.WriteAllText("/wwwroot/upd-test/www/index.html", "new version");

            // The update request is one argument: fields of the form key=value, joined by '@'.
            string output = device.SwUpdate("UZ_DirPath=/wwwroot/upd-test@OldVerStr=1.0.3");

            // After the swap the old live folder is renamed to Old, the update folder becomes
            // Live, and the update folder no longer exists.
            Assert.Equal("old version", File.ReadAllText(Path.Combine(Old, "live.txt")));
            Assert.Equal("new version", File.ReadAllText(Path.Combine(Live, "www/index.html")));
            Assert.False(Directory.Exists("/wwwroot/upd-test"));
            int off = output.IndexOf("IA_USE_HTTPD=0");
            // LastIndexOf requires some IA_USE_HTTPD=1 after the first IA_USE_HTTPD=0, so the web
            // server must be switched off for the swap and on again afterwards; the output is
            // passed as the failure message.
            Assert.True(off >= 0 && output.LastIndexOf("IA_USE_HTTPD=1") > off, output);
            string httpd = File.ReadAllText(Path.Combine(device.Registry, "LocalMachine/software/intermec/inc/values.xml"));
            Assert.Matches(@"IA_USE_HTTPD""\s*type=""int"">1<", httpd);
            // The version from OldVerStr comes back in the restart argument.
            Assert.Equal(new[] { "started -Successfully_Upgrade_OldVer@1.0.3" }, RuntimeLines(1));

            // The same with a trailing separator on the update folder.
            Directory.CreateDirectory("/wwwroot/upd-test/www");
            File.Copy(Path.Combine(Device.Out, "WISEProd.exe"), "/wwwroot/upd-test/WISEProd.exe");
            // The trailing '/' must not change the result. The Old folder from the first run
            // already exists and is replaced by the live folder of the first update.
            device.SwUpdate("UZ_DirPath=/wwwroot/upd-test/@OldVerStr=1.0.4");
            Assert.Equal("new version", File.ReadAllText(Path.Combine(Old, "www/index.html")));
            // Exactly one line is expected because the log of the first run moved to Old together
            // with its live folder.
            Assert.Equal(new[] { "started -Successfully_Upgrade_OldVer@1.0.4" }, RuntimeLines(1));
        }

        [Fact]
        public void UpdateWithoutTheRuntimeExeRemovesTheFolderAndKeepsTheLiveOne()
        {
            Directory.CreateDirectory("/wwwroot/upd-test/www");

            // The update folder has no WISEProd.exe, so the swap must not happen.
            device.SwUpdate("UZ_DirPath=/wwwroot/upd-test@OldVerStr=2.0");

            Assert.False(Directory.Exists("/wwwroot/upd-test"));
            Assert.False(Directory.Exists(Old));
            Assert.Equal("old version", File.ReadAllText(Path.Combine(Live, "live.txt")));
            Assert.Equal(new[] { "started -Fail_Upgrade_OldVer@2.0" }, RuntimeLines(1));
        }

        [Fact]
        public void RestartStartsTheRuntimeAndExceptionRestartEndsHttpdApiFirst()
        {
            Process httpdApi = StartNamed("httpdapi.exe");
            try
            {
                // -exceptionrestart must end httpdapi.exe; WaitForExit(5000) returning true shows
                // that it was killed.
                device.SwUpdate("-exceptionrestart");
                Assert.True(httpdApi.WaitForExit(5000));
                Assert.Equal(new[] { "started -Restarting_By_SwUpdate" }, RuntimeLines(1));

                device.SwUpdate("");
                // An empty argument also restarts. The live folder stays in place, so its log now
                // holds two restart lines.
                Assert.Equal(2, RuntimeLines(2).Count(l => l == "started -Restarting_By_SwUpdate"));
            }
            finally
            {
                End(httpdApi);
            }
        }

        [Fact]
        public void ProcessListAndKillCommandsEndTheListedProcess()
        {
            Process first = StartNamed("victim.exe"), second = StartNamed("victim.exe"), third = StartNamed("victim.exe");
            try
            {
                string list = device.SwUpdate("-plist");
                // A list line is "<number> -- <name> -- <pid as eight upper-case hex digits>";
                // (?m) makes ^ and $ match at each line.
                Assert.Matches(@"(?m)^\d+ -- victim\.exe -- " + first.Id.ToString("X8") + "$", list);

                device.SwUpdate("-prockillbypid=" + first.Id.ToString("X8"));
                Assert.True(first.WaitForExit(5000));

                // The number in the first column of the list is what -prockillbynum expects.
                string number = Regex.Match(device.SwUpdate("-plist"), @"(?m)^(\d+) -- victim\.exe -- " + second.Id.ToString("X8") + "$").Groups[1].Value;
                device.SwUpdate("-prockillbynum=" + number);
                Assert.True(second.WaitForExit(5000));

                int count = device.SwUpdate("-plist").Split('\n').Count(l => l.Contains(" -- "));
                // count + 50 is past the end of the list, and 0 is below its start. Neither may
                // kill or name a victim; the third process is still running, and no log shows that
                // no runtime was started.
                Assert.DoesNotContain("victim.exe", device.SwUpdate("-prockillbynum=" + (count + 50)));
                Assert.DoesNotContain("victim.exe", device.SwUpdate("-prockillbynum=0"));
                Assert.False(third.WaitForExit(500));
                Assert.False(File.Exists(RuntimeLog));
            }
            finally
            {
                End(first, second, third);
            }
        }

        [Fact]
        public void MemoryPrintsThisMachinesFigures()
        {
            Match m = Regex.Match(device.SwUpdate("-M="), @"TotalMem=(\d+)KB;  UsedMem=(\d+)KB;  Percentage=(\d+)");
            Assert.True(m.Success);
            long total = long.Parse(m.Groups[1].Value), used = long.Parse(m.Groups[2].Value);
            // Each meminfo line is "Name:   value kB"; the first token after the colon is taken as
            // the value in kB.
            var info = File.ReadAllLines("/proc/meminfo").ToDictionary(l => l.Split(':')[0], l => long.Parse(l.Split(':')[1].Trim().Split(' ')[0]));
            // The total is capped at 0xFFFFFFFF >> 10 = 4194303 KB, the most a 32-bit byte count
            // holds; a 16 GB machine must report 4194303.
            Assert.Equal(Math.Min(info["MemTotal"], 0xFFFFFFFFL >> 10), total);
            // Memory changes between the two reads, so used may differ from MemTotal −
            // MemAvailable by up to 262144 KB.
            Assert.InRange(used, info["MemTotal"] - info["MemAvailable"] - 262144, info["MemTotal"] - info["MemAvailable"] + 262144);
            // Integer division: used 1000000 and total 4194303 give 23.
            Assert.Equal(used * 100 / total, long.Parse(m.Groups[3].Value));
        }

        [Fact]
        public void CpuQueryPrintsOneLineAReadingFromTheResponder()
        {
            Process responder = Process.Start(new ProcessStartInfo(Path.Combine(Device.Out, "cpuload")) { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Reading the responder's first line waits until it is ready before the query
                // runs.
                responder.StandardOutput.ReadLine();
                string[] lines = device.SwUpdate("-Q=2").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, lines.Length);
                Assert.All(lines, l => Assert.Matches(@"^\d{1,3} % of CPU usage\.\.\.$", l));
                // A count that is not a number must print nothing.
                Assert.Equal("", device.SwUpdate("-Q=x"));
            }
            finally
            {
                responder.Kill();
                responder.WaitForExit();
            }
        }

        [Fact]
        public void SdCommandsCallTheRuntimeAppAndRebootRestartsIt()
        {
            string mount = device.SwUpdate("-SDmount");
            // Each SD command must report its success marker three times.
            Assert.Equal(3, Regex.Matches(mount, "---> 成功").Count);
            string unmount = device.SwUpdate("-SDunmount");
            Assert.Equal(3, Regex.Matches(unmount, "---> 成功").Count);
            // Each command writes three runtime log lines; mount passes \Storage Card, and unmount
            // passes the default root.
            Assert.Equal(new[] {
                "SD_Helper.SdMountLog_File", "SD_Helper.CF_to_SD_Disk", @"SD_Helper.ProfileRootPath_Change_to_SD \Storage Card",
                "SD_Helper.SdMountLog_File", "SD_Helper.CF_to_SD_Disk", "SD_Helper.ProfileRootPath_Change_to_SD (default root)" }, RuntimeLines(6));

            device.SwUpdate("-rebootwince");
            // Skip(6) drops the SD lines, leaving the reboot call followed by the restart.
            Assert.Equal(new[] { "DeviceHelper.Reboot", "started -Restarting_By_SwUpdate" }, RuntimeLines(8).Skip(6));
        }
    }
}
