// Stands in for the board-game website's endpoints: starts the site on 127.0.0.1, on the port
// given on the command line (5080 if none), or on the addresses given with --urls.
//   dotnet run --project stubs/BggServer [port] [--urls http://127.0.0.1:5080] [--data file.json]
using System;
using System.Linq;

namespace BggServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string port = args.FirstOrDefault(a => int.TryParse(a, out _));
            bool urls = args.Any(a => a.StartsWith("--urls"));
            string url = port != null ? "http://127.0.0.1:" + port : urls ? null : "http://127.0.0.1:5080";
            var app = Site.Build(url, null, args.Where(a => a != port).ToArray());
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Board-game site stand-in on " + string.Join(", ", app.Urls)));
            app.Run();
        }
    }
}
