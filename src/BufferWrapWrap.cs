/// <summary>
/// Exposes BufferWrap to Lua: Register declares the class with a New constructor and __tostring,
/// and _CreateBufferWrap answers New calls by pushing a fresh instance.
/// </summary>
public class BufferWrapWrap
{
	public static void Register(LuaInterface.LuaState L)
	{
		L.BeginClass(typeof(BufferWrap), typeof(System.Object));
		L.RegFunction("New", _CreateBufferWrap);
		L.RegFunction("__tostring", LuaInterface.ToLua.op_ToString);

		L.EndClass();
	}

	[LuaInterface.MonoPInvokeCallbackAttribute(typeof(LuaInterface.LuaCSFunction))]
	static int _CreateBufferWrap(System.IntPtr L)
	{
		try
		{
			int count = LuaInterface.LuaDLL.lua_gettop(L);

			// Only a call with no arguments builds an object; any other argument count raises a
			// Lua error.
			if (count == 0)
			{
				BufferWrap obj = new BufferWrap();
				LuaInterface.ToLua.PushObject(L, obj);
				return 1;
			}
			else
			{
				return LuaInterface.LuaDLL.luaL_throw(L, "invalid arguments to ctor method: BufferWrap.New");
			}
		}
		catch (System.Exception e)
		{
			return LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
	}
}
