using System.Collections.Generic;

namespace JalbeRix
{
    /// <summary>
    /// 框架入口，管理所有模块。
    /// </summary>
    public static class JalbeRixEntry
    {
        private static readonly List<JalbeRixManager> _Managers = new List<JalbeRixManager>();

        /// <summary>
        /// 获取模块，第一次获取时创建。
        /// </summary>
        public static T GetManager<T>() where T : JalbeRixManager, new()
        {
            foreach (JalbeRixManager manager in _Managers)
            {
                if (manager.GetType() == typeof(T))
                {
                    return (T)manager;
                }
            }

            T created = new T();
            _Managers.Add(created);
            return created;
        }

        /// <summary>
        /// 轮询所有模块
        /// </summary>
        public static void Update(float elapseSeconds, float realElapseSeconds)
        {
            foreach (JalbeRixManager manager in _Managers.ToArray())
            {
                manager.Update(elapseSeconds, realElapseSeconds);
            }
        }

        /// <summary>
        /// 关闭并清理所有模块
        /// </summary>
        public static void Shutdown()
        {
            foreach (JalbeRixManager manager in _Managers.ToArray())
            {
                manager.Shutdown();
            }

            _Managers.Clear();
        }
    }
}
