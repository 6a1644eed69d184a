/*
 * A FileStream whose Read reverses a one-byte XOR on every byte it returns. Code that consumes the
 * stream, such as AssetBundle.LoadFromStream in the asset bundle copy routine, therefore sees
 * plain bytes while the file on disk stays transformed. Only reading is changed; seeking and the
 * other members keep FileStream behaviour.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace JalbeRix
{          
        /// <summary>
        /// 加密、解密文件流。
        /// </summary>
        public class EncryptStream : FileStream
        {
            /// <summary>
            /// 两个构造函数，可根据需求完成。示例代码只是给出基础构造函数。
            /// </summary>
        public EncryptStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync)
            : base(path, mode, access, share, bufferSize, useAsync)
            {
                
            }

            /// <summary>
            /// 这里输入的文件同样是加密过的文件.
            /// 如果你用ab来实例化文件流,第二个参数文件类型必须是file模式
            /// </summary>
            /// <param name="path"></param>
            /// <param name="mode"></param>
            public EncryptStream(string path, FileMode mode) : base(path, mode)
            {
                
            }

            /// <summary>
            /// 读取数据。此处完成简单异或操作。
            /// </summary>
            /// <param name="array">数据区</param>
            /// <param name="offset">从哪儿开始偏移。即跳过前面已经处理过得数据</param>
            /// <param name="count">数据长度</param>
            /// <returns>读取字节数</returns>
            public override int Read(byte[] array, int offset, int count)
            {
                // The loop below covers only the bytes actually read. A short read near the end of
                // the file leaves the rest of the caller's buffer untouched, and a read of 0
                // changes nothing.
                int read = base.Read(array, offset, count);

                for (int i = offset; i < offset + read; ++i)
                {
                    // XOR with 64 toggles a single bit and undoes itself: stored 0x41 becomes
                    // 0x01, and 0x01 becomes 0x41.
                    array[i] = (byte) (array[i] ^ 64); //异或
                }

                return read;
            }

            /// <summary>
            /// 关闭文件操作流。
            /// </summary>
            public override void Close()
            {
                base.Close();
            }
            public override bool CanRead
            {
                get { return true; }
            }
            public override bool CanSeek
            {
                get { return true; }
            }
        }
    }
