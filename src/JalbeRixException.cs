using System;

namespace JalbeRix
{
    /// <summary>
    /// 框架异常。
    /// </summary>
    public class JalbeRixException : Exception
    {
        public JalbeRixException(string message) : base(message)
        {
        }
    }
}
