// Stand-in of Unity's UnityEngine.Networking (UnityWebRequest and its handlers) for running the game's scripts outside Unity.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }

        /// <summary>The body as UTF-8 text; empty before anything arrived.</summary>
        public string text => data == null ? string.Empty : Encoding.UTF8.GetString(data);

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Yielded in a coroutine, it waits until its request has finished.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }

    /// <summary>
    /// Real HTTP through one shared HttpClient, run on the thread pool. As in Unity, a status of
    /// 400 or more gives ProtocolError with the body still readable, no response gives
    /// ConnectionError with responseCode 0.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3
        }

        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;
        private volatile bool _isDone;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        /// <summary>Form-style escaping: spaces become '+'.</summary>
        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        /// <summary>
        /// Every call appends a pair with no check of the name, so a repeated name is sent once for
        /// each call. Unity instead throws ArgumentException for a null or empty name and for
        /// headers the system sets itself, such as Host.
        /// </summary>
        public void SetRequestHeader(string name, string value) => _headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _operation = new UnityWebRequestAsyncOperation();
            Task.Run(SendAsync);
            return _operation;
        }

        private HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (!string.IsNullOrEmpty(uploadHandler.contentType))
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
            }

            foreach (KeyValuePair<string, string> header in _headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return message;
        }

        /// <summary>Runs on a worker thread; it sets the outcome fields, then isDone last.</summary>
        private async Task SendAsync()
        {
            using var timeoutSource = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, _abort.Token);
            HttpRequestMessage message = null;
            try
            {
                message = BuildMessage();
                using HttpResponseMessage response = await _client.SendAsync(message, linked.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.data = body;
                responseCode = (long)response.StatusCode;
                if (responseCode >= 400)
                {
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                responseCode = 0;
                error = _abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
                result = Result.ConnectionError;
            }
            catch (Exception exception)
            {
                responseCode = 0;
                error = "Cannot connect to destination host (" + exception.Message + ")";
                result = Result.ConnectionError;
            }
            finally
            {
                message?.Dispose();
                _isDone = true;
                _operation.isDone = true;
            }
        }

        /// <summary>Aborts a request still running.</summary>
        public void Dispose()
        {
            if (!_isDone) _abort.Cancel();
        }
    }
}
