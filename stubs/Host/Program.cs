// The start: runs the app with its screen as text, one typed command a line (see the README).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PelveRa.Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            var host = HostApp.Start(args.Length > 0 ? args[0] : null);
            Console.Write(host.Show());
            // Commands are read on a thread of their own: the main thread goes on running posted
            // work and timers (the play timer) while it waits for one, as a phone's does.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null)
                    lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (true)
            {
                host.Loop.RunUntilIdle(until: () => lines.Count > 0 || lines.IsAddingCompleted);
                if (!lines.TryTake(out string line) || line.Trim() == "quit")
                    break;
                Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
            }
            host.Stop();
            return 0;
        }
    }
}
