// Stand-in for an Android phone: the device the app runs on. It starts the app's launcher activity
// ([Activity(MainLauncher = true)]) on one UI thread, prints the screen as text (stdout) whenever the app is idle,
// and reads user actions, one a line, from stdin:
//   tap N | type N TEXT | toggle N | date N yyyy-MM-dd | answer TEXT | back | wait TEXT | show | quit
// The app sees an empty console input; what it writes to the console goes to stderr.
// Option: --resource KEY=VALUE sets an application resource after LoadApplication (e.g. UrlAPI=http://127.0.0.1:5123).
// Option: --network PROFILE puts the phone on another network with Internet (Cellular, Ethernet, ...; default WiFi).
using System;
using System.Collections.Generic;
using System.IO;

namespace AndroidHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            var screen = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            var input = new StreamReader(Console.OpenStandardInput());
            Console.SetOut(Console.Error);
            Console.SetIn(TextReader.Null);
            var resources = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--network" && i + 1 < args.Length
                    && Enum.TryParse<Xamarin.Essentials.ConnectionProfile>(args[++i], true, out var profile))
                {
                    Xamarin.Essentials.Connectivity.SetNetwork(Xamarin.Essentials.NetworkAccess.Internet, profile);
                    continue;
                }
                var pair = args[i] == "--resource" && i + 1 < args.Length ? args[++i].Split('=', 2) : null;
                if (pair == null || pair.Length != 2)
                {
                    Console.Error.WriteLine("usage: AndroidHost [--resource KEY=VALUE]... [--network PROFILE] < commands");
                    return 2;
                }
                resources[pair[0]] = pair[1];
            }
            return new Phone(screen).Run(resources, input);
        }
    }
}
