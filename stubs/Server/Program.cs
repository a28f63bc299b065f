// Stand-in for the web services the code calls: starts StandInServer on the port given as argument or in
// SELDETOR_SERVER_PORT (a free one if neither), prints how clients reach it, and serves until stopped.
using System;
using System.Threading;

namespace SeldeTor.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SELDETOR_SERVER_PORT");
            StandInServer server = new StandInServer { Log = Console.WriteLine };
            server.Start(string.IsNullOrEmpty(port) ? 0 : int.Parse(port));
            Console.WriteLine("Listening on 127.0.0.1:" + server.Port);
            Console.WriteLine("HTTPS_PROXY=http://127.0.0.1:" + server.Port + " SSL_CERT_FILE=" + server.CaFile);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }
}
