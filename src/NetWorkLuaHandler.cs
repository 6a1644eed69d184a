using LuaInterface;

namespace JalbeRix
{
    /// <summary>
    /// 把网络事件和消息交给Lua的处理table
    /// </summary>
    public class NetWorkLuaHandler
    {
        private readonly NetWorkManager _NetWorkManager;
        private LuaTable _Handler;

        public NetWorkLuaHandler(NetWorkManager netWorkManager)
        {
            _NetWorkManager = netWorkManager;
        }

        public NetWorkLuaHandler BindHandler(LuaTable handle)
        {
            _Handler = handle;
            return this;
        }

        public void OnConnectEnd(byte id)
        {
            Call("OnConnectEnd", id);
        }

        public void OnDisConnect(byte id)
        {
            Call("OnDisConnect", id);
        }

        public void OnConnectedError(byte id)
        {
            Call("OnConnectedError", id);
        }

        public void OnSocketClosed(byte id)
        {
            Call("OnSocketClosed", id);
        }

        public void OnRecvPacket(ulong key, LuaTable table)
        {
            Call("OnRecvPacket", key, table);
        }

        /// <summary>
        /// 调用table中同名函数，table作为self；没有该函数时不调用
        /// </summary>
        private void Call(string name, params object[] args)
        {
            LuaFunction func = _Handler == null ? null : _Handler.GetLuaFunction(name);
            if (func != null)
            {
                object[] callArgs = new object[args.Length + 1];
                callArgs[0] = _Handler;
                args.CopyTo(callArgs, 1);
                func.Call(callArgs);
                func.Dispose();
            }
        }
    }
}
