// Stand-in for the engine's web requests (namespace UnityEngine.Networking): real HTTP through
// HttpClient. Status and body also on 4xx/5xx; no answer or a timeout gives ConnectionError.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>One HTTP request; yield its SendWebRequest() to wait for the answer.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        readonly string _url, _method;
        readonly List<(string, string)> _headers = new List<(string, string)>();

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers.Add((name, value));

        /// <summary>
        /// Sending twice starts a second request here, while Unity throws InvalidOperationException
        /// when a request is sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Motor.RequestStarted();
            return new UnityWebRequestAsyncOperation { task = Task.Run(Send) };
        }

        async Task Send()
        {
            try
            {
                using var cancel = new CancellationTokenSource();
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                var request = new HttpRequestMessage(new HttpMethod(_method), _url);
                if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var (name, value) in _headers)
                    if (!request.Headers.TryAddWithoutValidation(name, value))
                        request.Content?.Headers.TryAddWithoutValidation(name, value);
                using var response = await Client.SendAsync(request, cancel.Token);
                var body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.data = body;
                // On a 4xx or 5xx answer, error stays null here, while Unity sets it to text
                // naming the HTTP status.
                result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
            }
            catch (Exception ex)
            {
                error = ex is OperationCanceledException ? "Request timeout" : ex.Message;
                result = Result.ConnectionError;
            }
            finally
            {
                Motor.RequestEnded();
            }
        }

        /// <summary>Encodes for a URL; a space becomes '+'.</summary>
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;

        internal override bool isDone => task.IsCompleted;
    }

    public class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
