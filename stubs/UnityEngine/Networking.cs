// Stand-in for the Unity engine's UnityEngine.Networking: real HTTP through HttpClient, with what a
// request received handed to its download handler only inside EngineLoop.Frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        internal static readonly HttpClient _Client = new HttpClient();
        private static readonly List<UnityWebRequest> _Active = new List<UnityWebRequest>();

        private readonly Dictionary<string, string> _Headers = new Dictionary<string, string>();
        private readonly ConcurrentQueue<byte[]> _Chunks = new ConcurrentQueue<byte[]>();
        private readonly CancellationTokenSource _Cancel = new CancellationTokenSource();
        private volatile bool _HeadersReceived;
        private volatile bool _Finished;
        private bool _HeadersDelivered;
        private long _StatusCode;
        private string _Reason;
        private long? _ContentLength;
        private string _NetworkError;

        public UnityWebRequest(string url) : this(url, "GET")
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool isDone { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var form = new MultipartFormDataContent();
            foreach (IMultipartFormSection section in multipartFormSections)
            {
                var part = new ByteArrayContent(section.sectionData);
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(section.contentType);
                if (section.fileName == null)
                {
                    form.Add(part, section.sectionName);
                }
                else
                {
                    form.Add(part, section.sectionName, section.fileName);
                }
            }
            var upload = new UploadHandlerRaw(form.ReadAsByteArrayAsync().Result);
            upload.contentType = form.Headers.ContentType.ToString();
            return new UnityWebRequest(uri, "POST") { uploadHandler = upload, downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return Put(uri, Encoding.UTF8.GetBytes(bodyData));
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, "PUT") { uploadHandler = new UploadHandlerRaw(bodyData), downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            _Headers[name] = value;
        }

        /// <summary>
        /// SendWebRequest returns nothing in this stub, unlike Unity, where it returns a
        /// UnityWebRequestAsyncOperation that can be yielded on or given a completed callback.
        /// </summary>
        public void SendWebRequest()
        {
            lock (_Active)
            {
                _Active.Add(this);
            }
            Task.Run(Run);
        }

        public void Abort()
        {
            _Cancel.Cancel();
        }

        public void Dispose()
        {
            _Cancel.Cancel();
            lock (_Active)
            {
                _Active.Remove(this);
            }
        }

        private async Task Run()
        {
            try
            {
                var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    if (uploadHandler.contentType != null)
                    {
                        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                    }
                }
                foreach (KeyValuePair<string, string> header in _Headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                    {
                        message.Content.Headers.Remove(header.Key);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (HttpResponseMessage response = await _Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, _Cancel.Token))
                {
                    _StatusCode = (long)response.StatusCode;
                    _Reason = response.ReasonPhrase;
                    _ContentLength = response.Content.Headers.ContentLength;
                    _HeadersReceived = true;
                    Stream body = await response.Content.ReadAsStreamAsync(_Cancel.Token);
                    int size = downloadHandler == null ? 65536 : downloadHandler.BufferSize;
                    var buffer = new byte[size];
                    int read;
                    while ((read = await body.ReadAsync(buffer, 0, size, _Cancel.Token)) > 0)
                    {
                        var chunk = new byte[read];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                        _Chunks.Enqueue(chunk);
                    }
                }
            }
            catch (Exception e)
            {
                _NetworkError = e.Message;
            }
            finally
            {
                _Finished = true;
            }
        }

        /// <summary>Called by EngineLoop.Frame: hands each request what it has received so far.</summary>
        internal static void DeliverAll()
        {
            UnityWebRequest[] active;
            lock (_Active)
            {
                active = _Active.ToArray();
            }
            foreach (UnityWebRequest request in active)
            {
                request.Deliver();
            }
        }

        private void Deliver()
        {
            bool finished = _Finished;
            if (_HeadersReceived && !_HeadersDelivered)
            {
                _HeadersDelivered = true;
                responseCode = _StatusCode;
                if (downloadHandler != null && _ContentLength > 0)
                {
                    downloadHandler.OnContentLength((int)_ContentLength.Value);
                }
            }
            byte[] chunk;
            while (_Chunks.TryDequeue(out chunk))
            {
                downloadedBytes += (ulong)chunk.Length;
                if (downloadHandler != null)
                {
                    downloadHandler.OnData(chunk);
                }
            }
            if (!finished)
            {
                return;
            }
            if (_NetworkError != null && !_HeadersReceived)
            {
                isNetworkError = true;
                error = _NetworkError;
            }
            else if (responseCode >= 400)
            {
                isHttpError = true;
                error = string.Format("HTTP/1.1 {0} {1}", responseCode, _Reason);
            }
            isDone = true;
            lock (_Active)
            {
                _Active.Remove(this);
            }
        }
    }

    public abstract class DownloadHandler
    {
        private readonly byte[] _Buffer;

        protected DownloadHandler()
        {
        }

        protected DownloadHandler(byte[] preallocatedBuffer)
        {
            _Buffer = preallocatedBuffer;
        }

        internal int BufferSize
        {
            get { return _Buffer == null ? 65536 : _Buffer.Length; }
        }

        public byte[] data
        {
            get { return GetData(); }
        }

        public string text
        {
            get { return GetText(); }
        }

        protected virtual byte[] GetData()
        {
            return null;
        }

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>Gets each chunk, copied into the preallocated buffer where there is one.</summary>
        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        protected virtual void ReceiveContentLength(int contentLength)
        {
        }

        internal void OnContentLength(int contentLength)
        {
            ReceiveContentLength(contentLength);
        }

        internal void OnData(byte[] chunk)
        {
            byte[] target = chunk;
            if (_Buffer != null)
            {
                Buffer.BlockCopy(chunk, 0, _Buffer, 0, chunk.Length);
                target = _Buffer;
            }
            // This stub ignores the value ReceiveData returns, unlike Unity, where a
            // DownloadHandlerScript that returns false from ReceiveData stops the download.
            ReceiveData(target, chunk.Length);
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream _Received = new MemoryStream();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            _Received.Write(data, 0, dataLength);
            return true;
        }

        protected override byte[] GetData()
        {
            return _Received.ToArray();
        }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript(byte[] preallocatedBuffer) : base(preallocatedBuffer)
        {
        }
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data);
            contentType = "text/plain; charset=utf-8";
        }

        public string sectionName { get; private set; }
        public byte[] sectionData { get; private set; }
        public string fileName { get { return null; } }
        public string contentType { get; private set; }
    }
}
