// 厂商库 NortaRix.Lib.WPF 的替代实现：通用辅助 LibHelper（AES 加解密、路径与文件、URL、枚举描述、磁盘空间、日志转发；部分成员同时是扩展方法）
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using NortaRix.Lib.WPF.Interfaces;

namespace NortaRix.Lib.WPF.Helpers
{
    public static class LibHelper
    {
        /// <summary>
        /// 程序专属子文件夹名（CombineEnvironmentPath 使用）
        /// </summary>
        private const string AppFolderName = "NortaRixVideoDownloader";

        /// <summary>
        /// Windows 文件名中不允许的字符
        /// </summary>
        private static readonly char[] s_InvalidFileNameChars =
            "\"<>|:*?\\/".Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        private static readonly ConcurrentDictionary<Type, Dictionary<Enum, string>> s_EnumDescriptions =
            new ConcurrentDictionary<Type, Dictionary<Enum, string>>();

        /// <summary>
        /// 日志输出对象，由程序启动时设置（LoggerHelper.Instance）；未设置时不记录
        /// </summary>
        public static ILogger Logger { get; set; }

        /// <summary>
        /// 程序安装目录
        /// </summary>
        public static string BaseDirectory => AppContext.BaseDirectory;

        #region AES

        // 密钥取 SHA256(key)，IV 取 MD5(key)，密文为 Base64 文本

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            var bytes = Encoding.UTF8.GetBytes(key);
            aes.Key = SHA256.HashData(bytes);
            aes.IV = MD5.HashData(bytes);
            return aes;
        }

