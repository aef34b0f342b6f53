// 厂商库 NortaRix.Lib.WPF 的替代实现：本机指纹 PCFingerHelper（机器名、用户名、CPU 与系统架构信息的 SHA256 摘要）
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NortaRix.Lib.WPF.Helpers
{
    public static class PCFingerHelper
    {
        /// <summary>
        /// 同一台机器、同一用户下结果不变（不含系统版本号，系统更新后不变）
        /// </summary>
        public static string GetFinger()
        {
            var facts = string.Join("|",
                Environment.MachineName,
                Environment.UserName,
                Environment.ProcessorCount,
                RuntimeInformation.OSArchitecture,
                Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(facts));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}
