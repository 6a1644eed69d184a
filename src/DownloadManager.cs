using System;
using System.Collections.Generic;
using System.IO;
using LuaInterface;

namespace JalbeRix
{
    /// <summary>
    /// 下载管理：任务排队，逐个由 HttpDownloadAgentHelper 下载，支持断点续传。
    /// </summary>
    public class DownloadManager : JalbeRixManager
    {
        private sealed class DownloadTask
        {
            public int SerialId;
            public string DownloadPath;
            public string DownloadUri;
        }

        private readonly Queue<DownloadTask> _WaitingTasks = new Queue<DownloadTask>();
        private readonly HttpDownloadAgentHelper _Helper = new HttpDownloadAgentHelper();
        private DownloadTask _Task;
        private FileStream _FileStream;
        /// <summary>
        /// 当前任务文件已有的字节数
        /// </summary>
        private int _CurrentLength;
        /// <summary>
        /// 任务开始前文件的字节数，-1表示没有文件；失败时把文件恢复成这样
        /// </summary>
        private long _StartLength;
        private bool _Reported;
        private int _Serial;
        private DownloadLuaHandler _Handler;

        public event EventHandler<DownloadStartEventArgs> DownloadStart;
        public event EventHandler<DownloadUpdateEventArgs> DownloadUpdate;
        public event EventHandler<DownloadSuccessEventArgs> DownloadSuccess;
        public event EventHandler<DownloadFailEventArgs> DownloadFail;

        public DownloadManager()
        {
            _Helper.DownloadAgentHelperStartTrans += OnStartTrans;
            _Helper.DownloadAgentHelperUpdateBytes += OnUpdateBytes;
            _Helper.DownloadAgentHelperUpdateLength += OnUpdateLength;
            _Helper.DownloadAgentHelperComplete += OnComplete;
            _Helper.DownloadAgentHelperError += OnError;
        }

        public DownloadLuaHandler BindHandler(LuaTable handle)
        {
            UnBindHandler();
            _Handler = new DownloadLuaHandler(handle);
            DownloadStart += _Handler.OnDownloadStart;
            DownloadUpdate += _Handler.OnDownloadUpdate;
            DownloadSuccess += _Handler.OnDownloadSuccess;
            DownloadFail += _Handler.OnDownloadFail;
            return _Handler;
        }

        public void UnBindHandler()
        {
            if (_Handler != null)
            {
                DownloadStart -= _Handler.OnDownloadStart;
                DownloadUpdate -= _Handler.OnDownloadUpdate;
                DownloadSuccess -= _Handler.OnDownloadSuccess;
                DownloadFail -= _Handler.OnDownloadFail;
                _Handler = null;
            }
        }

        /// <summary>
        /// 添加下载任务，返回任务的序列编号
        /// </summary>
        public int AddDownload(string downloadPath, string downloadUri)
        {
            DownloadTask task = new DownloadTask();
            task.SerialId = ++_Serial;
            task.DownloadPath = downloadPath;
            task.DownloadUri = downloadUri;
            _WaitingTasks.Enqueue(task);
            return task.SerialId;
        }

        internal override void Update(float elapseSeconds, float realElapseSeconds)
        {
            if (_Task != null)
            {
                _Helper.Update();
                if (_Reported)
                {
                    _Helper.Reset();
                    _Task = null;
                }
            }

            if (_Task == null && _WaitingTasks.Count > 0)
            {
                _Task = _WaitingTasks.Dequeue();
                _Reported = false;
                // 已有部分文件时从其末尾续传
                _StartLength = File.Exists(_Task.DownloadPath) ? new FileInfo(_Task.DownloadPath).Length : -1;
                _CurrentLength = (int)Math.Max(_StartLength, 0);
                if (_CurrentLength > 0)
                {
                    _Helper.Download(_Task.DownloadUri, _CurrentLength);
                }
                else
                {
                    _Helper.Download(_Task.DownloadUri);
                }
            }
        }

        internal override void Shutdown()
        {
            CloseFile();
            _Helper.Dispose();
            _WaitingTasks.Clear();
            _Task = null;
        }

        private void OnStartTrans(object sender, DownloadAgentHelperStartTransEventArgs e)
        {
            if (DownloadStart != null)
            {
                DownloadStart(this, new DownloadStartEventArgs(_Task.SerialId, _Task.DownloadPath, _Task.DownloadUri, _CurrentLength));
            }
        }

        private void OnUpdateBytes(object sender, DownloadAgentHelperUpdateBytesEventArgs e)
        {
            if (_FileStream == null)
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(_Task.DownloadPath));
                Directory.CreateDirectory(directory);
                _FileStream = new FileStream(_Task.DownloadPath, FileMode.Append, FileAccess.Write);
            }
            _FileStream.Write(e.GetBytes(), e.Offset, e.Length);
        }

        private void OnUpdateLength(object sender, DownloadAgentHelperUpdateLengthEventArgs e)
        {
            _CurrentLength += e.DeltaLength;
            if (DownloadUpdate != null)
            {
                DownloadUpdate(this, new DownloadUpdateEventArgs(_Task.SerialId, _Task.DownloadPath, _Task.DownloadUri, _CurrentLength));
            }
        }

        private void OnComplete(object sender, DownloadAgentHelperCompleteEventArgs e)
        {
            CloseFile();
            _Reported = true;
            if (DownloadSuccess != null)
            {
                DownloadSuccess(this, new DownloadSuccessEventArgs(_Task.SerialId, _Task.DownloadPath, _Task.DownloadUri, _CurrentLength));
            }
        }

        private void OnError(object sender, DownloadAgentHelperErrorEventArgs e)
        {
            CloseFile();
            if (_StartLength >= 0)
            {
                using (FileStream stream = new FileStream(_Task.DownloadPath, FileMode.Open, FileAccess.Write))
                {
                    stream.SetLength(_StartLength);
                }
            }
            else if (File.Exists(_Task.DownloadPath))
            {
                File.Delete(_Task.DownloadPath);
            }
            _Reported = true;
            if (DownloadFail != null)
            {
                DownloadFail(this, new DownloadFailEventArgs(_Task.SerialId, _Task.DownloadPath, _Task.DownloadUri, e.ErrorMessage));
            }
        }

        private void CloseFile()
        {
            if (_FileStream != null)
            {
                _FileStream.Close();
                _FileStream = null;
            }
        }
    }
}
