// Stand-in for the product's web server: a console host for StubServer.WordServer (see README.md).
namespace StubServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string stateFile = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "word-server-state.json");
            var server = new WordServer(stateFile);
            port = server.Start(port);
            Console.WriteLine($"Word server stand-in on http://127.0.0.1:{port}/");
            Console.WriteLine("State file: " + Path.GetFullPath(stateFile) + " (Ctrl-C stops)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            server.Stop();
        }
    }
}
