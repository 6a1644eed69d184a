using LuaInterface;

namespace JalbeRix
{
    /// <summary>
    /// 把下载事件交给Lua的处理table
    /// </summary>
    public class DownloadLuaHandler
    {
        private readonly LuaTable _Handler;

        public DownloadLuaHandler(LuaTable handle)
        {
            _Handler = handle;
        }

        public void OnDownloadStart(object sender, DownloadStartEventArgs e)
        {
            Call("OnDownloadStart", e.SerialId, e.DownloadPath, e.DownloadUri, e.CurrentLength);
        }

        public void OnDownloadUpdate(object sender, DownloadUpdateEventArgs e)
        {
            Call("OnDownloadUpdate", e.SerialId, e.DownloadPath, e.DownloadUri, e.CurrentLength);
        }

        public void OnDownloadSuccess(object sender, DownloadSuccessEventArgs e)
        {
            Call("OnDownloadSuccess", e.SerialId, e.DownloadPath, e.DownloadUri, e.CurrentLength);
        }

        public void OnDownloadFail(object sender, DownloadFailEventArgs e)
        {
            Call("OnDownloadFail", e.SerialId, e.DownloadPath, e.DownloadUri, e.ErrorMessage);
        }

        private void Call(string name, int serialId, string downloadPath, string downloadUri, object value)
        {
            LuaFunction func = _Handler.GetLuaFunction(name);
            if (func != null)
            {
                func.Call(_Handler, serialId, downloadPath, downloadUri, value);
                func.Dispose();
            }
        }
    }
}
