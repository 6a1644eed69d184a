// Stand-in for tolua#'s LuaState, on KeraLua's real Lua 5.4. A C# function never raises a Lua
// error itself (.NET cannot longjmp across managed frames): it returns a marker and the message,
// and the small Lua wrapper that RegFunction puts around it raises the error.
using System;
using System.Collections.Generic;
using System.Text;
using KeraLua;

namespace LuaInterface
{
    public delegate int LuaCSFunction(IntPtr L);

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }

    public class LuaException : Exception
    {
        public LuaException(string message) : base(message)
        {
        }
    }

    public class LuaState : IDisposable
    {
        private const string Prelude = @"
local log = ...
print = function(...)
  local t = table.pack(...)
  for i = 1, t.n do t[i] = tostring(t[i]) end
  log(table.concat(t, '\t'))
end
local marker, pack, unpack, err = {}, table.pack, table.unpack, error
return marker, function(f)
  return function(...)
    local r = pack(f(...))
    if r[1] == marker then err(r[2], 0) end
    return unpack(r, 1, r.n)
  end
end";

        /// <summary>Every delegate handed to Lua, kept alive as long as the state.</summary>
        private readonly List<KeraLua.LuaFunction> _Functions = new List<KeraLua.LuaFunction>();
        private string _ClassName;

        public LuaState()
        {
            L = new Lua();
            L.Encoding = Encoding.UTF8;
            L.NewTable();
            L.PushCFunction(ToLua.Collect);
            L.SetField(-2, "__gc");
            L.PushBoolean(true);
            L.SetField(-2, "__tolua");
            L.SetField((int)LuaRegistry.Index, ToLua.ObjectMeta);
            Check(L.LoadString(Prelude, "tolua"));
            L.PushCFunction(Keep(Print));
            Check(L.PCall(1, 2, 0));
            L.SetField((int)LuaRegistry.Index, "tolua_wrap");
            L.SetField((int)LuaRegistry.Index, ToLua.ErrorMarker);
        }

        internal Lua L { get; private set; }

        internal bool IsDisposed { get; private set; }

        public void DoString(string chunk, string chunkName = "LuaState.DoString")
        {
            Check(L.LoadString(chunk, chunkName));
            Check(L.PCall(0, 0, 0));
        }

        /// <summary>The global table of that name, or null.</summary>
        public LuaTable GetTable(string fullPath)
        {
            if (L.GetGlobal(fullPath) != LuaType.Table)
            {
                L.Pop(1);
                return null;
            }
            return new LuaTable(this, L.Ref(LuaRegistry.Index));
        }

        public LuaTable NewTable()
        {
            L.NewTable();
            return new LuaTable(this, L.Ref(LuaRegistry.Index));
        }

        /// <summary>
        /// Starts a global table named type.Name, which is also the metatable of the objects of
        /// that type that ToLua.PushObject pushes.
        /// </summary>
        public void BeginClass(Type t, Type baseType)
        {
            _ClassName = t.Name;
            L.NewTable();
            L.PushCopy(-1);
            L.SetField(-2, "__index");
            L.PushCFunction(ToLua.Collect);
            L.SetField(-2, "__gc");
            L.PushBoolean(true);
            L.SetField(-2, "__tolua");
            L.PushCopy(-1);
            L.SetField((int)LuaRegistry.Index, ToLua.ClassKey(t));
        }

        public void RegFunction(string name, LuaCSFunction func)
        {
            KeraLua.LuaFunction function = Keep(state =>
            {
                try
                {
                    return func(state);
                }
                catch (Exception e)
                {
                    return LuaDLL.toluaL_exception(state, e);
                }
            });
            L.GetField(LuaRegistry.Index, "tolua_wrap");
            L.PushCFunction(function);
            Check(L.PCall(1, 1, 0));
            L.SetField(-2, name);
        }

        public void EndClass()
        {
            L.SetGlobal(_ClassName);
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                L.Close();
            }
        }

        /// <summary>Pops the error message and throws it when status is not OK.</summary>
        internal void Check(LuaStatus status)
        {
            if (status != LuaStatus.OK)
            {
                string message = L.ToString(-1, false);
                L.Pop(1);
                throw new LuaException(message);
            }
        }

        private KeraLua.LuaFunction Keep(KeraLua.LuaFunction function)
        {
            _Functions.Add(function);
            return function;
        }

        private static int Print(IntPtr state)
        {
            UnityEngine.Debug.Log(Lua.FromIntPtr(state).ToString(1, false));
            return 0;
        }
    }
}
