/*
 * Gives each test its own temporary folder, which holds the registry hive and EEPROM image paths
 * that the programs it starts receive through environment variables. Programs are started through
 * the stubs/run script, which is found by climbing up from the test binaries' folder. Dispose
 * deletes the folder. The assembly attribute makes all tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebBox.Tests
{
    /// <summary>
    /// Runs a program of out/ through stubs/run, as the README starts it, on a registry hive and an
    /// EEPROM image of the test's own.
    /// </summary>
    public sealed class Device : IDisposable
    {
        /// <summary>
        /// Computed once per test run.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Out = Path.Combine(Root, "out");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "webbox-" + Guid.NewGuid().ToString("N"));
        public string Registry { get { return Path.Combine(Dir, "registry"); } }
        public string Eeprom { get { return Path.Combine(Dir, "eeprom.bin"); } }

        public Device()
        {
            Directory.CreateDirectory(Dir);
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders until one holds stubs/run. TrimEnd('/') keeps a trailing slash
            // from making GetDirectoryName return the same folder again.
            while (!File.Exists(Path.Combine(dir, "stubs", "run")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public Process Start(string file, string args)
        {
            // The program path is quoted, so a path with spaces stays a single argument to the
            // script.
            var info = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), "\"" + file + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // The child process gets this test's registry folder and EEPROM image file instead of
            // the ones the test process uses.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["PAC_EEPROM_IMAGE"] = Eeprom;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs SwUpdate.exe with the arguments and returns what it printed.
        /// </summary>
        public string SwUpdate(string args)
        {
            using (Process p = Start(Path.Combine(Out, "SwUpdate.exe"), args))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // can fill up and block the child.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // Fails the test if SwUpdate is still running after two minutes.
                Assert.True(p.WaitForExit(120000), "SwUpdate did not end");
                return output + err.Result;
            }
        }

        public void Dispose()
        {
            // Cleanup errors are ignored, so disposing can never fail a test.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
