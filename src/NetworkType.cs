namespace JalbeRix
{
    /// <summary>
    /// 网络类型。
    /// </summary>
    public enum NetworkType
    {
        Unknown,
        IPv4,
        IPv6,
    }
}
