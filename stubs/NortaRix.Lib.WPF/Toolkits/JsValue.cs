// 厂商库 NortaRix.Lib.WPF 的替代实现：内嵌浏览器的 JS 互操作（JsValue、本地回调委托、IJsHandler、浏览器事件参数）。
// 这里没有真正的脚本引擎：es 句柄是指向本次调用参数数组的 GCHandle，绑定的函数由 WebBrowserControl 的登录表单调用。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace NortaRix.Lib.WPF.Toolkits
{
    /// <summary>页面 JS 可调用的本地函数</summary>
    public delegate long JsNativeFunction(IntPtr es, IntPtr param);

    /// <summary>执行脚本的入口</summary>
    public interface IJsHandler
    {
        JsValue RunJS(string script);
    }

    public class BrowserLoadedRoutedEventArgs : RoutedEventArgs
    {
        public BrowserLoadedRoutedEventArgs(RoutedEvent routedEvent, object source, IJsHandler jsHandler) : base(routedEvent, source)
        {
            JsHandler = jsHandler;
        }

        public IJsHandler JsHandler { get; }
    }

    public class DocumentReadyRoutedEventArgs : RoutedEventArgs
    {
        public DocumentReadyRoutedEventArgs(RoutedEvent routedEvent, object source, IJsHandler jsHandler) : base(routedEvent, source)
        {
            JsHandler = jsHandler;
        }

        public IJsHandler JsHandler { get; }
    }

    /// <summary>JS 值：这里只保存一个 .NET 值（字符串或数字），null 表示 undefined</summary>
    public class JsValue
    {
        // 全局绑定的函数（同时让委托不被回收）
        private static readonly Dictionary<string, JsNativeFunction> s_Functions = new Dictionary<string, JsNativeFunction>();

        internal static readonly JsValue Undefined = new JsValue(null);

        private readonly object m_Value;

        internal JsValue(object value)
        {
            m_Value = value;
        }

        public IntPtr JsExecState => IntPtr.Zero;

        public static void BindFunction(string name, JsNativeFunction fn, int argCount)
        {
            s_Functions[name] = fn;
        }

        public static JsValue Arg(IntPtr es, int index)
        {
            JsValue[] args = Args(es);
            return index < args.Length ? args[index] : Undefined;
        }

        public static int ArgCount(IntPtr es) => Args(es).Length;

        public static long UndefinedValue() => 0;

        public string ToString(IntPtr es) => m_Value?.ToString();

        public int ToInt32(IntPtr es) => Convert.ToInt32(m_Value);

        /// <summary>像页面 JS 那样调用已绑定的 window.name(...)；未绑定时什么也不做</summary>
        internal static void Call(string name, params JsValue[] args)
        {
            if (!s_Functions.TryGetValue(name, out JsNativeFunction fn)) return;
            GCHandle handle = GCHandle.Alloc(args);
            try
            {
                fn(GCHandle.ToIntPtr(handle), IntPtr.Zero);
            }
            finally
            {
                handle.Free();
            }
        }

        private static JsValue[] Args(IntPtr es) => (JsValue[])GCHandle.FromIntPtr(es).Target;
    }
}
