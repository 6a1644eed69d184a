/*
 * Converts packets to and from the layout NetWorkChannel transmits: a ushort total length, then
 * the packet's header and body. Reading takes two steps, so the channel learns the body length
 * from the header before receiving the body.
 */
using UnityEngine;

namespace JalbeRix
{
    /// <summary>
    /// 网络帮助类
    /// </summary>
    public class NetWorkHelper
    {
        /// <summary>
        /// 序列化封包
        /// </summary>
        /// <param name="destination">目标流</param>
        /// <param name="packet">封包</param>
        /// <returns>序列化成功标记</returns>
        public bool Serialize(NetWorkPacket packet, MiMemStream destination)
        {
            // Encryption precedes compression, and the length is read afterwards; the ushort cast
            // keeps only the low 16 bits of larger values.
            JalbeRixUtils.EncryptData(packet);
            JalbeRixUtils.Compress(packet);

            ushort totalLen = (ushort)packet.GetLength();
            destination.WriteUShort(totalLen);

            packet.OnWriteStreamStart(destination);
            packet.Stream.WriteTo(destination);
            packet.OnWriteStreamFinish();
            return true;
        }

        /// <summary>
        /// 反序列化封包头
        /// </summary>
        /// <param name="destination">源流</param>
        /// <param name="packet">封包</param>
        /// <returns>剩余数据长度</returns>
        public int DeserializeHeader(NetWorkPacket packet, MiMemStream destination)
        {
            // Consumes 13 bytes: 2 of length, 8 for SetAddr, then three one-byte head parameters.
            ushort totalLen = destination.ReadUShort();

            packet.SetAddr(destination.ReadInt64());
            packet.Head.AddParam(destination.ReadUChar());
            packet.Head.AddParam(destination.ReadUChar());
            packet.Head.AddParam(destination.ReadUChar());

            return totalLen - packet.Head.HeadLen;
        }

        public bool DeserializePacket(NetWorkPacket packet, MiMemStream destination)
        {
            // Depress takes an int, so larger values are rejected. A positive value decompresses
            // through Depress; otherwise the bytes are copied unchanged, and EncryptData runs
            // last, reversing Serialize's order.
            long addr = packet.GetAddr();
            if (addr > int.MaxValue)
                return false;
            
            packet.Stream.Position = 0;
            packet.Stream.SetLength(0);

            if (addr > 0)
                JalbeRixUtils.Depress(packet, (int)addr, destination);
            else
                destination.WriteTo(packet.Stream);

            JalbeRixUtils.EncryptData(packet);

            return true;
        }
    }
}
