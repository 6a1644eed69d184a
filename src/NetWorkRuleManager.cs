using System;
using System.Collections.Generic;
using LuaInterface;

namespace JalbeRix
{
    /// <summary>
    /// 消息规则管理：Lua的proto table绑定到消息key，按规则读写封包
    /// </summary>
    public class NetWorkRuleManager
    {
        /// <summary>
        /// 绑定的proto table，重新加载协议时保留
        /// </summary>
        private readonly Dictionary<ulong, LuaTable> _RecvTables = new Dictionary<ulong, LuaTable>();
        /// <summary>
        /// 由proto table解析出的规则
        /// </summary>
        private readonly Dictionary<ulong, NetWorkRule> _Rules = new Dictionary<ulong, NetWorkRule>();

        public bool BindRecvTable(LuaTable protoTable, ulong key)
        {
            _RecvTables[key] = protoTable;
            return true;
        }

        /// <summary>
        /// 棋牌专属，key的包头为 gameidx、btcmd高字节、btcmd低字节
        /// </summary>
        public bool BindRecvTableGame(LuaTable protoTable, Int32 gameidx, UInt16 btcmd)
        {
            ulong key = (ulong)(byte)gameidx << 56 | (ulong)(btcmd >> 8) << 48 | (ulong)(btcmd & 0xFF) << 40 | 3;
            return BindRecvTable(protoTable, key);
        }

        /// <summary>
        /// 解析所有绑定的proto table
        /// </summary>
        public void ParserFile()
        {
            foreach (KeyValuePair<ulong, LuaTable> item in _RecvTables)
            {
                string[] fields = new string[item.Value.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = (string)item.Value[i + 1];
                }
                _Rules[item.Key] = new NetWorkRule("(" + string.Join(",", fields) + ")");
            }
        }

        public void ClearProto()
        {
            _Rules.Clear();
        }

        /// <summary>
        /// 按 data.head 的规则把data写进封包，没有规则或字段值缺失、错误时返回false
        /// </summary>
        public bool WritePacket(LuaTable data, NetWorkPacket packet)
        {
            object head = data["head"];
            ulong key = head is long ? unchecked((ulong)(long)head) : 0;
            NetWorkRule rule = null;
            if (!_Rules.TryGetValue(key, out rule))
            {
                Debug.LogError("WritePacket: no rule for head " + head);
                return false;
            }

            packet.Head.ParseUInt64(key);
            return WriteRule(rule, data, packet.Stream);
        }

        /// <summary>
        /// 按封包key的规则把包体读进绑定的table，再交给Lua；没有规则的包记录错误后丢弃
        /// </summary>
        public void ReadPacket(NetWorkLuaHandler handler, NetWorkPacket packet)
        {
            ulong key = packet.HeadFullNumber;
            NetWorkRule rule = null;
            if (!_Rules.TryGetValue(key, out rule))
            {
                Debug.LogError("ReadPacket: no rule for key " + key);
                return;
            }

            LuaTable table = _RecvTables[key];
            packet.ResetRead();
            ReadRule(rule, table, packet.Stream);
            handler.OnRecvPacket(key, table);
        }

        /// <summary>
        /// 数组的元素个数：固定长度，或同一结构中前面字段的值；-1表示不是数组
        /// </summary>
        private static int GetCount(NetWorkRuleData data, LuaTable table)
        {
            if (data.Len > 0)
            {
                return data.Len;
            }
            return data.LenStr == "" ? -1 : Convert.ToInt32(table[data.LenStr]);
        }

