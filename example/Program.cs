using JalbeRix;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part, as Unity does it for a scene holding GameMgr: create its GameObject, play a
    /// few frames, stop. GameMgr runs Assets/StreamingAssets/Lua/Main.lua.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var go = new GameObject("GameMgr");
            go.AddComponent<GameMgr>();
            for (int i = 0; i < 3; i++)
            {
                EngineLoop.Frame(1f / 30);
            }
            Object.Destroy(go);
            return 0;
        }
    }
}
