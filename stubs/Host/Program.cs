// The start: runs the app with its screen as text, one typed command a line (see the README).
using System;

namespace PelveRa.Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            var host = HostApp.Start(args.Length > 0 ? args[0] : null);
            Console.Write(host.Show());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
            }
            host.Stop();
            return 0;
        }
    }
}