        private static bool WriteRule(NetWorkRule rule, LuaTable table, MiMemStream stream)
        {
            foreach (NetWorkRuleData data in rule.Datas)
            {
                object value = table[data.Name];
                try
                {
                    int count = GetCount(data, table);
                    if (count < 0)
                    {
                        if (!WriteValue(data, value, stream))
                        {
                            return false;
                        }
                        continue;
                    }

                    LuaTable array = (LuaTable)value;
                    for (int i = 1; i <= count; i++)
                    {
                        if (!WriteValue(data, array[i], stream))
                        {
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(string.Format("WritePacket: field {0}: {1}", data.Name, e.Message));
                    return false;
                }
                finally
                {
                    if (value is LuaTable)
                    {
                        ((LuaTable)value).Dispose();
                    }
                }
            }
            return true;
        }

        private static bool WriteValue(NetWorkRuleData data, object value, MiMemStream stream)
        {
            if (value == null)
            {
                Debug.LogError("WritePacket: missing value for " + data.Name);
                return false;
            }

            switch (data.BaseType)
            {
                case 1: stream.WriteShort(Convert.ToInt16(value)); break;
                case 2: stream.WriteUShort(Convert.ToUInt16(value)); break;
                case 3: stream.WriteInt32(Convert.ToInt32(value)); break;
                case 4: stream.WriteUInt32(Convert.ToUInt32(value)); break;
                case 5: stream.WriteInt64(Convert.ToInt64(value)); break;
                case 6: stream.WriteUInt64(Convert.ToUInt64(value)); break;
                case 7: stream.WriteFloat(Convert.ToSingle(value)); break;
                case 8: stream.WriteDouble(Convert.ToDouble(value)); break;
                case 9: stream.WriteBool((bool)value); break;
                case 10: stream.WriteUChar(Convert.ToByte(value)); break;
                case 11: stream.WriteChar(Convert.ToSByte(value)); break;
                case 12:
                    long start = stream.Position;
                    if (!WriteRule(data.StructData, (LuaTable)value, stream))
                    {
                        return false;
                    }
                    // 服务器定义的结构长度，不足补0
                    long pad = data.ServerSizeStr == "" ? 0 : start + int.Parse(data.ServerSizeStr) - stream.Position;
                    if (pad > 0)
                    {
                        stream.Write(new byte[pad], 0, (int)pad);
                    }
                    break;
                case 13: stream.WriteSTChar(Convert.ToChar(value)); break;
                case 14: stream.WriteSTChars((string)value, data.BaseSize); break;
                case 15: stream.WriteSChars((string)value, data.BaseSize); break;
                default: return false;
            }
            return true;
        }

        private static void ReadRule(NetWorkRule rule, LuaTable table, MiMemStream stream)
        {
            foreach (NetWorkRuleData data in rule.Datas)
            {
                int count = GetCount(data, table);
                if (count < 0)
                {
                    SetValue(table, data.Name, ReadValue(data, table, stream));
                    continue;
                }

                LuaTable array = table.GetLuaState().NewTable();
                for (int i = 1; i <= count; i++)
                {
                    object value = ReadValue(data, table, stream);
                    array[i] = value;
                    if (value is LuaTable)
                    {
                        ((LuaTable)value).Dispose();
                    }
                }
                SetValue(table, data.Name, array);
            }
        }

        private static void SetValue(LuaTable table, string name, object value)
        {
            table[name] = value;
            if (value is LuaTable)
            {
                ((LuaTable)value).Dispose();
            }
        }

        private static object ReadValue(NetWorkRuleData data, LuaTable table, MiMemStream stream)
        {
            switch (data.BaseType)
            {
                case 1: return stream.ReadShort();
                case 2: return stream.ReadUShort();
                case 3: return stream.ReadInt32();
                case 4: return stream.ReadUInt32();
                case 5: return stream.ReadInt64();
                case 6: return stream.ReadUInt64();
                case 7: return stream.ReadFloat();
                case 8: return stream.ReadDouble();
                case 9: return stream.ReadBool();
                case 10: return stream.ReadUChar();
                case 11: return stream.ReadChar();
                case 12:
                    long start = stream.Position;
                    LuaTable sub = table.GetLuaState().NewTable();
                    ReadRule(data.StructData, sub, stream);
                    // 跳过服务器定义的结构长度
                    if (data.ServerSizeStr != "")
                    {
                        stream.Position = start + int.Parse(data.ServerSizeStr);
                    }
                    return sub;
                case 13: return stream.ReadSTChar().ToString();
                case 14: return UntilNul(stream.ReadSTChars(data.BaseSize));
                case 15: return UntilNul(stream.ReadSChars(data.BaseSize));
            }
            return null;
        }

        /// <summary>
        /// 定长字符串在第一个NUL处结束
        /// </summary>
        private static string UntilNul(string value)
        {
            int end = value.IndexOf('\0');
            return end < 0 ? value : value.Substring(0, end);
        }
    }
}
