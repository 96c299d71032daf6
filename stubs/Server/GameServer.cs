// Stand-in for the game's web server: a minimal HTTP/1.1 listener on 127.0.0.1 that accepts
// proxy-form requests for any host, answers MO/DataBase/*.php forms and serves the data folder
// (a folder asked for by name is sent as a zip archive, the form an asset bundle takes here).
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MO.Server
{
    public partial class GameServer : IDisposable
    {
        readonly string dataDir;
        readonly object gate = new object();
        TcpListener listener;

        class Request
        {
            public string Method, Path;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body = Array.Empty<byte>();
        }

        public GameServer(string dataDir)
        {
            this.dataDir = Path.GetFullPath(dataDir);
            LoadIni();
            Generate();
        }

        public static string DefaultDataDir => Path.Combine(AppContext.BaseDirectory, "data");

        public int Start(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop(listener);
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
        }

        public void Dispose() => Stop();

        async Task AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient client;
                try { client = await l.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // stopped
                _ = Task.Run(() => Serve(client));
            }
        }

        // One request per connection, answered with Connection: close.
        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 30000;
                    NetworkStream stream = client.GetStream();
                    Request req = ReadRequest(stream);
                    if (req == null) return;
                    string status = "200 OK", type = "text/plain; charset=utf-8";
                    byte[] body;
                    try { body = Handle(req, ref status, ref type); }
                    catch (Exception e) { status = "500 Internal Server Error"; body = Encoding.UTF8.GetBytes(e.Message); }
                    string head = "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length
                        + "\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(head));
                    if (req.Method != "HEAD") stream.Write(body);
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        static Request ReadRequest(NetworkStream stream)
        {
            var input = new BufferedStream(stream);
            string line = ReadLine(input);
            if (string.IsNullOrEmpty(line)) return null;
            string[] parts = line.Split(' ');
            if (parts.Length < 2) return null;
            var req = new Request { Method = parts[0].ToUpperInvariant() };

            // Absolute form (through a proxy) or origin form; the host is ignored.
            string target = parts[1];
            int q = target.IndexOf('?');
            if (q >= 0) target = target.Substring(0, q);
            int scheme = target.IndexOf("://");
            if (scheme >= 0)
            {
                int slash = target.IndexOf('/', scheme + 3);
                target = slash < 0 ? "/" : target.Substring(slash);
            }
            req.Path = Uri.UnescapeDataString(target).TrimStart('/');

            while (!string.IsNullOrEmpty(line = ReadLine(input)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) req.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (req.Headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            if (req.Headers.TryGetValue("Content-Length", out string len) && int.TryParse(len, out int n) && n > 0)
            {
                req.Body = new byte[n];
                input.ReadExactly(req.Body);
            }
            else if (req.Headers.TryGetValue("Transfer-Encoding", out string te) && te.Contains("chunked"))
            {
                var body = new MemoryStream();
                int size;
                while ((size = Convert.ToInt32(ReadLine(input).Split(';')[0].Trim(), 16)) > 0)
                {
                    var chunk = new byte[size];
                    input.ReadExactly(chunk);
                    body.Write(chunk);
                    ReadLine(input);
                }
                while (!string.IsNullOrEmpty(ReadLine(input))) { } // trailers
                req.Body = body.ToArray();
            }
            return req;
        }

        static string ReadLine(Stream input)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = input.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
            if (b < 0 && bytes.Count == 0) return null;
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        byte[] Handle(Request req, ref string status, ref string type)
        {
            const string db = "MO/DataBase/";
            if (req.Path.StartsWith(db) && req.Path.EndsWith(".php"))
            {
                string answer;
                lock (gate)
                    answer = Answer(req.Path.Substring(db.Length, req.Path.Length - db.Length - 4), ParseForm(req.Body));
                if (answer != null) return Encoding.UTF8.GetBytes(answer);
            }
            else if (req.Path.Length > 0)
            {
                byte[] file = FindFile(req.Path);
                if (file != null)
                {
                    type = req.Path.EndsWith(".png") ? "image/png" : "application/octet-stream";
                    return file;
                }
                SortedDictionary<string, byte[]> folder = FindFolder(req.Path);
                if (folder.Count > 0)
                {
                    type = "application/zip";
                    return Zip(folder);
                }
            }
            status = "404 Not Found";
            return Encoding.UTF8.GetBytes("not found");
        }

        static Dictionary<string, string> ParseForm(byte[] body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                form[Decode(key)] = Decode(value);
            }
            return form;
        }

        static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        // A file on disk wins over a generated one of the same path.
        byte[] FindFile(string rel)
        {
            string full = Path.Combine(dataDir, rel);
            if (File.Exists(full)) return File.ReadAllBytes(full);
            return generated.TryGetValue(rel, out byte[] bytes) ? bytes : null;
        }

        // Every file under the folder, named relative to it with '/' separators.
        SortedDictionary<string, byte[]> FindFolder(string rel)
        {
            var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            string prefix = rel.TrimEnd('/') + "/";
            foreach (var kv in generated)
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) entries[kv.Key.Substring(prefix.Length)] = kv.Value;
            string full = Path.Combine(dataDir, rel);
            if (Directory.Exists(full))
                foreach (string f in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                    entries[Path.GetRelativePath(full, f).Replace('\\', '/')] = File.ReadAllBytes(f);
            return entries;
        }

        static byte[] Zip(SortedDictionary<string, byte[]> entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var e in entries)
                    using (Stream s = zip.CreateEntry(e.Key, CompressionLevel.Fastest).Open())
                        s.Write(e.Value);
            return ms.ToArray();
        }
    }
}
