/*
 * Runs the server on the given port and data folder until SIGTERM or SIGINT arrives.
 */
using System.Runtime.InteropServices;

namespace Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
            var done = new ManualResetEventSlim();
            Action<PosixSignalContext> stop = context =>
            {
                context.Cancel = true;
                done.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
            using (var server = new CodeServer(port, data))
            {
                server.Start();
                Console.Out.WriteLine("Listening on " + server.Url);
                Console.Out.Flush();
                done.Wait();
            }
        }
    }
}
