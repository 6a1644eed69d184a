/*
 * Passes each platform message to the Lua table's OnPlatformMessage, with the table as self;
 * without a table or that function, the message is dropped.
 */
using LuaInterface;
using UnityEngine;

namespace JalbeRix
{
    /// <summary>
    /// 接收平台消息，交给Lua的处理table
    /// </summary>
    public class PlatformLuaHandler : MonoBehaviour
    {
        public LuaTable Handler { get; set; }

        public void OnPlatformMessage(string message)
        {
            LuaFunction func = Handler == null ? null : Handler.GetLuaFunction("OnPlatformMessage");
            if (func != null)
            {
                func.Call(Handler, message);
                func.Dispose();
            }
        }
    }
}
