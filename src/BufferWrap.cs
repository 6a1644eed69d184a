/// <summary>
/// 由 BufferWrapWrap 注册给 Lua 的类型，Lua 中以 BufferWrap.New() 创建。
/// </summary>
public class BufferWrap
{
}
