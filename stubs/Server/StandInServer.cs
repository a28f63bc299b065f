// Stand-in for the web services the code calls: an HTTPS proxy on 127.0.0.1 that answers every CONNECT tunnel itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace SeldeTor.Server
{
    // Clients reach it with HTTPS_PROXY=http://127.0.0.1:<Port> and SSL_CERT_FILE=<CaFile>: it accepts "CONNECT host:443",
    // answers TLS with a certificate for that host signed by its test CA (ca.pem, ca.key), then reads HTTP/1.1 requests
    // in the tunnel and answers them through Modes.
    public class StandInServer
    {
        public Data Data { get; }
        public int Port { get; private set; }
        public string CaFile { get; }
        public Action<string> Log;

        readonly X509Certificate2 ca;
        readonly ECDsa leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        readonly ConcurrentDictionary<string, SslStreamCertificateContext> certs = new ConcurrentDictionary<string, SslStreamCertificateContext>();
        TcpListener listener;

        // dir holds ca.pem, ca.key and data/; by default the program's folder.
        public StandInServer(string dir = null)
        {
            dir = dir ?? AppContext.BaseDirectory;
            CaFile = Path.Combine(dir, "ca.pem");
            Data = Data.Load(Path.Combine(dir, "data"));
            ca = X509Certificate2.CreateFromPemFile(CaFile, Path.Combine(dir, "ca.key"));
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public void Stop() => listener.Stop();

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    HttpReader plain = new HttpReader(client.GetStream());
                    string[] connect = (await plain.ReadLine()).Split(' ');
                    while ((await plain.ReadLine()).Length > 0) { }
                    if (connect[0] != "CONNECT")
                    {
                        await Write(client.GetStream(), 405, "text/plain", Encoding.UTF8.GetBytes("Only CONNECT is served"));
                        return;
                    }
                    string host = connect[1].Split(':')[0].ToLowerInvariant();
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    using (SslStream ssl = new SslStream(client.GetStream()))
                    {
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificateContext = certs.GetOrAdd(host, Leaf) });
                        HttpReader reader = new HttpReader(ssl);
                        Request req;
                        while ((req = await reader.ReadRequest(host)) != null)
                            await Answer(ssl, req);
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is System.Security.Authentication.AuthenticationException)
                {
                }
            }
        }

        SslStreamCertificateContext Leaf(string host)
        {
            CertificateRequest req = new CertificateRequest("CN=" + host, leafKey, HashAlgorithmName.SHA256);
            SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(host);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1);
            byte[] serial = new byte[8];
            RandomNumberGenerator.Fill(serial);
            X509Certificate2 leaf = req.Create(ca, from, from.AddYears(2) < ca.NotAfter ? from.AddYears(2) : ca.NotAfter, serial).CopyWithPrivateKey(leafKey);
            return SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(ca), true);
        }

        async Task Answer(Stream stream, Request req)
        {
            req.Evt = Data.EventAt(req.Host, req.Path);
            if (req.Evt != null)
                req.EvtPath = (req.Host + "/" + req.Path).Length > req.Evt.Url.Length ? (req.Host + "/" + req.Path).Substring(req.Evt.Url.Length + 1) : "";
            int status = 200;
            string type;
            byte[] body = Modes.Image(req, out type);
            if (body == null)
            {
                string text = Modes.Answer(req, Data);
                if (text == null)
                {
                    status = 404;
                    text = "Not found";
                }
                body = Encoding.UTF8.GetBytes(text);
                type = text.StartsWith("<") ? "text/xml" : text.StartsWith("{") || text.StartsWith("[") ? "application/json" : "text/plain";
            }
            Log?.Invoke(req.Method + " https://" + req.Host + "/" + req.Path + req.QueryText + " -> " + status);
            await Write(stream, status, type, body);
        }

        static async Task Write(Stream stream, int status, string type, byte[] body)
        {
            // Every status but 200 and 404 gets the reason phrase "Error", so the CONNECT refusal
            // goes out as "405 Error" rather than the standard "Method Not Allowed".
            string head = "HTTP/1.1 " + status + (status == 200 ? " OK" : status == 404 ? " Not Found" : " Error") + "\r\nContent-Type: " + type
                          + "; charset=utf-8\r\nContent-Length: " + body.Length + "\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }
    }

    // One HTTP request read in a tunnel.
    public class Request
    {
        public string Method;
        // Lower-case host name, e.g. "seldetor.example".
        public string Host;
        // Path after the host, without the leading '/' and the query, e.g. "2025/ws_api.php".
        public string Path;
        public string QueryText;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Form = new Dictionary<string, string>();
        // The event edition whose Url is the longest prefix of host/path, and the path after that Url; null on other hosts.
        public Event Evt;
        public string EvtPath;

        // A POST form field, else a query parameter, else null.
        public string Param(string name) => Form.TryGetValue(name, out string v) || Query.TryGetValue(name, out v) ? v : null;

        public string Mode => Param("mode");

        public static Dictionary<string, string> ParseForm(string text)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            foreach (string pair in text.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                res[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return res;
        }
    }

    // Reads request lines, headers and Content-Length bodies from a stream.
    class HttpReader
    {
        readonly Stream stream;
        readonly byte[] buffer = new byte[16384];
        int start, end;

        public HttpReader(Stream stream)
        {
            this.stream = stream;
        }

        async Task<bool> Fill()
        {
            if (start == end)
            {
                start = 0;
                end = await stream.ReadAsync(buffer, 0, buffer.Length);
            }
            return end > start;
        }

        // The next line without its CRLF; null at the end of the stream.
        public async Task<string> ReadLine()
        {
            StringBuilder sb = new StringBuilder();
            while (await Fill())
            {
                char c = (char)buffer[start++];
                if (c == '\n')
                    return sb.ToString().TrimEnd('\r');
                sb.Append(c);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        public async Task<byte[]> ReadBytes(int n)
        {
            byte[] res = new byte[n];
            for (int i = 0; i < n && await Fill(); )
            {
                int k = Math.Min(n - i, end - start);
                Array.Copy(buffer, start, res, i, k);
                start += k;
                i += k;
            }
            return res;
        }

        public async Task<Request> ReadRequest(string host)
        {
            string line = await ReadLine();
            if (string.IsNullOrEmpty(line))
                return null;
            string[] parts = line.Split(' ');
            Request req = new Request { Method = parts[0], Host = host };
            string target = parts[1];
            int q = target.IndexOf('?');
            req.Path = WebUtility.UrlDecode(q < 0 ? target : target.Substring(0, q)).TrimStart('/');
            req.QueryText = q < 0 ? "" : target.Substring(q);
            req.Query = Request.ParseForm(req.QueryText);
            int length = 0;
            while (!string.IsNullOrEmpty(line = await ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(colon + 1).Trim());
            }
            // Only a Content-Length body is read; a body sent with chunked Transfer-Encoding,
            // which HTTP/1.1 servers accept, is not read here, so its bytes are taken as the next
            // request line.
            if (length > 0)
                req.Form = Request.ParseForm(Encoding.UTF8.GetString(await ReadBytes(length)));
            return req;
        }
    }
}
