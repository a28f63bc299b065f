using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using SeldeTor.Server;
using Xunit;

namespace SeldeTor.Tests
{
    // Starts the web services' stand-in (stubs/Server) once for the test assembly, on a free port, and points this
    // process's HttpClients at it: HTTPS_PROXY for the proxy, SSL_CERT_FILE so its test CA is trusted. OpenSSL reads
    // SSL_CERT_FILE from the native environment, which Environment.SetEnvironmentVariable does not change on Linux, so
    // it is set with setenv, before anything builds a certificate chain (the trusted roots are then read once).
    public class ServerFixture
    {
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        static readonly Lazy<StandInServer> server = new Lazy<StandInServer>(() =>
        {
            setenv("SSL_CERT_FILE", Path.Combine(AppContext.BaseDirectory, "ca.pem"), 1);
            StandInServer s = new StandInServer();
            s.Start(0);
            string proxy = "http://127.0.0.1:" + s.Port;
            Environment.SetEnvironmentVariable("HTTPS_PROXY", proxy);
            HttpClient.DefaultProxy = new WebProxy(proxy);
            return s;
        });

        public StandInServer Server => server.Value;

        public ServerFixture()
        {
            _ = server.Value;
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
