// Stand-in for tolua#'s ToLua and LuaDLL: moving values between C# and the Lua stack.
using System;
using System.Runtime.InteropServices;
using KeraLua;

namespace LuaInterface
{
    public static class ToLua
    {
        internal const string ObjectMeta = "tolua_object";
        internal const string ErrorMarker = "tolua_marker";
        internal static readonly KeraLua.LuaFunction Collect = Gc;

        internal static string ClassKey(Type t)
        {
            return "tolua_class:" + t.FullName;
        }

        /// <summary>
        /// Pushes obj as a userdata whose metatable is the class table of its type (or of its
        /// nearest registered base type).
        /// </summary>
        public static void PushObject(IntPtr L, object obj)
        {
            Lua lua = Lua.FromIntPtr(L);
            if (obj == null)
            {
                lua.PushNil();
                return;
            }
            // Unlike tolua#, which reuses one userdata per live object, each push here makes a new
            // userdata and GCHandle, so pushing the same object twice gives two values that differ
            // under Lua's ==.
            IntPtr block = lua.NewUserData(IntPtr.Size);
            Marshal.WriteIntPtr(block, GCHandle.ToIntPtr(GCHandle.Alloc(obj)));
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                if (lua.GetField(LuaRegistry.Index, ClassKey(t)) == LuaType.Table)
                {
                    lua.SetMetaTable(-2);
                    return;
                }
                lua.Pop(1);
            }
            lua.GetField(LuaRegistry.Index, ObjectMeta);
            lua.SetMetaTable(-2);
        }

        [MonoPInvokeCallback(typeof(LuaCSFunction))]
        public static int op_ToString(IntPtr L)
        {
            Lua lua = Lua.FromIntPtr(L);
            object obj = ToObject(lua, 1);
            lua.PushString(obj == null ? "nil" : obj.ToString());
            return 1;
        }

        internal static void Push(LuaState state, object value)
        {
            Lua L = state.L;
            switch (Convert.GetTypeCode(value))
            {
                case TypeCode.Empty:
                    L.PushNil();
                    return;
                case TypeCode.Boolean:
                    L.PushBoolean((bool)value);
                    return;
                case TypeCode.String:
                    L.PushString((string)value);
                    return;
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
                    L.PushInteger(Convert.ToInt64(value));
                    return;
                case TypeCode.UInt64:
                    L.PushInteger(unchecked((long)(ulong)value));
                    return;
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    L.PushNumber(Convert.ToDouble(value));
                    return;
            }
            var reference = value as LuaBaseRef;
            if (reference != null)
            {
                reference.Push();
            }
            else
            {
                PushObject(L.Handle, value);
            }
        }

        internal static object ToVarObject(LuaState state, int index)
        {
            Lua L = state.L;
            switch (L.Type(index))
            {
                case LuaType.Boolean:
                    return L.ToBoolean(index);
                case LuaType.Number:
                    return L.IsInteger(index) ? (object)L.ToInteger(index) : L.ToNumber(index);
                case LuaType.String:
                    return L.ToString(index, false);
                case LuaType.Table:
                    L.PushCopy(index);
                    return new LuaTable(state, L.Ref(LuaRegistry.Index));
                case LuaType.Function:
                    L.PushCopy(index);
                    return new LuaFunction(state, L.Ref(LuaRegistry.Index));
                case LuaType.UserData:
                    return ToObject(L, index);
            }
            return null;
        }

        /// <summary>The C# object of a userdata that PushObject made, else null.</summary>
        private static object ToObject(Lua L, int index)
        {
            if (!L.IsUserData(index) || L.IsLightUserData(index) || L.GetMetaField(index, "__tolua") == LuaType.Nil)
            {
                return null;
            }
            L.Pop(1);
            return GCHandle.FromIntPtr(Marshal.ReadIntPtr(L.ToUserData(index))).Target;
        }

        private static int Gc(IntPtr L)
        {
            GCHandle.FromIntPtr(Marshal.ReadIntPtr(Lua.FromIntPtr(L).ToUserData(1))).Free();
            return 0;
        }
    }

    public static class LuaDLL
    {
        public static int lua_gettop(IntPtr L)
        {
            return Lua.FromIntPtr(L).GetTop();
        }

        /// <summary>Returns the error marker and message; the Lua wrapper raises the error.</summary>
        public static int luaL_throw(IntPtr L, string message)
        {
            Lua lua = Lua.FromIntPtr(L);
            lua.GetField(LuaRegistry.Index, ToLua.ErrorMarker);
            lua.PushString(message);
            return 2;
        }

        public static int toluaL_exception(IntPtr L, Exception e)
        {
            return luaL_throw(L, e.Message);
        }
    }
}
