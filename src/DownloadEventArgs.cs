using System;

namespace JalbeRix
{
    /// <summary>
    /// 下载事件。
    /// </summary>
    public abstract class DownloadEventArgs : EventArgs
    {
        /// <summary>
        /// 初始化下载事件的新实例。
        /// </summary>
        public DownloadEventArgs()
        {
        }
    }

    /// <summary>
    /// 下载失败事件。
    /// </summary>
    public sealed class DownloadFailEventArgs : DownloadEventArgs
    {
        /// <summary>
        /// 初始化下载失败事件的新实例。
        /// </summary>
        /// <param name="serialId">下载任务的序列编号。</param>
        /// <param name="downloadPath">下载后存放路径。</param>
        /// <param name="downloadUri">原始下载地址。</param>
        /// <param name="errorMessage">错误信息。</param>
        public DownloadFailEventArgs(int serialId, string downloadPath, string downloadUri, string errorMessage)
        {
            // No arguments are checked, so any of the strings may be null.
            SerialId = serialId;
            DownloadPath = downloadPath;
            DownloadUri = downloadUri;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// 获取下载任务的序列编号。
        /// </summary>
        public int SerialId
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取下载后存放路径。
        /// </summary>
        public string DownloadPath
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取原始下载地址。
        /// </summary>
        public string DownloadUri
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取错误信息。
        /// </summary>
        public string ErrorMessage
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// 下载开始事件。
    /// </summary>
    public sealed class DownloadStartEventArgs : DownloadEventArgs
    {
        /// <summary>
        /// 初始化下载开始事件的新实例。
        /// </summary>
        /// <param name="serialId">下载任务的序列编号。</param>
        /// <param name="downloadPath">下载后存放路径。</param>
        /// <param name="downloadUri">原始下载地址。</param>
        /// <param name="currentLength">原有大小</param>
        public DownloadStartEventArgs(int serialId, string downloadPath, string downloadUri, int currentLength)
        {
            // SerialId is the value handlers use to match this start with later update, success or
            // fail events of the same task.
            SerialId = serialId;
            DownloadPath = downloadPath;
            DownloadUri = downloadUri;
            // Per its summary, CurrentLength is the download start position: the bytes already
            // present before this transfer. Its value is not checked, so zero or negative values
            // pass through.
            CurrentLength = currentLength;
        }

        /// <summary>
        /// 获取下载任务的序列编号。
        /// </summary>
        public int SerialId
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取下载后存放路径。
        /// </summary>
        public string DownloadPath
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取原始下载地址。
        /// </summary>
        public string DownloadUri
        {
            get;
            private set;
        }

        /// <summary>
        /// 下载起始位置
        /// </summary>
        public int CurrentLength { get; private set; }
    }

    /// <summary>
    /// 下载成功事件。
    /// </summary>
    public sealed class DownloadSuccessEventArgs : DownloadEventArgs
    {
        /// <summary>
        /// 初始化下载成功事件的新实例。
        /// </summary>
        /// <param name="serialId">下载任务的序列编号。</param>
        /// <param name="downloadPath">下载后存放路径。</param>
        /// <param name="downloadUri">原始下载地址。</param>
        public DownloadSuccessEventArgs(int serialId, string downloadPath, string downloadUri, int currentLength)
        {
            // The same SerialId appears on the start and update events of this task.
            SerialId = serialId;
            DownloadPath = downloadPath;
            DownloadUri = downloadUri;
            // Per its summary, CurrentLength here is the file size. It is stored unchecked.
            CurrentLength = currentLength;
        }

        /// <summary>
        /// 获取下载任务的序列编号。
        /// </summary>
        public int SerialId
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取下载后存放路径。
        /// </summary>
        public string DownloadPath
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取原始下载地址。
        /// </summary>
        public string DownloadUri
        {
            get;
            private set;
        }

        /// <summary>
        /// 文件大小
        /// </summary>
        public int CurrentLength { get; private set; }
    }

    /// <summary>
    /// 下载更新事件。
    /// </summary>
    public sealed class DownloadUpdateEventArgs : DownloadEventArgs
    {
        /// <summary>
        /// 初始化下载更新事件的新实例。
        /// </summary>
        /// <param name="serialId">下载任务的序列编号。</param>
        /// <param name="downloadPath">下载后存放路径。</param>
        /// <param name="downloadUri">原始下载地址。</param>
        /// <param name="currentLength">原有大小</param>
        public DownloadUpdateEventArgs(int serialId, string downloadPath, string downloadUri, int currentLength)
        {
            // Update events carry the task's SerialId so progress can be matched to the task's
            // start event.
            SerialId = serialId;
            DownloadPath = downloadPath;
            DownloadUri = downloadUri;
            // Per its summary, CurrentLength is the size held so far. No check keeps it increasing
            // between updates.
            CurrentLength = currentLength;
        }

        /// <summary>
        /// 获取下载任务的序列编号。
        /// </summary>
        public int SerialId
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取下载后存放路径。
        /// </summary>
        public string DownloadPath
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取原始下载地址。
        /// </summary>
        public string DownloadUri
        {
            get;
            private set;
        }

        /// <summary>
        /// 原有大小
        /// </summary>
        public int CurrentLength { get; private set; }
    }
}
