// Stand-in for Unity's UnityEngine.Networking: real HTTP with HttpClient on a background task,
// file:// read from disk; asset bundles are zip archives, audio clips hold the raw bytes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, WAV, MPEG, OGGVORBIS }

    // Fields are sent as application/x-www-form-urlencoded.
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(CultureInfo.InvariantCulture));

        internal byte[] Encode() => Encoding.UTF8.GetBytes(string.Join("&",
            fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        static readonly ConcurrentDictionary<string, HttpClient> clients = new ConcurrentDictionary<string, HttpClient>();
        byte[] body;
        string contentType;
        UnityWebRequestAsyncOperation operation;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        /// <summary>
        /// Stored but never read in this stub, which always sends the body whole from a byte array.
        /// </summary>
        public bool chunkedTransfer { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public bool isDone => operation != null && operation.isDone;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET);

        public static UnityWebRequest Post(string uri, WWWForm form) => new UnityWebRequest(uri, kHttpVerbPOST)
        {
            body = form.Encode(),
            contentType = "application/x-www-form-urlencoded",
        };

        // The proxy is read from http_proxy now, so a run can set it at any time.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation(this);
            string proxy = Environment.GetEnvironmentVariable("http_proxy") ?? Environment.GetEnvironmentVariable("HTTP_PROXY") ?? "";
            Task.Run(() => Fetch(proxy));
            return operation;
        }

        async Task Fetch(string proxy)
        {
            try
            {
                var uri = new Uri(url);
                byte[] data;
                if (uri.IsFile)
                {
                    data = File.ReadAllBytes(uri.LocalPath);
                    responseCode = 200;
                }
                else
                {
                    using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                    if (body != null)
                    {
                        request.Content = new ByteArrayContent(body);
                        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                    }
                    using var response = await Client(proxy).SendAsync(request);
                    data = await response.Content.ReadAsByteArrayAsync();
                    responseCode = (long)response.StatusCode;
                    if (responseCode >= 400)
                    {
                        isHttpError = true;
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    }
                }
                downloadHandler?.Receive(data);
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.Message;
            }
            operation.Finish();
        }

        static HttpClient Client(string proxy) => clients.GetOrAdd(proxy, p =>
        {
            var handler = new HttpClientHandler { UseProxy = p != "" };
            if (p != "") handler.Proxy = new WebProxy(p.Contains("://") ? p : "http://" + p);
            return new HttpClient(handler);
        });

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }

    public class DownloadHandler
    {
        volatile byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        internal void Receive(byte[] received) => bytes = received;
    }

    public class DownloadHandlerAssetBundle : DownloadHandler
    {
        // The body is a zip archive; null when it is not one.
        public static AssetBundle GetContent(UnityWebRequest www) =>
            AssetBundle.FromZip(www.downloadHandler?.data, Path.GetFileName(new Uri(www.url).AbsolutePath));
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        // An AudioClip named after the file, holding the bytes (nothing decoded).
        public static AudioClip GetContent(UnityWebRequest www)
        {
            byte[] d = www.downloadHandler?.data;
            return d == null ? null : new AudioClip(Path.GetFileNameWithoutExtension(new Uri(www.url).LocalPath), d);
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// The readable flag is ignored here, unlike Unity, where false leaves the texture
        /// unreadable from scripts.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture => Texture2D.FromPng(data, "");
        public static Texture2D GetContent(UnityWebRequest www) => Texture2D.FromPng(www.downloadHandler?.data, "");
    }

    public static class UnityWebRequestAssetBundle
    {
        /// <summary>
        /// The version and crc arguments are ignored, unlike Unity, which uses them for the bundle
        /// cache and to reject downloads whose CRC does not match.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAssetBundle() };
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored in this stub, unlike Unity, which uses it to choose
        /// how to decode the clip.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip() };
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture(true) };
    }
}
