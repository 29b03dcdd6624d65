// Stand-in for Unity's UnityWebRequest: real HTTP through HttpClient, completion raised on the frame loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private Action<AsyncOperation> handlers;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else handlers += value; }
            remove { handlers -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public abstract class UploadHandler
    {
        internal byte[] payload;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public abstract class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            result = Result.InProgress;
            _ = SendAsync(operation);
            return operation;
        }

        private async Task SendAsync(UnityWebRequestAsyncOperation operation)
        {
            Result outcome;
            string message = null;
            long code = 0;
            byte[] body = null;
            using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.payload != null) request.Content = new ByteArrayContent(uploadHandler.payload);
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (request.Content != null) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                    else request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using HttpResponseMessage response = await Client.SendAsync(request, cancel.Token).ConfigureAwait(false);
                body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400) message = $"HTTP/1.1 {code} {response.ReasonPhrase}";
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                outcome = Result.ConnectionError;
                message = "Request timeout";
            }
            catch (Exception exception)
            {
                outcome = Result.ConnectionError;
                message = exception.Message;
            }
            EngineLoop.Post(() =>
            {
                responseCode = code;
                if (downloadHandler != null) downloadHandler.data = body;
                result = outcome;
                error = message;
                operation.Complete();
            });
        }

        /// <summary>
        /// Dispose is empty in this stub, so an unfinished request keeps running and still
        /// completes on the frame loop; Unity's Dispose frees the request's resources.
        /// </summary>
        public void Dispose() { }
    }
}
