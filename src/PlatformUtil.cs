/*
 * BindHandler makes sure a GameObject named after the package exists, reusing one already found in
 * the scene, and that it carries a PlatformLuaHandler, then points that handler at the given Lua
 * table; binding again replaces the table. Only the GameObjects this class created are recorded in
 * _Objects, so Shutdown destroys those and leaves found ones alone.
 */
using System.Collections.Generic;
using LuaInterface;
using UnityEngine;

namespace JalbeRix
{
    /// <summary>
    /// 平台事件：Android端以 UnitySendMessage(packageName, "OnPlatformMessage", message) 发给同名GameObject
    /// </summary>
    public class PlatformUtil : JalbeRixManager
    {
        private readonly List<GameObject> _Objects = new List<GameObject>();

        public PlatformLuaHandler BindHandler(LuaTable handle, string packageName)
        {
            GameObject go = GameObject.Find(packageName);
            if (go == null)
            {
                go = new GameObject(packageName);
                _Objects.Add(go);
            }

            PlatformLuaHandler handler = go.GetComponent<PlatformLuaHandler>();
            if (handler == null)
            {
                handler = go.AddComponent<PlatformLuaHandler>();
            }
            handler.Handler = handle;
            return handler;
        }

        internal override void Update(float elapseSeconds, float realElapseSeconds)
        {
        }

        internal override void Shutdown()
        {
            foreach (GameObject go in _Objects)
            {
                Object.Destroy(go);
            }
            _Objects.Clear();
        }
    }
}
