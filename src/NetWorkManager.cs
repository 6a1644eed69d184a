/*
 * Owns every network channel, keyed by a one-byte id, and connects them to a protocol rule manager
 * and a Lua-facing handler. Channels report connect, disconnect, connect-error and socket-closed
 * events through callbacks that only push the channel id onto one of four locked queues. Update
 * later drains those queues and raises the manager's own delegates, which the constructor points
 * at the handler. Update also pulls each channel's received packets and passes them to the rule
 * manager for decoding. Sending turns a Lua table, or copies a raw stream, into a NetWorkPacket
 * and hands it to the chosen channel.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace JalbeRix
{
    /// <summary>
    /// 网络管理模块
    /// </summary>
    public class NetWorkManager : JalbeRixManager
    {
        /// <summary>
        /// 管理所有的channel的结合
        /// </summary>
        readonly Dictionary<byte, NetWorkChannel> _NetWorkChannels = null;
        /// <summary>
        /// 网络管理模块
        /// </summary>
        readonly NetWorkRuleManager _RuleMgr = null;
        /// <summary>
        /// LUA网络管理逻辑
        /// </summary>
        readonly NetWorkLuaHandler _Handler = null;

        /// <summary>
        /// The handler is subscribed to all four manager delegates here, so queued channel events
        /// reach it as soon as Update or Close drains them; reassigning a delegate field with =
        /// would drop that subscription.
        /// </summary>
        public NetWorkManager()
        {
            _NetWorkChannels = new Dictionary<byte, NetWorkChannel>();
            _RuleMgr = new NetWorkRuleManager();
            _Handler = new NetWorkLuaHandler(this);
            ChannelConnected += _Handler.OnConnectEnd;
            ChannelDisConnected += _Handler.OnDisConnect;
            ChannelConnectedError += _Handler.OnConnectedError;
            ChannelSocketClosed += _Handler.OnSocketClosed;
            // The queues are created after the delegate wiring but before any channel exists, and
            // they must be non-null before the first Update or DestoryNetWorkChannel call, both of
            // which touch them.
            _QueConnectChannel = new Queue<byte>();
            _QueDisConnectChannel = new Queue<byte>();
            _QueConnectErrorChannel = new Queue<byte>();
            _QueSocketClosedChannel = new Queue<byte>();
        }

        /// <summary>
        /// 加载协议
        /// </summary>
        public void LoadProto()
        {
            // Clearing first means a reload replaces the loaded protocol definitions instead of
            // adding a second copy of them.
            _RuleMgr.ClearProto();
            _RuleMgr.ParserFile();
        }

        /// <summary>
        /// 当前管理的NetWorkChannel个数
        /// </summary>
        public int NetWorkChannelCount
        {
            get { return _NetWorkChannels.Count; }
        }

        /// <summary>
        /// 消息的规则管理器
        /// </summary>
        public NetWorkRuleManager RuleManager
        {
            get { return _RuleMgr; }
        }

        public bool BindRecvTable(LuaInterface.LuaTable protoTable, ulong key)
        {
            return _RuleMgr.BindRecvTable(protoTable, key);
        }

        public bool BindRecvTableGame(LuaInterface.LuaTable protoTable, Int32 gameidx, UInt16 btcmd)
        {
            return _RuleMgr.BindRecvTableGame(protoTable, gameidx, btcmd);
        }

        public NetWorkLuaHandler BindHandler(LuaInterface.LuaTable handle)
        {
            // The protocol file is parsed again on every bind, so the rules are loaded even if
            // LoadProto was never called.
            _RuleMgr.ParserFile();
            return _Handler.BindHandler(handle);
        }

        /// <summary>
        /// 网络连接成权事件代理
        /// </summary>
        /// <param name="id"></param>
        public delegate void OnChannelConnected(byte id);

        /// <summary>
        /// 网络连接成功事件
        /// </summary>
        public OnChannelConnected ChannelConnected = null;

        /// <summary>
        /// 网络连接错误事件代理
        /// </summary>
        /// <param name="id"></param>
        public delegate void OnChannelConnectedError(byte id);

        /// <summary>
        /// 网络连接错误事件
        /// </summary>
        public OnChannelConnectedError ChannelConnectedError = null;

        /// <summary>
        /// 网络连接失败事件代理
        /// </summary>
        /// <param name="id"></param>
        public delegate void OnChannelDisConnected(byte id);

        /// <summary>
        /// 网络连接失败事件
        /// </summary>
        public OnChannelDisConnected ChannelDisConnected = null;

        /// <summary>
        /// 网络连接关闭（事件）
        /// </summary>
        public delegate void OnChannelSocketClosed(byte id);
        public OnChannelSocketClosed ChannelSocketClosed = null;

        /// <summary>
        /// Each queue holds channel ids in arrival order and is only enqueued or dequeued inside a
        /// lock on the queue itself.
        /// </summary>
        private Queue<byte> _QueConnectChannel;
        private Queue<byte> _QueDisConnectChannel;
        private Queue<byte> _QueConnectErrorChannel;
        private Queue<byte> _QueSocketClosedChannel;

        /// <summary>
        /// 是否包含对应Channel
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool HasNetWorkChannel(byte id)
        {
            return _NetWorkChannels.ContainsKey(id);
        }

        /// <summary>
        /// 获取全部的NetWorkChannel
        /// </summary>
        /// <returns></returns>
        public INetWorkChannel[] GetAllNetworkChannels()
        {
	        // The array is filled in the dictionary's enumeration order; an empty manager gives a
	        // zero-length array, not null.
	        int idx = 0;
            var arrayChannels = new INetWorkChannel[_NetWorkChannels.Count];
            foreach (var item in _NetWorkChannels)
            {
                arrayChannels[idx++] = item.Value;
            }

            return arrayChannels;
        }

        /// <summary>
        /// This overload fills a list the caller supplies, so a caller can reuse one list across
        /// calls; whatever it held before is removed.
        /// </summary>
        public void GetAllNetworkChannels(List<INetWorkChannel> results)
        {
            if (results == null)
            {
                throw new Exception("Results is invalid.");
            }

            results.Clear();
            foreach (var item in _NetWorkChannels)
            {
                results.Add(item.Value);
            }
        }

        /// <summary>
        /// 创建一个连接通道并连接服务器
        /// </summary>
        /// <returns></returns>
        public INetWorkChannel CreateNetWorkChannel(byte id)
        {
	        // Asking for an id that already exists returns that channel unchanged, so its four
	        // event subscriptions are added only once per channel.
	        NetWorkChannel channel = null;
            if (_NetWorkChannels.TryGetValue(id, out channel))
            {
                return channel;
            }

            channel = new NetWorkChannel(id);
            _NetWorkChannels.Add(id, channel);

            // These callbacks only enqueue the id; the manager's public delegates are raised
            // later, when Update or Close drains the queues.
            channel.ChannelConnected += OnNetWorkChannelConnected;
            channel.ChannelDisConnected += OnNetWorkChannelDisConnected;
            channel.ChannelConnectedError += OnNetWorkChannelConnectedError;
            channel.ChannelClosed += OnNetWorkChannelSocketClosed;
            return channel;
        }

        public void CreateNetWorkChannelAndConnect(String ip, int port, byte channelid)
        {
            // When the id already exists, the existing channel is reused and Connect is called on
            // it again.
            var channel = CreateNetWorkChannel(channelid) as NetWorkChannel;
            channel.Connect(ip, port);
        }

        /// <summary>
        /// 销毁一个NetWorkChannel
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
	    public bool DestoryNetWorkChannel(byte id)
        {
            JalbeRix.Debug.Log("NetWorkManager：DestoryNetWorkChannel");
            var ret = false;

		    NetWorkChannel channel = null;
		    if (_NetWorkChannels.TryGetValue(id, out channel))
		    {
			    // The channel is shut down before its callbacks are removed, so any event it
			    // raises while shutting down is still queued.
			    channel.Shutdown();
                channel.ChannelConnected -= OnNetWorkChannelConnected;
                channel.ChannelDisConnected -= OnNetWorkChannelDisConnected;
                channel.ChannelConnectedError -= OnNetWorkChannelConnectedError;
                channel.ChannelClosed -= OnNetWorkChannelSocketClosed;

                ret = _NetWorkChannels.Remove(id);
            }

            // Once no channels remain, any events still queued are thrown away; this also runs
            // when the id was not found but the dictionary is already empty.
            if (_NetWorkChannels.Count <= 0)
            {
                _QueConnectChannel.Clear();
                _QueDisConnectChannel.Clear();
                _QueConnectErrorChannel.Clear();
                _QueSocketClosedChannel.Clear();
            }

	        return ret;
        }

        /// <summary>
        /// <b>发送挎包</b>
        /// <br>2014/5/09</br>
        /// </summary>
        /// <param name="id">网络通道ID</param>
        /// <returns>是否发送成功</returns>
	    public bool SendMessage(byte id, LuaInterface.LuaTable data)
        {
		    NetWorkChannel channel = null;
		    if (!_NetWorkChannels.TryGetValue(id, out channel))
		    {
			    return false;
		    }

		    // A fresh packet is built for every send; when the rule manager cannot encode the
		    // table, the method returns false and nothing is sent.
		    NetWorkPacket packet = new NetWorkPacket();
		    if (!_RuleMgr.WritePacket(data, packet))
		    {
			    //如果写数据失败则终端这次数据包
			    return false;
		    }

            channel.Send(packet);
		    return true;
	    }

        /// <summary>
        /// <b>发送挎包</b>
        /// <br>2016/12/19</br>
        /// </summary>
        /// <param name="id">网络通道ID</param>
        /// <returns>是否发送成功</returns>
	    public bool SendBuffer(byte id, MiMemStream buffer)
        {
		    NetWorkChannel channel = null;
		    if (!_NetWorkChannels.TryGetValue(id, out channel))
		    {
			    return false;
		    }

		    NetWorkPacket packet = new NetWorkPacket();
            // The buffer's bytes are copied into the packet stream without going through the rule
            // manager, so no protocol encoding is applied; the method returns true whenever the
            // channel exists.
            buffer.WriteTo(packet.Stream);           
            channel.Send(packet);
            return true;
	    }

        /// <summary>
        /// 更新所有的列表
        /// </summary>
        /// <param name="elaspe"></param>
        /// <param name="real"></param>
        internal override void Update(float elaspe, float real)
        {
            // Iterating over a copy lets event handlers create or destroy channels during the
            // loop, which would otherwise make enumerating the dictionary throw.
            foreach (var channel in new List<KeyValuePair<byte, NetWorkChannel>>(_NetWorkChannels))
            {
                channel.Value.Update();
                // All received packets are decoded in a single pass: packets are taken until
                // GetOneRecvPacket returns null.
                var packet = channel.Value.GetOneRecvPacket();
                while (packet != null)
                {
                    _RuleMgr.ReadPacket(_Handler, packet);
                    packet = channel.Value.GetOneRecvPacket();                    
                }

                // The queues are drained inside the per-channel loop, so events are raised after
                // the first channel is processed, and with no channels they stay queued; the lock
                // is taken again for each id dequeued.
                while (_QueConnectChannel.Count > 0)
                {
                    lock (_QueConnectChannel)
                    {
                        var ch = _QueConnectChannel.Dequeue();
                        if (ChannelConnected != null)
                        {
                            ChannelConnected(ch);
                        }
                    }
                }

                while (_QueDisConnectChannel.Count > 0)
                {
                    lock (_QueDisConnectChannel)
                    {
                        var ch = _QueDisConnectChannel.Dequeue();
                        if (ChannelDisConnected != null)
                        {
                            ChannelDisConnected(ch);
                        }
                    }
                }

                while (_QueConnectErrorChannel.Count > 0)
                {
                    lock (_QueConnectErrorChannel)
                    {
                        var ch = _QueConnectErrorChannel.Dequeue();
                        if (ChannelConnectedError != null)
                        {
                            ChannelConnectedError(ch);
                        }
                    }
                }

                while (_QueSocketClosedChannel.Count > 0)
                {
                    lock (_QueSocketClosedChannel)
                    {
                        var ch = _QueSocketClosedChannel.Dequeue();
                        if (ChannelSocketClosed != null)
                        {
                            ChannelSocketClosed(ch);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 关闭回收
        /// </summary>
        internal override void Shutdown()
        {
            // Unlike DestoryNetWorkChannel, this leaves the event queues as they are, so ids
            // queued by channels before shutdown can still be drained by a later Update.
            foreach (var channel in _NetWorkChannels)
            {
                var cl = channel.Value;
                cl.Shutdown();
                cl.ChannelConnected -= OnNetWorkChannelConnected;
                cl.ChannelDisConnected -= OnNetWorkChannelDisConnected;
                cl.ChannelConnectedError -= OnNetWorkChannelConnectedError;
                cl.ChannelClosed -= OnNetWorkChannelSocketClosed;
            }

            _NetWorkChannels.Clear();
        }

        /// <summary>
        /// Events from a socket close are raised at once here instead of waiting for the next
        /// Update; the drain also raises ids already queued by other channels.
        /// </summary>
        public void Close(byte id)
        {
            Debug.Log("NetWorkManager：Close");

	        NetWorkChannel channel = null;
	        if (_NetWorkChannels.TryGetValue(id, out channel) )
	        {
		        channel.OnClosed();
                while (_QueSocketClosedChannel.Count > 0)
                {
                    lock (_QueSocketClosedChannel)
                    {
                        var ch = _QueSocketClosedChannel.Dequeue();
                        if (ChannelSocketClosed != null)
                        {
                            ChannelSocketClosed(ch);
                        }
                    }
                }
            }
        }

        public bool IsClosed(byte id)
        {
            NetWorkChannel channel = null;
            // An unknown id reports false, the same result as a channel that exists but is still
            // open.
            return _NetWorkChannels.TryGetValue(id, out channel) && channel.IsClosed();
        }

        /// <summary>
        /// 网络channel连接成功时执行
        /// </summary>
        /// <param name="id"></param>
        void OnNetWorkChannelConnected(byte id)
        {
            // The lock serializes this enqueue with the dequeues in Update and Close.
            lock (_QueConnectChannel)
            {
                _QueConnectChannel.Enqueue(id);
            }
        }

        void OnNetWorkChannelDisConnected(byte id)
        {
            lock (_QueDisConnectChannel)
            {
                _QueDisConnectChannel.Enqueue(id);
            }
        }

        /// <summary>
        /// 网络channel连接失败
        /// </summary>
        /// <param name="id"></param>
        void OnNetWorkChannelConnectedError(byte id)
        {
            lock (_QueConnectErrorChannel)
            {
                _QueConnectErrorChannel.Enqueue(id);
            }
        }

        void OnNetWorkChannelSocketClosed(byte id)
        {
            lock (_QueSocketClosedChannel)
            {
                _QueSocketClosedChannel.Enqueue(id);
            }
        }
    }
}
