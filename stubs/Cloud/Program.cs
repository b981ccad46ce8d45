// Stand-in of the cloud hosts (CloudServer.cs), run on its own:
//   dotnet run --project stubs/Cloud -- <folder> [port]
// serves the files of <folder> and prints the value for the app's "CloudServer" preference.
using System;
using System.Threading;

namespace CloudHost
{
    public static class Program
    {
        public static int Main(string[] vsArgs)
        {
            if (vsArgs.Length < 1 || vsArgs.Length > 2)
            {
                Console.Error.WriteLine("usage: Cloud <folder> [port]");
                return 2;
            }

            CloudServer aServer = new CloudServer();
            aServer.Start(vsArgs[0], vsArgs.Length > 1 ? int.Parse(vsArgs[1]) : 0);
            aServer.RequestServed += sLine => Console.WriteLine(sLine);

            Console.WriteLine("CloudServer=" + aServer.Url);
            Console.WriteLine("Folder: " + aServer.Folder);
            Console.WriteLine("SNTP: udp 127.0.0.1:" + aServer.Port);
            Console.WriteLine("Ctrl+C stops.");

            ManualResetEventSlim aStop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; aStop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => aStop.Set();
            aStop.Wait();
            aServer.Stop();
            return 0;
        }
    }
}
