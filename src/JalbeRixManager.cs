namespace JalbeRix
{
    /// <summary>
    /// 框架模块的基类，由 JalbeRixEntry 创建、轮询和关闭。
    /// </summary>
    public abstract class JalbeRixManager
    {
        /// <summary>
        /// 模块轮询
        /// </summary>
        /// <param name="elapseSeconds">逻辑流逝时间</param>
        /// <param name="realElapseSeconds">真实流逝时间</param>
        internal abstract void Update(float elapseSeconds, float realElapseSeconds);

        /// <summary>
        /// 关闭并清理模块
        /// </summary>
        internal abstract void Shutdown();
    }
}
