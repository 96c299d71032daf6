// Stand-in for the game's web server: command line start.
// Usage: Server PORT [DATA_DIR]; runs until killed or Ctrl+C.
namespace MO.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            using var server = new GameServer(args.Length > 1 ? args[1] : GameServer.DefaultDataDir);
            port = server.Start(port);
            Console.WriteLine("listening on 127.0.0.1:" + port);

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
