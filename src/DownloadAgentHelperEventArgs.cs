/*
 * Defines the argument objects that a download agent helper raises for the start of a transfer,
 * received data, growth in size, completion and errors. Each one is immutable once built. The
 * constructors reject bad sizes and ranges with JalbeRixException, so handlers can use the values
 * without checking them again.
 */
using System;

namespace JalbeRix
{
    /// <summary>
    /// 下载代理辅助器事件。
    /// </summary>
    public abstract class DownloadAgentHelperEventArgs : EventArgs
    {
        /// <summary>
        /// 初始化下载代理辅助器事件的新实例。
        /// </summary>
        public DownloadAgentHelperEventArgs()
        {
        }
    }

    /// <summary>
    /// 下载代理辅助器开始传输二进制流事件。
    /// </summary>
    public sealed class DownloadAgentHelperStartTransEventArgs : DownloadAgentHelperEventArgs
    {
        /// <summary>
        /// 初始化下载代理辅助器开始传输二进制流事件的新实例。
        /// </summary>
        /// <param name="length">资源大小。</param>
        public DownloadAgentHelperStartTransEventArgs(int length)
        {
            // Only a positive length is accepted. A zero or unknown size throws instead of
            // starting a transfer.
            if (length <= 0)
            {
                throw new JalbeRixException("Length is invalid.");
            }

            Length = length;
        }

        /// <summary>
        /// 获取资源大小。
        /// </summary>
        public int Length
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// 下载代理辅助器完成事件。
    /// </summary>
    public sealed class DownloadAgentHelperCompleteEventArgs : DownloadAgentHelperEventArgs
    {
        /// <summary>
        /// 初始化下载代理辅助器完成事件的新实例。
        /// </summary>
        /// <param name="length">资源大小。</param>
        public DownloadAgentHelperCompleteEventArgs(int length)
        {
            // Completion needs a positive length, so a transfer that produced no bytes cannot be
            // reported through this event.
            if (length <= 0)
            {
                throw new JalbeRixException("Length is invalid.");
            }

            Length = length;
        }

        /// <summary>
        /// 获取资源大小。
        /// </summary>
        public int Length
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// 下载代理辅助器错误事件。
    /// </summary>
    public sealed class DownloadAgentHelperErrorEventArgs : DownloadAgentHelperEventArgs
    {
        /// <summary>
        /// 初始化下载代理辅助器错误事件的新实例。
        /// </summary>
        /// <param name="code">返回代码</param>
        /// <param name="errorMessage">错误信息。</param>
        public DownloadAgentHelperErrorEventArgs(long code, string errorMessage)
        {
            // Neither value is checked here, so the code and the message may hold anything,
            // including null.
            ResponseCode = code;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// 获取错误信息。
        /// </summary>
        public string ErrorMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// 返回码
        /// </summary>
        public long ResponseCode
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// 下载代理辅助器更新数据流事件。
    /// </summary>
    public sealed class DownloadAgentHelperUpdateBytesEventArgs : DownloadAgentHelperEventArgs
    {
        private readonly byte[] m_Bytes;

        /// <summary>
        /// 初始化下载代理辅助器更新数据流事件的新实例。
        /// </summary>
        /// <param name="bytes">数据流。</param>
        /// <param name="offset">数据流偏移。</param>
        /// <param name="length">数据流长度。</param>
        public DownloadAgentHelperUpdateBytesEventArgs(byte[] bytes, int offset, int length)
        {
            if (bytes == null)
            {
                throw new JalbeRixException("Bytes is invalid.");
            }

            // The offset must index a real element. This also means an empty array always throws
            // here.
            if (offset < 0 || offset >= bytes.Length)
            {
                throw new JalbeRixException("Offset is invalid.");
            }

            // The slice must fit inside the array. For example, with 10 bytes, an offset of 8 and
            // a length of 2 passes (8 + 2 = 10), while a length of 3 throws.
            if (length <= 0 || offset + length > bytes.Length)
            {
                throw new JalbeRixException("Length is invalid.");
            }

            // The caller's array is kept by reference, so any later change to it shows through
            // GetBytes.
            m_Bytes = bytes;
            Offset = offset;
            Length = length;
        }

        /// <summary>
        /// 获取数据流偏移。
        /// </summary>
        public int Offset
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取数据流长度。
        /// </summary>
        public int Length
        {
            get;
            private set;
        }

        /// <summary>
        /// 获取数据流。
        /// </summary>
        /// <returns>数据流。</returns>
        public byte[] GetBytes()
        {
            // Returns the whole buffer. Readers must use Offset and Length to find the valid
            // slice.
            return m_Bytes;
        }
    }

    /// <summary>
    /// 下载代理辅助器更新大小事件。
    /// </summary>
    public sealed class DownloadAgentHelperUpdateLengthEventArgs : DownloadAgentHelperEventArgs
    {
        /// <summary>
        /// 初始化下载代理辅助器更新大小事件的新实例。
        /// </summary>
        /// <param name="deltaLength">修改大小。</param>
        public DownloadAgentHelperUpdateLengthEventArgs(int deltaLength)
        {
            // Only growth is reported, so the delta must be positive.
            if (deltaLength <= 0)
            {
                throw new JalbeRixException("Delta length is invalid.");
            }

            DeltaLength = deltaLength;
        }

        /// <summary>
        /// 获取修改大小。
        /// </summary>
        public int DeltaLength
        {
            get;
            private set;
        }
    }
}
