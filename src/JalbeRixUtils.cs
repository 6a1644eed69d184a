using System.IO;
using System.IO.Compression;

namespace JalbeRix
{
    /// <summary>
    /// 封包数据的加密与压缩。
    /// </summary>
    public static class JalbeRixUtils
    {
        /// <summary>
        /// 包体每个字节与64异或，与 EncryptStream 相同，同一调用既加密也解密。
        /// </summary>
        public static void EncryptData(NetWorkPacket packet)
        {
            MiMemStream stream = packet.Stream;
            byte[] buffer = stream.GetBuffer();
            for (int i = 0; i < stream.Length; ++i)
            {
                buffer[i] = (byte)(buffer[i] ^ 64);
            }
            stream.Position = stream.Length;
        }

        /// <summary>
        /// 包体超过 MAX_NET_PACKAGE_SIZE 时压缩，Addr 记录原始长度；否则包体不变，Addr 为0。
        /// </summary>
        public static void Compress(NetWorkPacket packet)
        {
            MiMemStream stream = packet.Stream;
            int length = (int)stream.Length;
            if (length <= NetWorkPacket.MAX_NET_PACKAGE_SIZE)
            {
                packet.SetAddr(0);
                stream.Position = length;
                return;
            }

            byte[] source = stream.Stream.ToArray();
            stream.ResetLength(0);
            using (var deflate = new DeflateStream(stream.Stream, CompressionLevel.Optimal, true))
            {
                deflate.Write(source, 0, length);
            }
            packet.SetAddr(length);
        }

        /// <summary>
        /// 把压缩的数据解压到封包的数据流，length 为原始长度。
        /// </summary>
        public static void Depress(NetWorkPacket packet, int length, MiMemStream source)
        {
            source.Position = 0;
            byte[] buffer = new byte[length];
            using (var deflate = new DeflateStream(source.Stream, CompressionMode.Decompress, true))
            {
                int read = deflate.ReadAtLeast(buffer, length, false);
                packet.Stream.Write(buffer, 0, read);
            }
        }
    }
}
