using System.IO;
using LuaInterface;

namespace JalbeRix
{
    /// <summary>
    /// Lua虚拟机，注册C#类型并运行主脚本。
    /// </summary>
    public class LuaEngine
    {
        private LuaState _LuaState;
        /// <summary>
        /// 启动时读取的主脚本，重启时不重新读取文件
        /// </summary>
        private string _MainScript;
        private string _MainScriptName;

        public LuaState LuaState
        {
            get { return _LuaState; }
        }

        /// <summary>
        /// 读取主脚本并运行
        /// </summary>
        public void Start(string mainScriptPath)
        {
            _MainScript = File.ReadAllText(mainScriptPath);
            _MainScriptName = Path.GetFileName(mainScriptPath);
            Run();
        }

        /// <summary>
        /// 关闭所有模块和当前LuaState，在新的LuaState中运行已读取的主脚本
        /// </summary>
        public void ClearAndReStart()
        {
            JalbeRixEntry.Shutdown();
            Close();
            Run();
        }

        public void Close()
        {
            if (_LuaState != null)
            {
                _LuaState.Dispose();
                _LuaState = null;
            }
        }

        private void Run()
        {
            _LuaState = new LuaState();
            BufferWrapWrap.Register(_LuaState);
            _LuaState.DoString(_MainScript, _MainScriptName);
        }
    }
}
