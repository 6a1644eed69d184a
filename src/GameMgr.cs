using System.IO;
using UnityEngine;

namespace JalbeRix
{
    /// <summary>
    /// 游戏入口，挂在场景的GameObject上，由Unity调用。
    /// </summary>
    public class GameMgr : MonoBehaviour
    {
        public static GameMgr Instance { get; private set; }

        /// <summary>
        /// Lua主脚本，相对于 Application.streamingAssetsPath
        /// </summary>
        public string LuaMainScript = "Lua/Main.lua";

        private LuaEngine _LuaEngine;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            _LuaEngine = new LuaEngine();
            _LuaEngine.Start(Path.Combine(Application.streamingAssetsPath, LuaMainScript));
        }

        private void Update()
        {
            JalbeRixEntry.Update(Time.deltaTime, Time.unscaledDeltaTime);
        }

        private void OnDestroy()
        {
            JalbeRixEntry.Shutdown();
            if (_LuaEngine != null)
            {
                _LuaEngine.Close();
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public LuaEngine GetLuaEngine()
        {
            return _LuaEngine;
        }
    }
}
