/*
 * Stand-in for UnityWebRequest: real HTTP through System.Net.Http. Completion is raised on the
 * SynchronizationContext that sent the request (the main thread's, in the player).
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class AsyncOperation
    {
        Action<AsyncOperation> completed_;
        public bool isDone { get; private set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completed_ += value; }
            remove => completed_ -= value;
        }
        internal void Complete()
        {
            isDone = true;
            completed_?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; } = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        static readonly HttpClient Client = new(new SocketsHttpHandler { UseCookies = false });
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly Dictionary<string, string> headers = new();
        readonly CancellationTokenSource abort = new();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => result != Result.InProgress;

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public void Abort() => abort.Cancel();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            var context = SynchronizationContext.Current;
            _ = Run(() =>
            {
                if (context != null) context.Post(_ => operation.Complete(), null);
                else operation.Complete();
            });
            return operation;
        }

        async System.Threading.Tasks.Task Run(Action done)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    if (headers.TryGetValue("Content-Type", out var type))
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
                foreach (var header in headers)
                    if (header.Key != "Content-Type") message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (timeout > 0) abort.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var response = await Client.SendAsync(message, abort.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                var body = await response.Content.ReadAsByteArrayAsync(abort.Token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.data = body;
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!response.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                result = Result.ConnectionError;
                error = e.InnerException?.Message ?? e.Message;
            }
            done();
        }

        public void Dispose() => abort.Dispose();
    }
}
