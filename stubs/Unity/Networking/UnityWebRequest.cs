// Stand-in for UnityEngine.Networking (UnityWebRequest, DownloadHandlerBuffer, UploadHandlerRaw,
// UnityWebRequestAsyncOperation): requests go out for real through System.Net.Http.HttpClient; the
// outcome is set and the operation completed on the main thread through EngineLoop.Post.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        /// <summary>
        /// Disposing does nothing here, so text stays readable afterwards. Unity releases the
        /// handler's native buffer on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }

    public partial class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal void Finish() => Complete();
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        const string kHttpVerbGET = "GET";

        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource _cts;
        UnityWebRequestAsyncOperation _op;
        bool _disposed;

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null value");
            _headers[name] = value;
        }

        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            _op = new UnityWebRequestAsyncOperation();

            HttpRequestMessage msg;
            try { msg = BuildMessage(); }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is InvalidOperationException)
            {
                var op = _op;
                EngineLoop.Post(() => Finish(Result.ConnectionError, 0, "Cannot resolve destination host", null, null));
                return op;
            }
            _cts = new CancellationTokenSource();
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = _cts.Token;
            Task.Run(() => Run(msg, token));
            return _op;
        }

        HttpRequestMessage BuildMessage()
        {
            var uri = new Uri(url, UriKind.Absolute);
            var msg = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), uri);
            if (uploadHandler != null)
            {
                var content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                string type = (_headers.TryGetValue("Content-Type", out var ct) ? ct : null) ?? uploadHandler.contentType ?? "application/octet-stream";
                content.Headers.TryAddWithoutValidation("Content-Type", type);
                msg.Content = content;
            }
            foreach (var h in _headers)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return msg;
        }

        async Task Run(HttpRequestMessage msg, CancellationToken token)
        {
            try
            {
                using (msg)
                using (var resp = await s_Client.SendAsync(msg, token).ConfigureAwait(false))
                {
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    int code = (int)resp.StatusCode;
                    if (code >= 400)
                        EngineLoop.Post(() => Finish(Result.ProtocolError, code,
                            "HTTP/" + resp.Version.ToString(2) + " " + code + " " + resp.ReasonPhrase, body, headers));
                    else
                        EngineLoop.Post(() => Finish(Result.Success, code, null, body, headers));
                }
            }
            catch (OperationCanceledException)
            {
                string why = _disposed ? "Request aborted" : "Request timeout";
                EngineLoop.Post(() => Finish(Result.ConnectionError, 0, why, null, null));
            }
            catch (HttpRequestException e)
            {
                string why = e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "Cannot resolve destination host",
                    HttpRequestError.ConnectionError => "Cannot connect to destination host",
                    HttpRequestError.SecureConnectionError => "Unable to complete SSL connection",
                    _ => e.Message,
                };
                EngineLoop.Post(() => Finish(Result.ConnectionError, 0, why, null, null));
            }
            catch (Exception e)
            {
                EngineLoop.Post(() => Finish(Result.ConnectionError, 0, e.Message, null, null));
            }
        }

        /// <summary>
        /// The response headers collected by Run are passed in but never stored, so nothing keeps
        /// them. Unity keeps them for GetResponseHeader and GetResponseHeaders.
        /// </summary>
        void Finish(Result r, long code, string err, byte[] body, Dictionary<string, string> headers)
        {
            if (isDone) return;
            result = r; responseCode = code; error = err;
            if (downloadHandler != null)
            {
                downloadHandler.m_Data = body ?? Array.Empty<byte>();
                downloadHandler.isDone = true;
            }
            isDone = true;
            _op?.Finish();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (!isDone && _cts != null) _cts.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
