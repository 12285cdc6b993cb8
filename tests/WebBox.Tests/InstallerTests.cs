/*
 * Drives the real installer window through its named controls, then checks the messages it logs
 * and the registry values and files each install path leaves. A static constructor sets the
 * registry hive, PATH and working folder once for the process. Each test instance gets a folder of
 * its own, points PathHelper's static paths into it, writes an EEPROM image, and on Dispose
 * deletes its packages and its folder. Packages are real zips built by Package in the shared
 * firmware folder. Windows run on their own STA thread through OnWindow. PathHelper, MainForm and
 * SoftwareUpdate keep static state, so the tests depend on running one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using WebBox.Actions;
using WebBox.Helpers;
using WISERuntime;
using Xunit;

namespace WebBox.Tests
{
    /// <summary>
    /// The installer window, the real MainForm, driven by its control names. PathHelper's folders
    /// point into a temporary folder, the registry is a fresh hive of this test run, the EEPROM an
    /// image of each test's own; the packages sit in the firmware folder beside WISERuntime.exe.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// One folder for the whole test run; each test's folder is made beneath it.
        /// </summary>
        static readonly string RunDir = Path.Combine(Path.GetTempPath(), "webbox-installer-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Loads the installer's own resource strings, so the assertions compare against the text
        /// the window actually shows instead of fixed wording.
        /// </summary>
        static readonly ResourceManager Text = new ResourceManager("WISERuntime.Properties.Resources", typeof(MainForm).Assembly);
        readonly string dir = Path.Combine(RunDir, Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This folder sits in out/ and is shared by all tests, which is why Dispose deletes each
        /// package the test made.
        /// </summary>
        readonly string firmware = Path.Combine(Device.Out, "Firmware");
        readonly List<string> packages = new List<string>();

        static InstallerTests()
        {
            Directory.CreateDirectory(RunDir);
            // These settings hold for the whole test process: the registry hive lives in the run
            // folder, and out/ comes first on PATH, so executables there are found before any
            // others.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunDir, "registry"));
            Environment.SetEnvironmentVariable("PATH", Device.Out + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.CurrentDirectory = RunDir;
        }

        public InstallerTests()
        {
            string www = Path.Combine(dir, "wwwroot");
            // MainForm and the update code read these static paths, so each test points them into
            // its own folder before any window opens.
            PathHelper.DefaultWwwRoot = www;
            PathHelper.DefaultWISERoot = Path.Combine(www, "cgi-bin");
            PathHelper.DefaultSystemPath = Path.Combine(www, "cgi-bin", "WISE-52xx_SDK");
            PathHelper.DefaultAutoInitPath = Path.Combine(www, "_program", "cgi-bin", "Temp");
            PathHelper.DefaultWISEAP = Path.Combine(www, "cgi-bin", "WISEProd.exe");
            PathHelper.WISEWatchDogAP = Path.Combine(www, "cgi-bin", "WISEWatchDog.exe");
            Directory.CreateDirectory(Path.Combine(www, "_program", "cgi-bin"));
            Directory.CreateDirectory(PathHelper.DefaultWISERoot);
            // A live cgi-bin holding a marker file lets the install tests check that the old
            // contents end up in cgi-bin_old.
            File.WriteAllText(Path.Combine(PathHelper.DefaultWISERoot, "live.txt"), "old version");
            Directory.CreateDirectory(firmware);
            // Each test has its own EEPROM image file; Status(0) on the next line writes its first
            // contents.
            Environment.SetEnvironmentVariable("PAC_EEPROM_IMAGE", Path.Combine(dir, "eeprom.bin"));
            Status(0);
        }

        public void Dispose()
        {
            foreach (string package in packages) File.Delete(package);
            Directory.Delete(dir, true);
        }

        void Status(byte status)
        {
            // A 16 KiB image (0x4000 bytes) of zeros with one status byte. In these tests 0 makes
            // the window pick rb_I7000MiNiOS7 and the WISE-5231 packages, and 1 makes it pick
            // rb_I7000MiNiOS7_Nport and the WISE-5234 ones.
            byte[] image = new byte[0x4000];
            image[0x3159] = status;
            File.WriteAllBytes(Path.Combine(dir, "eeprom.bin"), image);
        }

        /// <summary>
        /// A file holding a fixed version block (VS_FIXEDFILEINFO) of version major.minor.
        /// </summary>
        static byte[] VersionedDll(int major, int minor)
        {
            // Thirteen DWORDs in VS_FIXEDFILEINFO order. The version puts major in the high 16
            // bits and minor in the low 16, so (2, 1) gives 0x00020001 in both the file and the
            // product version, which reads back as 2.1.0.0.
            uint[] block = { 0xFEEF04BD, 0x10000, (uint)(major << 16 | minor), 0, (uint)(major << 16 | minor), 0, 0x3F, 0, 0x40004, 2, 0, 0, 0 };
            // Each DWORD becomes four bytes in the machine's byte order, and the block follows 64
            // zero bytes.
            return new byte[64].Concat(block.SelectMany(BitConverter.GetBytes)).ToArray();
        }

        /// <summary>
        /// A package as the code expects it: the runtime exe, a wiseprodhs entry and a cgi-bin
        /// folder, with an SNMP agent DLL newer than the one in its WISE-52xx_SDK folder, every
        /// entry encrypted with the password (none when it is null).
        /// </summary>
        string Package(string name, string password, string marker = "")
        {
            // Saved into the shared firmware folder, where the window lists the packages whose
            // names begin with the detected model.
            string path = Path.Combine(firmware, name);
            using (var zip = new ZipFile())
            {
                // With null the entries stay unencrypted, which ZipExtractor refuses; a password
                // other than the model name is refused too.
                if (password != null)
                {
                    zip.Password = password;
                    zip.Encryption = EncryptionAlgorithm.PkzipWeak;
                }
                zip.AddEntry("WISEProd.exe", File.ReadAllBytes(Path.Combine(Device.Out, "WISEProd.exe")));
                // The marker text lets a test tell which package's contents became the live
                // cgi-bin.
                zip.AddEntry("wiseprodhs", marker);
                zip.AddDirectoryByName("cgi-bin");
                // The SDK folder holds version 1.0 and the top level holds 2.1. After an install,
                // 2.1 is expected at SnmpAgentDllPath and no copy in cgi-bin.
                zip.AddEntry("WISE-52xx_SDK/SnmpAgentX.dll", VersionedDll(1, 0));
                zip.AddEntry("SnmpAgentX.dll", VersionedDll(2, 1));
                zip.Save(path);
            }
            // Recorded so that Dispose removes it from the shared firmware folder.
            packages.Add(path);
            return path;
        }

        /// <summary>
        /// Opens the window on a thread of its own, as the program does, and runs the steps there.
        /// </summary>
        static void OnWindow(Action<MainForm> steps)
        {
            // An exception on the window thread is kept here and thrown again on the test thread,
            // where xUnit can report it.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // The program makes one window; the model buttons of earlier tests' windows go.
                    ((List<RadioButton>)typeof(MainForm).GetField("_radioBtns", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
                    // Every 300 ms the timer closes each open form other than the installer, so a
                    // dialog that would block the thread cannot stall the steps.
                    using (var form = new MainForm())
                    using (var closer = new System.Windows.Forms.Timer { Interval = 300 })
                    {
                        // A failed install ends in a message box; no test waits on it.
                        closer.Tick += (s, e) =>
                        {
                            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                                if (open != form) open.Close();
                        };
                        closer.Start();
                        // Show followed by DoEvents lets the form's load handling run before the
                        // steps, without Application.Run taking over the thread.
                        form.Show();
                        Application.DoEvents();
                        steps(form);
                        // Closing the form first lets the using blocks dispose the form and the
                        // timer before the thread ends.
                        form.Close();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // Windows Forms needs a single-threaded apartment for its controls and message loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Fails the test if the window thread runs longer than four minutes.
            Assert.True(thread.Join(TimeSpan.FromMinutes(4)), "the window did not finish");
            if (error != null) throw new Exception("on the window: " + error.Message, error);
        }

        static T Control<T>(Form form, string name) where T : Control
        {
            // Find also searches nested containers; Single fails if the name is missing or appears
            // more than once.
            return (T)form.Controls.Find(name, true).Single();
        }

        static string[] Messages(Form form)
        {
            // The message list is the window's step log, and the tests compare it with resource
            // strings.
            return Control<ListBox>(form, "listBox_Message").Items.Cast<string>().ToArray();
        }

        static object Reg(string key, string name)
        {
            // Gives null for a missing value, so an unwritten value fails an Assert.Equal instead
            // of throwing.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null);
        }

        [Fact]
        public void OpenChecksTheDetectedModelAndSelectsItsNewestPackage()
        {
            // Two packages per model, with version parts that sort differently as text than as
            // numbers.
            foreach (string name in new[] { "WISE-5231_v1100.zip", "WISE-5231_v1203.zip", "WISE-5234_v150.zip", "WISE-5234_v1203.zip" })
                Package(name, null);
            OnWindow(form =>
            {
                Assert.True(Control<RadioButton>(form, "rb_I7000MiNiOS7").Enabled && Control<RadioButton>(form, "rb_I7000MiNiOS7").Checked);
                Assert.False(Control<RadioButton>(form, "rb_I7000MiNiOS7_Nport").Enabled);
                ComboBox versions = Control<ComboBox>(form, "comboBox_Version");
                // The names are sorted before comparing, so only the set of listed names is
                // checked and not their order.
                Assert.Equal(new[] { "WISE-5231_v1100.zip", "WISE-5231_v1203.zip" }, versions.Items.Cast<string>().OrderBy(n => n));
                Assert.Equal("WISE-5231_v1203.zip", versions.SelectedItem);
                // Firmware_Path follows the selected package into the firmware folder.
                Assert.Equal(Path.Combine(firmware, "WISE-5231_v1203.zip"), MainForm.Firmware_Path);
            });
            // Status 1 changes the detected model, so the second window chooses among the
            // WISE-5234 packages.
            Status(1);
            OnWindow(form =>
            {
                Assert.True(Control<RadioButton>(form, "rb_I7000MiNiOS7_Nport").Enabled && Control<RadioButton>(form, "rb_I7000MiNiOS7_Nport").Checked);
                Assert.False(Control<RadioButton>(form, "rb_I7000MiNiOS7").Enabled);
                // Three digits are hundredths and four thousandths: 150 is 1.5, above 1203 (1.203).
                Assert.Equal("WISE-5234_v150.zip", Control<ComboBox>(form, "comboBox_Version").SelectedItem);
            });
        }

        [Fact]
        public void StartInstallsThePackageThroughEveryStep()
        {
            // The password is the model name, which the extractor accepts; the marker identifies
            // this package afterwards.
            Package("WISE-5231_v1203.zip", "WISE-5231", "v1203");
            // The agent library is already registered in the SNMP extension list.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Services\SNMP\Parameters\Extensions", "1", @"Services\SNMP\extensions.PEVSDK");
            // Pathname already points at the agent DLL, so the later asserts show the existing
            // entry is kept as it is.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Services\SNMP\extensions.PEVSDK", "Pathname", WISEDiscovery.SnmpAgentDllPath);
            OnWindow(form =>
            {
                Control<Button>(form, "Button_Start").PerformClick();

                // Only messages matching a step string are kept, so other lines may appear between
                // them. These seven must each appear exactly once, in this order.
                string[] steps = { "STR_StopRunningService", "STR_StopRunningProc", "STR_Saving_AutoInit_File", "STR_InstallService", "STR_UnzipFirmware", "STR_InstallFirmware", "STR_RebootDevice" };
                Assert.Equal(steps.Select(Text.GetString), Messages(form).Where(m => steps.Any(s => Text.GetString(s) == m)));
                Assert.Equal(Text.GetString("STR_RebootDevice"), Messages(form).Last());
                // After a finished install About is enabled and Start is not.
                Assert.True(Control<Button>(form, "Button_About").Enabled);
                Assert.False(Control<Button>(form, "Button_Start").Enabled);
            });

            // One AutoInit line must be exactly \Temp\fw\ followed by the runtime app's path.
            Assert.Contains(@"\Temp\fw\" + PathHelper.DefaultWISEAP, File.ReadAllLines(PathHelper.DefaultAutoInitPath));
            Assert.Equal(1, Reg(@"Comm\FTPD", "IsEnabled"));
            Assert.Equal(1, Reg(@"Services\FTPD", "Enable"));
            // A 1 here is what the web server switch records when it is started with port 80.
            Assert.Equal(1, Reg(@"SOFTWARE\INTERMEC\INC", "IA_USE_HTTPD"));
            Assert.Equal(PathHelper.DefaultWwwRoot, Reg(@"Comm\HTTPD\VROOTS", "/"));
            Assert.Equal("WISE-5231", Reg("Ident", "Partnumber"));
            Assert.Equal("WISE", Reg("Ident", "Description"));
            Assert.Equal("wdfmgr.exe", Reg(@"System\CurrentControlSet\Control\Watchdog", "ImagePath"));
            Assert.Equal(WISEDiscovery.SnmpAgentDllPath, Reg(@"Services\SNMP\extensions.PEVSDK", "Pathname"));
            Assert.Equal(@"Services\SNMP\extensions.PEVSDK", Reg(@"Services\SNMP\Parameters\Extensions", "1"));
            Assert.Equal("1.3.6.1.4.1.34321.30.5200", Reg(@"Services\SNMP\MIB2\System", "EntPOID"));

            // SwUpdate.exe from out/ has been copied byte for byte to SwUpdateAP.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Device.Out, "SwUpdate.exe")), File.ReadAllBytes(PathHelper.SwUpdateAP));
            // The earlier live folder now lives on as cgi-bin_old, with its marker file inside.
            Assert.Equal("old version", File.ReadAllText(Path.Combine(PathHelper.DefaultWISERoot + "_old", "live.txt")));
            // The marker shows that this package's contents became the live cgi-bin.
            Assert.Equal("v1203", File.ReadAllText(Path.Combine(PathHelper.DefaultWISERoot, "wiseprodhs")));
            Assert.True(File.Exists(PathHelper.DefaultWISEAP));
            // The newer agent replaced the system copy and was not left behind in cgi-bin.
            Assert.Equal(new Version(2, 1, 0, 0), SnmpHelper.GetFileVersion(WISEDiscovery.SnmpAgentDllPath));
            Assert.False(File.Exists(Path.Combine(PathHelper.DefaultWISERoot, "SnmpAgentX.dll")));
        }

        [Fact]
        public void ThePickedVersionIsInstalledAndAboutThenArmsTheWatchdog()
        {
            // Two versions of one model; the test picks the older one instead of the newest, which
            // the window selects by default.
            Package("WISE-5231_v1100.zip", "WISE-5231", "v1100");
            Package("WISE-5231_v1203.zip", "WISE-5231", "v1203");
            var console = new StringWriter();
            TextWriter stdout = Console.Out;
            OnWindow(form =>
            {
                Control<ComboBox>(form, "comboBox_Version").SelectedItem = "WISE-5231_v1100.zip";
                Control<Button>(form, "Button_Start").PerformClick();
                Assert.Equal(Text.GetString("STR_RebootDevice"), Messages(form).Last());

                // Console output is captured only around the About click, and stdout is restored
                // even if the click throws.
                Console.SetOut(console);
                try { Control<Button>(form, "Button_About").PerformClick(); }
                finally { Console.SetOut(stdout); }
            });
            Assert.Equal("v1100", File.ReadAllText(Path.Combine(PathHelper.DefaultWISERoot, "wiseprodhs")));
            // About armed the watchdog, which the PACNET layer reports on the console.
            Assert.Contains("watchdog armed", console.ToString());
        }

        [Fact]
        public void StartRefusesWhatTheCodeChecks()
        {
            // ZipExtractor is reached by reflection through its full name. Each refused package
            // makes it return -1.
            Type extractor = typeof(MainForm).Assembly.GetType("ZipPackaging.ZipExtractor");
            Func<string, int> extract = path => (int)extractor.GetMethod("ExtractZipPackage").Invoke(null, new object[] { File.ReadAllBytes(path), Path.Combine(dir, "unzipped"), "WISE-5231" });
            OnWindow(form =>
            {
                // No package listed for the model.
                Control<Button>(form, "Button_Start").PerformClick();
                // With no package listed, the only message is the select-version prompt, and
                // nothing was moved to cgi-bin_old.
                Assert.Equal(new[] { Text.GetString("STR_PlzSelectVersion") }, Messages(form));
                Assert.False(Directory.Exists(PathHelper.DefaultWISERoot + "_old"));

                // Not encrypted, and encrypted with another model's name.
                Assert.Equal(-1, extract(Package("WISE-5231_v1300.zip", null)));
                // A refused package leaves no output folder behind.
                Assert.False(Directory.Exists(Path.Combine(dir, "unzipped")));
                Assert.Equal(-1, extract(Package("WISE-5231_v1301.zip", "WISE-5234")));
            });
        }

        [Fact]
        public void UnzipAndSwapEndCleanlyOnTheirOtherPaths()
        {
            // Without the window the progress report throws: the unzip fails and is no longer
            // marked as running.
            string package = Package("WISE-5231_v1203.zip", "WISE-5231");
            MainForm.Instance = null;
            // Both flags are first set as a running unzip would leave them, so the asserts below
            // show that the failure changed them.
            SoftwareUpdate.IsOnSwUpdate = true;
            SoftwareUpdate.OnSwUnZipState = 1;
            Assert.Equal(-1, SoftwareUpdate.Process_Unzip(File.ReadAllBytes(package)));
            Assert.False(SoftwareUpdate.IsOnSwUpdate);
            Assert.Equal(2, SoftwareUpdate.OnSwUnZipState);

            string update = Path.Combine(dir, "update");
            // Builds the least the swap needs: a cgi-bin folder and the runtime exe.
            Action unpack = () =>
            {
                Directory.CreateDirectory(Path.Combine(update, "cgi-bin"));
                File.Copy(Path.Combine(Device.Out, "WISEProd.exe"), Path.Combine(update, "WISEProd.exe"));
            };
            // An update folder given with a trailing separator is swapped in as without one.
            unpack();
            // 200 marks a completed swap; afterwards the runtime exe is live and the update folder
            // is gone.
            Assert.Equal(200, SwUpdate.UpgradeProc.UpgradeProcess(update + "/", false));
            Assert.True(File.Exists(PathHelper.DefaultWISEAP));
            Assert.False(Directory.Exists(update));

            // A first install whose live folder cannot be made has no backup to restore: it
            // returns the step it reached.
            unpack();
            // The live folder's parent does not exist, so the swap cannot create the live folder.
            PathHelper.DefaultWISERoot = Path.Combine(dir, "missing", "cgi-bin");
            // Step 4 is returned, and the update folder is left in place with its exe.
            Assert.Equal(4, SwUpdate.UpgradeProc.UpgradeProcess(update, false));
            Assert.True(File.Exists(Path.Combine(update, "WISEProd.exe")));
        }

        [Fact]
        public void DhcpWritesTheAdapterThenStopsAtTheSerialCheck()
        {
            Package("WISE-5231_v1203.zip", "WISE-5231", "v1203");
            OnWindow(form =>
            {
                // With DHCP checked, the install writes the LAN1 settings and the HTTPD port and
                // then ends with the STR_DisableNetSrvFailed message.
                Control<CheckBox>(form, "chkbxDhcpEnabled").Checked = true;
                Control<Button>(form, "Button_Start").PerformClick();
                Assert.Equal(Text.GetString("STR_DisableNetSrvFailed"), Messages(form).Last());
            });

            const string tcpIp = @"Comm\LAN1\Parms\TcpIp";
            // The adapter ends up with EnableDHCP 0 and fixed addresses, each stored as a
            // one-element string array.
            Assert.Equal(0, Reg(tcpIp, "EnableDHCP"));
            Assert.Equal(new[] { "192.168.0.100" }, Reg(tcpIp, "IpAddress"));
            Assert.Equal(new[] { "255.255.255.0" }, Reg(tcpIp, "SubnetMask"));
            Assert.Equal(new[] { "192.168.0.1" }, Reg(tcpIp, "DefaultGateway"));
            Assert.Equal(new[] { "192.168.0.1" }, Reg(tcpIp, "DNS"));
            // The web server port is written as a DWORD value of 80.
            Assert.Equal(80, Reg(@"Comm\HTTPD", "Port"));
            // No backup folder exists, so the live cgi-bin was never moved.
            Assert.False(Directory.Exists(PathHelper.DefaultWISERoot + "_old"));
            // The 0x320 (800) bytes from 0x315A, right after the status byte, are still all zero,
            // so nothing was written there.
            Assert.All(File.ReadAllBytes(Path.Combine(dir, "eeprom.bin")).Skip(0x315A).Take(0x320), b => Assert.Equal(0, b));
        }
    }
}
