namespace JalbeRix
{
    /// <summary>
    /// 网络通道接口。
    /// </summary>
    public interface INetWorkChannel
    {
        /// <summary>
        /// 网络通道ID
        /// </summary>
        byte ChannelID { get; }

        /// <summary>
        /// 连接标记
        /// </summary>
        bool Connected { get; }
    }
}
