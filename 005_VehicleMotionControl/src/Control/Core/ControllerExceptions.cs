using System;

namespace VehicleMotionControl.Control.Core
{
    /// <summary>控制器错误基类。</summary>
    public class ControllerException : Exception
    {
        /// <summary>创建控制器错误。</summary>
        /// <param name="message">错误说明。</param>
        public ControllerException(string message) : base(message) { }

        /// <summary>创建控制器错误。</summary>
        /// <param name="message">错误说明。</param>
        /// <param name="innerException">保存当前异常原因的异常。</param>
        public ControllerException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>运动控制器没有可安全发布的控制命令。</summary>
    public class NoValidControlException : ControllerException
    {
        /// <summary>创建无有效控制异常。</summary>
        /// <param name="message">错误说明。</param>
        public NoValidControlException(string message) : base(message) { }

        /// <summary>创建无有效控制异常。</summary>
        /// <param name="message">错误说明。</param>
        /// <param name="innerException">保存当前异常原因的异常。</param>
        public NoValidControlException(string message, Exception innerException) : base(message, innerException) { }
    }
}
