/*
 * Runs one asynchronous TCP client connection that exchanges length-prefixed packets. Connect
 * resolves the address and starts BeginConnect; on success ConnectCallback raises ChannelConnected
 * and starts a receive loop. That loop alternates between reading a fixed-size header and reading
 * the body length the header reports, queuing finished packets in _RecvPool for GetOneRecvPacket.
 * Outgoing packets wait in _SendPool until Update calls ProcessSend, which batches them into one
 * buffer that SendCallback drains before another batch may start. Socket callbacks run on I/O
 * threads, so both queues are locked, and each failure path ends in Close, which drops the socket
 * and pending sends.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;

namespace JalbeRix {

	public sealed class NetWorkChannel : INetWorkChannel, IDisposable {

		/// <summary>
		/// 连接成功回调
		/// </summary>
		/// <param name="id">连接者id</param>
		public delegate void OnConnected(byte id);

		/// <summary>
		/// 连接成功回调
		/// </summary>
		public OnConnected ChannelConnected;

		/// <summary>
		/// 断开连接回调
		/// </summary>
		/// <param name="id">连接者id</param>
		public delegate void OnDisConnected(byte id);

		/// <summary>
		/// 断开连接回调
		/// </summary>
		public OnDisConnected ChannelDisConnected;

        /// <summary>
        /// 连接失败回调
        /// </summary>
        /// <param name="id">连接者id</param>
        public delegate void OnConnectedError(byte id);

        /// <summary>
        /// 连接失败回调
        /// </summary>
        public OnConnectedError ChannelConnectedError;

        /// <summary>
        /// Socket关闭回调
        /// </summary>
        /// <param name="id">连接者id</param>
        public delegate void OnSocketClosed( byte id );
        /// <summary>
        /// Socket关闭回调
        /// </summary>
        public OnSocketClosed ChannelClosed;
          
		/// <summary>
		/// 网络通道所有者ID
		/// </summary>
		private readonly byte _ChannelID;

		/// <summary>
		/// 网络类型
		/// </summary>
		private NetworkType _NetworkType;

		/// <summary>
		/// _SendState.Stream holds the batch being sent, and a nonzero Length marks a send in
		/// progress; the Length of _ReceiveState.Stream is the byte count the current receive phase
		/// waits for.
		/// </summary>
		private readonly SendState _SendState;
		private readonly ConnectState _ConnectState;
		private readonly ReceiveState _ReceiveState;
		private NetWorkHelper _NetHelper;
		/// <summary>
		/// Both queues are locked on themselves when changed, because socket callbacks and the
		/// caller's thread both reach them.
		/// </summary>
		private Queue<NetWorkPacket> _SendPool;
		private Queue<NetWorkPacket> _RecvPool;
		/// <summary>
		/// Holds a packet whose header is parsed but whose body is still arriving. Null means the
		/// next completed read is a header, which is how ReceiveCallback chooses between
		/// ProcessHeader and ProcessPacket.
		/// </summary>
		private NetWorkPacket _TmpRecvPacket;
		private int _SendCount;
		private int _ReceiveCount;
		private bool _Disposed;
		/// <summary>
		/// True only from a successful EndConnect until the next Close. A socket already exists
		/// while the connect is pending, so Update, Send and IsClosed test this flag.
		/// </summary>
		private bool _Active;

		/// <summary>
		/// 构造方法
		/// </summary>
		/// <param name="id"></param>
		public NetWorkChannel(byte id) 
		{
			_ChannelID = id;
			_NetworkType = NetworkType.Unknown;
			_Socket = null;
			_SendCount = 0;
			_ReceiveCount = 0;
			_Disposed = false;
			_Active = false;
            _NetHelper = new NetWorkHelper();
			_SendState = new SendState();
			_ReceiveState = new ReceiveState();
            _SendPool = new Queue<NetWorkPacket>();
            _RecvPool = new Queue<NetWorkPacket>();
            _TmpRecvPacket = null;

			ChannelConnected = null;
			ChannelDisConnected = null;
		}

		/// <summary>
		/// 网络通道ID
		/// </summary>
		public byte ChannelID {
			get {
				return _ChannelID;
			}
		}

		private Socket _Socket;
		/// <summary>
		/// TCP客户端通道Socket实例
		/// </summary>
		public Socket Socket {
			get {
				return _Socket;
			}
		}

		/// <summary>
		/// 连接标记
		/// </summary>
		public bool Connected {
			get {
				// Socket.Connected reflects the last socket operation, so it can stay true after
				// the peer is gone until a send or receive fails.
				return (null != _Socket && _Socket.Connected);
			}
		}

		/// <summary>
		/// 网络类型
		/// </summary>
		public NetworkType NetworkType {
			get {
				return _NetworkType;
			}
		}

        /// <summary>
        /// 关闭TCP通道
        /// </summary>
        public void Shutdown()
        {
            Close();
        }

		/// <summary>
		/// 关闭TCP通道
		/// </summary>
		public void Close()
		{
			Debug.Log("NetWorkChannel：Close");

			// The lock stops a callback and the caller from closing at the same time. A null
			// socket returns at once, so repeated calls do nothing. Shutdown can throw on a socket
			// that never connected; that is ignored so the socket is still closed. Queued sends
			// are dropped, while packets already in _RecvPool stay there.
			lock(this)
			{
				if(_Socket == null)
					return;
				
				_Active = false;

                try
                {
                    _Socket.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                finally
                {
				    _Socket.Close();
				    _Socket = null;
                }
				_SendCount = 0;
				_ReceiveCount = 0;
				
				lock (_SendPool)
				{
					_SendPool.Clear();	
				}
			}
		}

		/// <summary>
		/// 连接断开
		/// </summary>
		private void DisConnected()
		{	
			// Closes before notifying, so handlers already see Connected and IsClosed reporting
			// the closed state; ConnectedError keeps the same order.
			Debug.Log("NetWorkChannel：DisConnected");
			Close();
			if(ChannelDisConnected != null)
				ChannelDisConnected(_ChannelID);
		}

        /// <summary>
        /// 连接失败
        /// </summary>
        private void ConnectedError()
        {
            Debug.Log("NetWorkChannel：ConnectedError");

            Close();
            if (ChannelConnectedError != null)
                ChannelConnectedError(_ChannelID);
        }

		/// <summary>
		/// Socket出错、关闭时候调用此方法。
		/// </summary>
		public void OnClosed()
		{
			Debug.Log("NetWorkChannel：OnClosed");
			
			// ChannelClosed fires before Close, so its handlers still see the socket set. Every
			// receive and send failure ends here.
			if (ChannelClosed != null)
            {
				ChannelClosed(_ChannelID);
            }

			Close();
		}

		/// <summary>
		/// 判断网络连接是否正常终止
		/// </summary>
		/// <returns>Socket关闭标记</returns>
        public bool IsClosed()
        {
            // Also true while a connect is pending, because _Active is set only after EndConnect
            // succeeds.
            return null == _Socket || !_Active;
        }

		/// <summary>
		/// 解析地址并连接
		/// </summary>
		public void Connect(string ipAddress,int port) 
		{
			// A literal IPv4 or IPv6 address skips DNS. Any other name is resolved synchronously
			// and the first returned address is used, whatever its family; a failed lookup or an
			// empty address list raises ChannelConnectedError.
			IPAddress ipa;
			if(IPAddress.TryParse(ipAddress, out ipa))
			{
				Connect(ipa, port);
				return;
			}
			
			try
			{
				IPAddress ipAda = Dns.GetHostEntry(ipAddress).AddressList[0];
				Connect(ipAda, port);
			}catch(Exception)
			{
				ConnectedError();
			}
		}

		public void Connect( IPAddress ipAddress,int port,object userdata )
		{
			// Reconnecting first closes the old socket, which also drops its queued sends.
			if (null != _Socket)
			{
				Close();
				_Socket = null;
			}

			// For any other address family, _NetworkType keeps its previous value.
			if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
			{
				_NetworkType = NetworkType.IPv4;
			} else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
			{
				_NetworkType = NetworkType.IPv6;
			}
            Debug.Log(ipAddress.ToString());
			_Socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

			// The send buffer starts empty, so ProcessSend sees the channel as idle. The receive
			// phase starts by expecting exactly one header of DEF_HEAD_LEN bytes.
			_SendState.Reset();
			_ReceiveState.Reset(NetWorkPacket.DEF_HEAD_LEN);

			try
			{
				// The socket travels in ConnectState so the callback completes the socket that
				// began this attempt, even if _Socket has been replaced since.
				_Socket.BeginConnect(ipAddress, port, new AsyncCallback(ConnectCallback), new ConnectState(_Socket, userdata));
			}
			catch
			{
				ConnectedError();
			}
		}

		#region private method ------------------------
		/// <summary>
		/// Pairs the connecting socket with the caller's object as the async state of BeginConnect;
		/// ConnectCallback reads only the socket.
		/// </summary>
		private sealed class ConnectState
		{
			private readonly Socket _Socket;
			private readonly object _UserData;

			public ConnectState(Socket socket, object userData)
			{
				_Socket = socket;
				_UserData = userData;
			}

			public Socket Socket
			{
				get
				{
					return _Socket;
				}
			}
			
			public object UserData
			{
				get
				{
					return _UserData;
				}
			}
		}

		/// <summary>
		/// Owns the receive buffer. Reset(tarLen) rewinds and sets Length to the exact byte count
		/// of the next phase, and the loop fills from Position up to Length. The stream is created
		/// with a capacity, so it grows if tarLen is larger, and Receive fetches the buffer afresh
		/// on each call.
		/// </summary>
		private sealed class ReceiveState : IDisposable
		{
			private MiMemStream _Stream;
			private bool _Disposed;

			public ReceiveState()
			{
				_Stream = new MiMemStream(NetWorkPacket.MAX_SOCKET_RAW_DATA_LEN);
				_Disposed = false;
			}

			public MiMemStream Stream
			{
				get
				{
					return _Stream;
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void Dispose(bool disposing)
			{
				if (_Disposed)
					return;
				if (disposing && _Stream != null)
				{
					_Stream.Dispose();
					_Stream = null;
				}
				_Disposed = true;
			}

			public void Reset(int tarLen)
			{
				_Stream.Position = 0;
				_Stream.SetLength(tarLen);
			}
		}

		/// <summary>
		/// Owns the outgoing batch; Reset empties it, and an empty stream is what lets ProcessSend
		/// start the next batch.
		/// </summary>
		private sealed class SendState : IDisposable
		{
			private MiMemStream _Stream;
			private bool _Disposed;

			public SendState()
			{
				_Stream = new MiMemStream(NetWorkPacket.MAX_SOCKET_RAW_DATA_LEN);
				_Disposed = false;
			}

			public MiMemStream Stream
			{
				get
				{
					return _Stream;
				}
			}

			public void Reset()
			{
				_Stream.Position = 0;
				_Stream.SetLength(0);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void Dispose(bool disposing)
			{
				if (_Disposed)
					return;
				if (disposing && _Stream != null)
				{
					_Stream.Dispose();
					_Stream = null;
				}
				_Disposed = true;
			}
		}
		
		/// <summary>
		/// 异步连接到服务器后回调
		/// </summary>
		/// <param name="ar"></param>
		private void ConnectCallback(IAsyncResult ar)
		{
			// Runs on a socket I/O thread, so ChannelConnected handlers run there too.
			// ObjectDisposedException means the socket was closed before the connect finished.
			// ConnectedError calls Close anyway, which does nothing once the socket is null.
			ConnectState connectState = (ConnectState)ar.AsyncState;
			try
			{
				connectState.Socket.EndConnect(ar);
			}
			catch(System.ObjectDisposedException)
            {
				ConnectedError();
				return;
			}
			catch (Exception)
			{
				_Active = false;
				Close();
				ConnectedError();
				return;
			}

			// Counters restart for each connection, and the receive loop starts only after the
			// connected handlers have returned.
			_Active = true;
			_SendCount = 0;
			_ReceiveCount = 0;
			
			if (ChannelConnected != null)
				ChannelConnected(_ChannelID);

			Receive();
		}
		
		/// <summary>
		/// 开始异步Receive，监听服务器返回消息
		/// </summary>
		private void Receive()
		{
			try
			{
				// Asks only for the bytes still missing in this phase: with Length 100 and
				// Position 40 it receives up to 60 bytes at buffer offset 40.
				_Socket.BeginReceive(_ReceiveState.Stream.GetBuffer(),(int)_ReceiveState.Stream.Position, (int)(_ReceiveState.Stream.Length - _ReceiveState.Stream.Position),SocketFlags.None,new AsyncCallback(ReceiveCallback),_Socket);
			}
			catch (Exception e)
			{
                Debug.Log("NetWorkChannel：Receive:Exception：" + e.ToString());
				OnClosed();
			}
		}
		
		/// <summary>
		/// 异步Receive后回调
		/// </summary>
		/// <param name="ar"></param>
		private void ReceiveCallback(IAsyncResult ar)
		{
			Socket socket = (Socket)ar.AsyncState;
			// The socket comes from the async state, not from _Socket; once it reports
			// disconnected the loop stops without raising any event.
			if(socket.Connected  == false)
			{
				return;
			}

			int iByteRecv = 0;
			try
			{
				iByteRecv = socket.EndReceive(ar);
			}
			catch (Exception e)
			{
                Debug.Log("NetWorkChannel：ReceiveCallback:Exception：" + e.ToString());

				OnClosed();
				return;
			}

			// Zero bytes means the peer closed the connection in an orderly way.
			if (iByteRecv <= 0)
			{
                Debug.Log("NetWorkChannel：ReceiveCallback:iByteRecv <= 0");
                OnClosed();
				return;
			}

			// A partial read advances Position and asks for the rest: a phase of 100 bytes
			// arriving as 70 and then 30 completes on the second callback.
			_ReceiveState.Stream.Position += iByteRecv;
			if (_ReceiveState.Stream.Position < _ReceiveState.Stream.Length)
			{
				Receive();
				return;
			}

			_ReceiveCount++;
            // Rewinds so the parser reads the completed phase from offset 0.
            _ReceiveState.Stream.Position = 0;

			bool isActive = false;
            if (_TmpRecvPacket == null)
            {
                isActive = ProcessHeader();
            }
            else
            {
                isActive = ProcessPacket();
            }
            // False means OnClosed has already run, so no further receive is started.
            if (isActive)
            {
                Receive();
                return;
            }
			
			return;
		}
		
		/// <summary>
		/// 异步连接
		/// </summary>
		public void Connect(IPAddress ipaddress, int port)
		{
			Connect(ipaddress,port,null);
		}
		#endregion ------------------------------------
		#region IDispose ------------------------------
		/// <summary>
		/// 析构
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// 析构
		/// </summary>
		/// <param name="disposing">是否手动调用</param>
		private void Dispose(bool disposing)
		{
			// Closes the connection before releasing both buffers; a second call does nothing.
			if(_Disposed)
				return;
			
			if (disposing)
			{
				Close();
				_SendState.Dispose();
				_ReceiveState.Dispose();
			}
			_Disposed = true;
		}
		#endregion -------------------------------------
		#region network send and receive-----------------

        /// <summary>
        /// 帧数据更新
        /// </summary>
        public void Update()
        {
            // if no active continue
            if (_Socket == null || !_Active)
                return;

            // Sending happens only here, so a packet passed to Send goes out on a later Update;
            // channels without a socket or not yet active skip it.
            ProcessSend();
        }

		/// <summary>
		/// 发送数据包
		/// </summary>
		/// <param name="packet"></param>
        public void Send(NetWorkPacket packet)
        {
			// Only enqueues, and ProcessSend serializes later. A socket that exists but is not
			// active goes through OnClosed and raises ChannelClosed.
			if (_Socket == null)
			{
				Debug.Log("You must connect first");
				return;
			}

			if (!_Active)
			{
				Debug.Log("Socket is not active");
				OnClosed();
				return;
			}

            if (packet == null)
            {
                Debug.LogError("Send packet null");
                return;
            }
			lock (_SendPool)
			{
                _SendPool.Enqueue(packet);	
			}
        }

		/// <summary>
		/// 开始异步发送
		/// </summary>
		public void Send()
		{
			// Sends the unsent part of the batch, from Position to Length; SendCallback calls it
			// again until the whole batch is out.
			try
			{
				_Socket.BeginSend(_SendState.Stream.GetBuffer(), (int)_SendState.Stream.Position, (int)(_SendState.Stream.Length - _SendState.Stream.Position), SocketFlags.None, new AsyncCallback(SendCallback), _Socket);
			}
			catch (Exception e)
			{
				Debug.Log("NetWorkChannel：Send:Exception:" + e.ToString());
                OnClosed();
			}
		}
		
		/// <summary>
		/// 异步发送后回调
		/// </summary>
		/// <param name="ar"></param>
		public void SendCallback(IAsyncResult ar) 
		{
			Socket socket = (Socket)ar.AsyncState;
			if(!socket.Connected)
			{
				Debug.Log("NetWorkChannel：SendCallback:socket.Connected = false");
                OnClosed();
				return;
			}
			
			int iByteSend = 0;
			try
			{
				iByteSend = socket.EndSend(ar);
			}
			catch (Exception e)
			{
				Debug.Log("NetWorkChannel：SendCallback:Exception:" + e.ToString());
                OnClosed();
                return;
            }

			// Partial sends continue: a 300-byte batch sent as 200 and then 100 bytes takes two
			// callbacks, and only after the second does Reset bring Length back to 0, letting
			// ProcessSend start the next batch.
			_SendState.Stream.Position += iByteSend;
			if (_SendState.Stream.Position < _SendState.Stream.Length)
			{
				Send();
				return;
			}
			
			_SendState.Reset();
		}

        /// <summary>
        /// 处理发送包队列
        /// </summary>
        public void ProcessSend()
        {
            // Only one batch is in flight at a time, since a nonzero Length means SendCallback has
            // not finished. Every queued packet is appended with its own length prefix, and one
            // that fails to serialize is skipped. Rewinding to 0 makes Send start at the first
            // byte.
            if (_SendState.Stream.Length > 0 || _SendPool.Count <= 0)
                return;

            while (_SendPool.Count > 0)
            {
                NetWorkPacket packet = null;

                lock (_SendPool)
                {
                    packet = _SendPool.Dequeue();
                }

                if (!_NetHelper.Serialize(packet, _SendState.Stream))
                {
                    Debug.LogError("Send Packet Serialize Error");
                    continue;
                }
            }
            _SendState.Stream.Position = 0;
            Send();
        }

        /// <summary>
        /// 处理包头
        /// </summary>
        public bool ProcessHeader()
        {
            // DeserializeHeader returns the body bytes still to come. A negative count means a
            // malformed header and closes the channel. Zero means a header-only packet, which is
            // queued at once, and the next phase is another header. A positive count keeps the
            // packet in _TmpRecvPacket and sizes the next phase to exactly that many bytes, so the
            // next completed read goes to ProcessPacket.
            _TmpRecvPacket = new NetWorkPacket();
            int nLeft = _NetHelper.DeserializeHeader(_TmpRecvPacket, _ReceiveState.Stream);
            if (nLeft < 0)
            {
                Debug.LogError("Recv process head error!");
                _TmpRecvPacket = null;
                OnClosed();
                return false;
            }
            else if (nLeft == 0)
            {
                lock (_RecvPool)
                {
                    _RecvPool.Enqueue(_TmpRecvPacket);
                }
                _TmpRecvPacket = null;
                _ReceiveState.Reset(NetWorkPacket.DEF_HEAD_LEN);
            }
            else
            {
                _ReceiveState.Reset(nLeft);
            }
            return true;
        }

        /// <summary>
        /// 处理数据区
        /// </summary>
        public bool ProcessPacket()
        {
            // Runs once the body is complete. A failed decode closes the channel; otherwise the
            // packet is queued and the next phase expects a header again.
            if (!_NetHelper.DeserializePacket(_TmpRecvPacket, _ReceiveState.Stream))
            {
                Debug.LogError("Recv process packet error!");
                _TmpRecvPacket = null;
                OnClosed();
                return false;
            }
            lock (_RecvPool)
            {
                _RecvPool.Enqueue(_TmpRecvPacket);
            }
            _TmpRecvPacket = null;
            _ReceiveState.Reset(NetWorkPacket.DEF_HEAD_LEN);
            return true;
        }


        /// <summary>
        /// 获取一个数据包
        /// </summary>
        /// <returns>如果没有返回空</returns>
        public NetWorkPacket GetOneRecvPacket()
        {
            // Returns packets in arrival order, or null when none are waiting.
            if (_RecvPool.Count <= 0)
            {
                return null;
            }
            NetWorkPacket packet = null;
            lock (_RecvPool)
            {
                packet = _RecvPool.Dequeue();
            }
            return packet;
        }
		#endregion

		#region test
		/// <summary>
		/// Builds a packet with three head parameters and a body of fixed-width fields, then queues
		/// it. Each WriteSTChars call writes 2 * len bytes whatever its text, so field offsets are
		/// the same for any values.
		/// </summary>
		public void TestSend()
		{
			NetWorkPacket packet = new NetWorkPacket();
			MiMemStream stream = packet.Stream;
			packet.Head.AddParam( 1 );
			packet.Head.AddParam( 0 );
			packet.Head.AddParam( 10 );

			stream.WriteUChar( 1 );
			stream.WriteSTChars( "17000000000", 32);	// 账号
			stream.WriteSTChars( GameLuaWrappers.EncryptWithMD5("123456"), 33);	// 密码
			stream.WriteInt32( 0 );
			stream.WriteUChar( 0 );
			stream.WriteSTChars( "test", 64);
			stream.WriteSTChars( "Microsoft Windows 7", 32);
			stream.WriteSTChars( "00-CF-E0-34-39-D6-D6", 32);
			stream.WriteSTChars( "3S3ZBNK0113503A", 64);
			stream.WriteSTChars( "00000000", 64);
			stream.WriteSTChars( "BFEBFBFF000306C3", 32);
			stream.WriteInt32( 0 );
			stream.WriteSTChars( "", 32);	// 渠道
			stream.WriteSTChars( "", 24 );	// 安装包ID
			stream.WriteSTChars( "1.1.0", 64);
			stream.WriteUChar( 0 );

			Send(packet);
        }
		
		#endregion	
	}

}
