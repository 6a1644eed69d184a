/*
 * Downloads one URL at a time through UnityWebRequest with a streaming handler, optionally
 * requesting a byte range, and reports through five events: content length, each received chunk
 * and its length, and completion or error. Download starts a request and returns at once. The
 * owner must keep calling Update, which waits until the request is done and then raises Complete
 * for status 200, 304 or 206, and Error otherwise. Reset aborts and drops the current request;
 * Dispose releases it.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace JalbeRix
{


    /// <summary>
    /// UnityWebRequest方式下载实现助手。
    /// </summary>
    public class HttpDownloadAgentHelper : IDisposable
    {
        /// <summary>
        /// 1 MiB, the size of the receive buffer given to each download handler.
        /// </summary>
        private const int OneMegaBytes = 1048576;

        /// <summary>
        /// This array is passed to each DownloadHandler as its preallocated receive buffer. Chunk
        /// arrays handed to listeners may be this same reused array, so only the first dataLength
        /// bytes are valid, and listeners should copy what they keep.
        /// </summary>
        private readonly byte[] _DownloadCache = new byte[OneMegaBytes];

        /// <summary>
        /// Each Download call replaces this reference. Reset aborts and disposes the current
        /// request before a new one starts.
        /// </summary>
        private UnityWebRequest _UnityWebRequest = null;

        private bool _Disposed = false;
        /// <summary>
        /// These fields back the events below; the nested handler invokes them directly rather than
        /// through the events.
        /// </summary>
        private EventHandler<DownloadAgentHelperStartTransEventArgs> _DownloadAgentHelperStartTransEventArgsHandler = null;
        private EventHandler<DownloadAgentHelperUpdateBytesEventArgs> _DownloadAgentHelperUpdateBytesEventHandler = null;
        private EventHandler<DownloadAgentHelperUpdateLengthEventArgs> _DownloadAgentHelperUpdateLengthEventHandler = null;
        private EventHandler<DownloadAgentHelperCompleteEventArgs> _DownloadAgentHelperCompleteEventHandler = null;
        private EventHandler<DownloadAgentHelperErrorEventArgs> _DownloadAgentHelperErrorEventHandler = null;


        public event EventHandler<DownloadAgentHelperStartTransEventArgs> DownloadAgentHelperStartTrans
        {
            add
            {
                _DownloadAgentHelperStartTransEventArgsHandler += value;
            }

            remove
            {
                _DownloadAgentHelperStartTransEventArgsHandler -= value;
            }
        }

        public event EventHandler<DownloadAgentHelperUpdateBytesEventArgs> DownloadAgentHelperUpdateBytes
        {
            add
            {
                _DownloadAgentHelperUpdateBytesEventHandler += value;
            }

            remove
            {
                _DownloadAgentHelperUpdateBytesEventHandler -= value;
            }
        }

        public event EventHandler<DownloadAgentHelperUpdateLengthEventArgs> DownloadAgentHelperUpdateLength
        {
            add
            {
                _DownloadAgentHelperUpdateLengthEventHandler += value;
            }

            remove
            {
                _DownloadAgentHelperUpdateLengthEventHandler -= value;
            }
        }

        public event EventHandler<DownloadAgentHelperCompleteEventArgs> DownloadAgentHelperComplete
        {
            add
            {
                _DownloadAgentHelperCompleteEventHandler += value;
            }

            remove
            {
                _DownloadAgentHelperCompleteEventHandler -= value;
            }
        }

        public event EventHandler<DownloadAgentHelperErrorEventArgs> DownloadAgentHelperError
        {
            add
            {
                _DownloadAgentHelperErrorEventHandler += value;
            }

            remove
            {
                _DownloadAgentHelperErrorEventHandler -= value;
            }
        }

        /// <summary>
        /// Unity calls ReceiveContentLength once the length is known and ReceiveData for each
        /// chunk; both forward to the owner's events.
        /// </summary>
        private sealed class DownloadHandler : DownloadHandlerScript
        {

            private readonly HttpDownloadAgentHelper _Owner;

            public DownloadHandler(HttpDownloadAgentHelper owner)
                : base(owner._DownloadCache)
            {
                _Owner = owner;
            }

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                // Zero-length chunks raise nothing. For a real chunk, the bytes event fires before
                // the length event, both using offset 0 and dataLength.
                if (_Owner != null && dataLength > 0)
                {
                    _Owner._DownloadAgentHelperUpdateBytesEventHandler.Invoke(this,
                        new DownloadAgentHelperUpdateBytesEventArgs(data, 0, dataLength));

                    _Owner._DownloadAgentHelperUpdateLengthEventHandler.Invoke(this,
                        new DownloadAgentHelperUpdateLengthEventArgs(dataLength));
                }

                return base.ReceiveData(data, dataLength);
            }

            protected override void ReceiveContentLength(int contentLength)
            {
                _Owner._DownloadAgentHelperStartTransEventArgsHandler.Invoke(this,
                    new DownloadAgentHelperStartTransEventArgs(contentLength));
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // This flag makes a second Dispose call return immediately.
            if (_Disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_UnityWebRequest != null)
                {
                    _UnityWebRequest.Dispose();
                    _UnityWebRequest = null;
                }
            }

            _Disposed = true;
        }
        #endregion

        public void Reset()
        {
            if (_UnityWebRequest != null)
            {
                // Abort stops an unfinished transfer before it is disposed. Clearing the field
                // makes Update return early until the next Download.
                _UnityWebRequest.Abort();
                _UnityWebRequest.Dispose();
                _UnityWebRequest = null;
            }
        }

        public void Download(string downloadUri)
        {
            _UnityWebRequest = new UnityWebRequest(downloadUri);
            _UnityWebRequest.downloadHandler = new DownloadHandler(this);
            _UnityWebRequest.SendWebRequest();
        }

        public void Download(string downloadUri, int fromPosition)
        {
            _UnityWebRequest = new UnityWebRequest(downloadUri);
            // The header "bytes=N-" asks for everything from byte N to the end; fromPosition 1024
            // sends "bytes=1024-". A server that honours it answers 206.
            _UnityWebRequest.SetRequestHeader("Range", string.Format("bytes={0}-", fromPosition.ToString()));
            _UnityWebRequest.downloadHandler = new DownloadHandler(this);
            _UnityWebRequest.SendWebRequest();
        }

        public void Download(string downloadUri, int fromPosition, int toPosition)
        {
            _UnityWebRequest = new UnityWebRequest(downloadUri);
            // Both ends of a Range are inclusive, so fromPosition 0 and toPosition 99 request 100
            // bytes.
            _UnityWebRequest.SetRequestHeader("Range", string.Format("bytes={0}-{1}", fromPosition.ToString(), toPosition.ToString()));
            _UnityWebRequest.downloadHandler = new DownloadHandler(this);
            _UnityWebRequest.SendWebRequest();
        }

        public void Update()
        {
            if (_UnityWebRequest == null)
            {
                return;
            }

            // Nothing is reported until the request finishes, so Update has to be polled
            // repeatedly, for example every frame.
            if (!_UnityWebRequest.isDone)
            {
                return;
            }

            // Only transport failures set isNetworkError. HTTP statuses such as 404 arrive with it
            // false, fail the status check below, and reach the Error event.
            var bError = _UnityWebRequest.isNetworkError;
            long errorCode = _UnityWebRequest.responseCode;

            if (!bError)
            {
                // 200 (full body), 206 (partial content for Range requests) and 304 (not modified)
                // count as success. The reported size is downloadedBytes cast to int.
                if (errorCode == 200 || errorCode == 304 || errorCode == 206)
                {
                    _DownloadAgentHelperCompleteEventHandler(this, new DownloadAgentHelperCompleteEventArgs((int)_UnityWebRequest.downloadedBytes));
                    return;
                }
            }

            // Neither outcome clears the request, so every later Update raises the same event
            // again until Reset or a new Download.
            _DownloadAgentHelperErrorEventHandler(this, new DownloadAgentHelperErrorEventArgs(errorCode, _UnityWebRequest.error));


        }
    }
}
