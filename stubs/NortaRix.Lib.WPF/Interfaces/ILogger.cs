// 厂商库 NortaRix.Lib.WPF 的替代实现：日志接口 ILogger（由程序的 LoggerHelper 实现，LibHelper.Logger 转发）
using System;

namespace NortaRix.Lib.WPF.Interfaces
{
    public interface ILogger
    {
        void LogFatal(Exception ex, string title = "");

        void LogFatal(string error, string title = "");

        void LogInfo(string info, string title = "");
    }
}