        public static string AESEncrypt(string input, string key)
        {
            using var aes = CreateAes(key);
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(input), aes.IV));
        }

        /// <summary>
        /// 输入不是本方法对应的密文时抛出异常（FormatException 或 CryptographicException）
        /// </summary>
        public static string AESDecrypt(string input, string key)
        {
            using var aes = CreateAes(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(input), aes.IV));
        }

        /// <summary>
        /// 加密 content 并写入已打开的流
        /// </summary>
        public static void AESEncryptFile(Stream fs, string content, string key)
        {
            var bytes = Encoding.UTF8.GetBytes(AESEncrypt(content, key));
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush();
        }

        /// <summary>
        /// 读取整个流并解密
        /// </summary>
        public static string AESDecryptFile(Stream fs, string key)
        {
            using var reader = new StreamReader(fs, Encoding.UTF8, false, 1024, true);
            return AESDecrypt(reader.ReadToEnd(), key);
        }

        #endregion

        #region 路径与文件

        /// <summary>
        /// 下载目录路径是否够短（不超过 180 个字符，留出文件名的长度）
        /// </summary>
        public static bool CheckDirectoryNameLength(string dir) => dir.Length <= 180;

        /// <summary>
        /// 特殊文件夹\NortaRixVideoDownloader\relPath，并创建其所在目录
        /// </summary>
        public static string CombineEnvironmentPath(Environment.SpecialFolder folder, string relPath)
        {
            var path = Path.Combine(Environment.GetFolderPath(folder), AppFolderName, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>
        /// 递归删除目录；目录已不存在返回 true，不抛异常
        /// </summary>
        public static bool DeleteDirectory(this string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch
            {
                // 删除失败时返回 false
            }
            return !Directory.Exists(dir);
        }

        /// <summary>
        /// 删除文件；文件已不存在返回 true，不抛异常
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // 删除失败时返回 false
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// 在资源管理器中打开文件所在目录并选中该文件
        /// </summary>
        public static void ExplorerFile(this string filePath)
        {
            Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
        }

        /// <summary>
        /// 目录下全部文件（含子目录）的总字节数
        /// </summary>
        public static long GetDirectoryLength(string dir) =>
            new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

        public static string GetFullPath(string file) => Path.Combine(BaseDirectory, file);

        /// <summary>
        /// 盘符（如 "C"）所在磁盘的可用字节数；非 Windows 系统取根目录 "/"
        /// </summary>
        public static long GetHardDiskFreeSpace(this string driveLetter) =>
            new DriveInfo(OperatingSystem.IsWindows() ? driveLetter + ":\\" : "/").AvailableFreeSpace;

        /// <summary>
        /// parent\name，已存在时依次改为 "name (1)"、"name (2)"…
        /// </summary>
        public static string GetUniqueDirectoryPath(string parent, string name)
        {
            var path = Path.Combine(parent, name);
            for (int i = 1; Directory.Exists(path) || File.Exists(path); i++)
            {
                path = Path.Combine(parent, $"{name} ({i})");
            }
            return path;
        }

        /// <summary>
        /// 文件已存在时依次改为 "名称 (1).扩展名"、"名称 (2).扩展名"…
        /// </summary>
        public static string GetUniqueFilePath(this string path)
        {
            var dir = Path.GetDirectoryName(path) ?? "";
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            var result = path;
            for (int i = 1; File.Exists(result) || Directory.Exists(result); i++)
            {
                result = Path.Combine(dir, $"{name} ({i}){ext}");
            }
            return result;
        }

        /// <summary>
        /// 是否为 "X:\…" 形式的本地路径
        /// </summary>
        public static bool IsDriveLetterPath(string path) =>
            path != null && path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');

        /// <summary>
        /// 去掉文件名中不允许的字符并截断到 max 个字符；null 返回 null
        /// </summary>
        public static string LimitFileName(this string name, int max)
        {
            if (name == null)
            {
                return null;
            }
            var result = string.Concat(name.Where(c => Array.IndexOf(s_InvalidFileNameChars, c) < 0));
            return result.Length > max ? result.Substring(0, max) : result;
        }

        /// <summary>
        /// 超过 max 个字符时截断并加省略号；null 返回 null
        /// </summary>
        public static string LimitString(string s, int max)
        {
            if (s == null || s.Length <= max)
            {
                return s;
            }
            return s.Substring(0, max) + "…";
        }

        /// <summary>
        /// 新的唯一标识（32 位十六进制，可用作目录名）
        /// </summary>
        public static string NewId() => Guid.NewGuid().ToString("N");

        #endregion

        #region URL

        /// <summary>
        /// 去掉查询串和片段后的地址（scheme://host/path）；null 返回 null
        /// </summary>
        public static string GetHost(string url)
        {
            if (url == null)
            {
                return null;
            }
            var index = url.IndexOfAny(new[] { '?', '#' });
            return index < 0 ? url : url.Substring(0, index);
        }

        /// <summary>
        /// 地址路径中的文件名（不含扩展名，已解码），不含查询串
        /// </summary>
        public static string GetFileNameWithoutExtensionFromUri(string uri) =>
            Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(new Uri(uri).AbsolutePath));

        /// <summary>
        /// 解析查询串为 键→解码后的值；没有查询串时返回 null
        /// </summary>
        public static IDictionary<string, string> GetUriRequests(string uriString)
        {
            var start = uriString?.IndexOf('?') ?? -1;
            if (start < 0)
            {
                return null;
            }
            var query = GetHost(uriString.Substring(start + 1));
            if (query.Length == 0)
            {
                return null;
            }
            var result = new Dictionary<string, string>();
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                result[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }

        /// <summary>
        /// 是否为格式正确的 http/https 绝对地址
        /// </summary>
        public static bool IsUrl(string s) =>
            Uri.TryCreate(s, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>
        /// pack://application:,,,/{程序集短名};component/{relPath}；assemblyName 可以是完整显示名（取第一个逗号前的部分）
        /// </summary>
        public static Uri MakePackUri(string relPath, string assemblyName)
        {
            // 没有加载 WPF 时 pack 协议未注册，按 WPF 的方式注册为通用协议
            if (!UriParser.IsKnownScheme("pack"))
            {
                try
                {
                    UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
                }
                catch (InvalidOperationException)
                {
                    // 其他线程已注册
                }
            }
            var name = assemblyName.Split(',')[0];
            return new Uri($"pack://application:,,,/{name};component/{relPath}", UriKind.Absolute);
        }

        #endregion

        #region 枚举描述

        /// <summary>
        /// 该枚举类型全部值的描述（[Description]，没有则为名称），结果会缓存
        /// </summary>
        public static IDictionary<Enum, string> GetAllEnumDes(Enum sample)
        {
            return s_EnumDescriptions.GetOrAdd(sample.GetType(), type =>
            {
                var result = new Dictionary<Enum, string>();
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    var value = (Enum)field.GetValue(null);
                    if (!result.ContainsKey(value))
                    {
                        result[value] = field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? field.Name;
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// 枚举值的 [Description] 文本，没有则为 ToString()
        /// </summary>
        public static string GetEnumDes(this Enum value) =>
            GetAllEnumDes(value).TryGetValue(value, out var des) ? des : value.ToString();

        #endregion

        #region 日志

        public static void LogFatal(this Exception ex, string title = "") => Logger?.LogFatal(ex, title);

        public static void LogInfo(string info, string title = "") => Logger?.LogInfo(info, title);

        #endregion

        /// <summary>
        /// 释放界面元素：可释放的对象调用 Dispose，界面元素清空 DataContext
        /// </summary>
        public static void Dispose(object obj)
        {
            (obj as IDisposable)?.Dispose();
            ClearDataContext(obj);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ClearDataContext(object obj)
        {
            if (obj is System.Windows.FrameworkElement element)
            {
                element.DataContext = null;
            }
        }

        /// <summary>
        /// 程序集版本：isDisplay 为 false 时为可被 System.Version 解析的完整版本号（如 1.0.0.0），为 true 时为显示用的 "v1.0.0"
        /// </summary>
        public static string GetAssemblyVersion(Assembly assembly, bool isDisplay = false)
        {
            var version = assembly.GetName().Version;
            return isDisplay ? "v" + version.ToString(3) : version.ToString();
        }
    }
}
