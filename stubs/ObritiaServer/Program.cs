// Console start of the notes server replacement (NotesServer.cs): `dotnet run -- PORT`.
using System;
using System.Threading;

namespace ObritiaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8700;
            using (var server = new NotesServer())
            {
                server.Start(port);
                Console.WriteLine("Obritia notes server replacement listening on http://+:{0}/", port);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
