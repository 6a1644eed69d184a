/*
 * Defines the packet header and the packet object that carries it along with a payload stream. The
 * header keeps an Int64 address and an 8-byte parameter block whose last byte counts how many of
 * the other seven bytes are in use. A 64-bit number can fill that block in one step, and
 * HeadFullNumber packs it back into the same number. A packet writes the 8-byte address and three
 * parameter bytes before its payload, and it reports its length as that header size plus the
 * payload position.
 */
using System;

namespace JalbeRix
{
    /// <summary>
    /// 2017/02/24 网络包头定义类
    /// </summary>
    public class PacketHead
    {
        // 包地址定义，用于面向对象之间的通讯
        private Int64 _Addr;

        /// <summary>
        /// Bytes 0 to 6 hold parameters and byte 7 holds how many of them are set, so there are at
        /// most seven parameters.
        /// </summary>
        private byte[] _Params;
        private byte[] _TmpParams;
        /// <summary>
        /// Header length is 8 address bytes plus one per parameter: an empty header is 8, and three
        /// parameters make 11.
        /// </summary>
        private int _HeadLen = 8;

        /// <summary>
        /// 11 is the 8-byte address plus the three parameter bytes that OnWriteStreamStart writes.
        /// </summary>
        public static UInt16 DEF_HEAD_LEN = 11;

        public PacketHead()
        {
            _Addr = 0;
            _Params = new byte[8];
            _TmpParams = new byte[8];
        }

        /// <summary>
        /// 获得包头定义的完整包头
        /// </summary>
        public ulong HeadFullNumber
        {
            get
            {
                // The block is reversed in a scratch copy so that reading the number does not
                // reorder _Params itself.
                Array.Copy(_Params, _TmpParams, 8);
                Array.Reverse(_TmpParams);
                return BitConverter.ToUInt64(_TmpParams, 0);
            }
        }
        /// <summary>
        /// 获取包头信息
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public byte this[int idx]
        {
            get
            {
                // Indexes at or past the parameter count read as 0, so the writer always emits
                // three bytes even when fewer parameters are set.
                if (idx >= _Params[7]) return 0x00;
                return _Params[idx];
            }
        }

        /// <summary>
        /// 添加包头数据
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public bool AddParam(byte param)
        {
            if (_Params[7] >= 7) return false;
            // The count byte serves as the next free slot: with two parameters set, the new one
            // goes into index 2 and the count becomes 3.
            _Params[_Params[7]] = param;
            _Params[7]++;
            _HeadLen++;
            return true;
        }

        public bool ParseUInt64(UInt64 info)
        {
            // BitConverter follows host byte order; reversing it on a little-endian host puts the
            // most significant byte at index 0 and the count in the lowest byte. For example,
            // 0x0102030000000003 gives parameters 1, 2, 3 with a count of 3.
            var tmpSpan = BitConverter.GetBytes(info);
            Array.Reverse(tmpSpan);
            Array.Copy(tmpSpan, _Params, tmpSpan.Length);
            // The count is taken from the number without being checked, so a low byte above 7
            // makes the indexer return bytes past the real parameters.
            _HeadLen = 8 + tmpSpan[7];
            return true;
        }

        /// <summary>
        /// 填充包的目地地址
        /// </summary>
        public Int64 Addr
        {
            get { return _Addr; }
            set { _Addr = value; }
        }



        /// <summary>
        /// 获得附加参数的长度
        /// </summary>
        public int ParamCount
        {
            get
            {
                return _Params[7];
            }
        }

        public int HeadLen
        {
            get { return _HeadLen; }
        }
    }

    /// <summary>
    /// 网络数据包，用于网络之间的通讯
    /// </summary>
    public class NetWorkPacket
    {
        private MiMemStream _Stream;
        private PacketHead _Head;
        private UInt64 _uHead;

        /// <summary>
        /// The payload stream is allocated with 256 bytes beyond this size, 33024 in all.
        /// </summary>
        public static int MAX_NET_PACKAGE_SIZE = 32768;
        public static int MAX_SOCKET_RAW_DATA_LEN = MAX_NET_PACKAGE_SIZE + 256;
        public static int DEF_HEAD_LEN = 13;
        /// <summary>
        /// 获得头头完整信息
        /// </summary>
        public ulong HeadFullNumber
        {
            get
            {
                return Head.HeadFullNumber;
            }
        }
        /// <summary>
        /// 重设数据流的指针
        /// </summary>
        public void ResetRead()
        {
            // Position also marks where writing ends, so GetLength and ToString read 0 payload
            // bytes after this call until more data is written.
            Stream.Position = 0;
        }

        public PacketHead Head
        {
            get { return _Head; }
        }

        public void SetAddr(Int64 addr)
        {
            _Head.Addr = addr;
        }
        public Int64 GetAddr()
        {
            return _Head.Addr;
        }

        public Int64 GetLength()
        {
            // The payload size comes from the current stream position, not from a stored length;
            // with 20 bytes written it returns 31.
            return Stream.Position + PacketHead.DEF_HEAD_LEN;
        }

        public NetWorkPacket()
        {
            _Stream = new MiMemStream(MAX_SOCKET_RAW_DATA_LEN);
            _Head = new PacketHead();
            _uHead = 0;
        }

        /// <summary>
        /// 获得与包相关的数据流
        /// </summary>
        public MiMemStream Stream
        {
            get { return _Stream; }
        }

        /// <summary>
        /// 将包信息写入数据流
        /// </summary>
        /// <param name="dst"></param>
        /// <returns></returns>
        public bool OnWriteStreamStart(MiMemStream dst)
        {
            // The layout is the address first, then parameters 0 to 2, for 11 bytes in all; unset
            // parameters are written as 0.
            dst.WriteInt64(_Head.Addr);
            dst.WriteByte(_Head[0x00]);
            dst.WriteByte(_Head[0x01]);
            dst.WriteByte(_Head[0x02]);
            return true;
        }
        /// <summary>
        /// 将包信息写入数据流，结束
        /// </summary>
        /// <returns></returns>
        public bool OnWriteStreamFinish()
        {
            return true;
        }

        /// <summary>
        /// override ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Builds a debug dump: each header byte and each payload byte as a decimal number
            // followed by "-", and then the total length.
            string ret = "";
            using (var sendTempStream = new MiMemStream(PacketHead.DEF_HEAD_LEN))
            {
                sendTempStream.WriteInt64(_Head.Addr);
                sendTempStream.WriteUChar(_Head[0x00]);
                sendTempStream.WriteUChar(_Head[0x01]);
                sendTempStream.WriteUChar(_Head[0x02]);
                byte[] buffer = sendTempStream.GetBuffer();

                // The header: 8 address bytes and 3 parameter bytes.
                for (int i = 0; i < PacketHead.DEF_HEAD_LEN; ++i)
                {

                    ret += buffer[i];
                    ret += "-";
                }

                // Only payload bytes up to the current position are printed, not the whole
                // preallocated buffer.
                buffer = Stream.GetBuffer();
                for (int i = 0; i < Stream.Position; ++i)
                {
                    ret += buffer[i];
                    ret += "-";
                }

                ret += GetLength();
            }
            return ret;
        }
    }
}
