// Stand-in for the device's web server switch. It records the server's state where HttpdHelper
// reads it, HKLM\SOFTWARE\INTERMEC\INC value IA_USE_HTTPD: "/httpd_port 80" gives 1, another port
// or "/disable_httpd" alone gives 0, and "/reload_httpd" leaves it as it is.
using System;
using Microsoft.Win32;

namespace SwitchHttpd
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = -1;
            bool disable = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "/httpd_port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (a == "/disable_httpd") disable = true;
            }
            if (port < 0 && !disable)
                return;
            int state = port == 80 ? 1 : 0;
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\INTERMEC\INC", "IA_USE_HTTPD", state);
            Console.WriteLine("SwitchHttpd stand-in: IA_USE_HTTPD={0}", state);
        }
    }
}
