using System.IO;
using Xunit;

namespace WebBox.Tests
{
    public class SwUpdateTests
    {
        const string Live = "/wwwroot/cgi-bin";
        static readonly string RuntimeLog = Path.Combine(Live, "WISEProd.log");

        [Fact]
        public void HelpListsTheCommandsAndStartsNothing()
        {
            using (var device = new Device())
            {
                if (File.Exists(RuntimeLog)) File.Delete(RuntimeLog);
                string output = device.SwUpdate("-h");
                foreach (string command in new[] { "-plist", "-M=", "-prockillbypid=", "-prockillbynum=", "-Q=N", "-SDmount", "-SDunmount", "-rebootwince" })
                    Assert.Contains(command, output);
                Assert.False(File.Exists(RuntimeLog));
            }
        }
    }
}
