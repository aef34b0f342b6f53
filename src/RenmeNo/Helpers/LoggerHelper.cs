/*
 * Singleton logger that sets up NLog from a config file copied into the common documents folder.
 * It writes fatal and info entries carrying the title, the assembly version and the current user
 * UID. The constructor starts Init on a background task, so calls that arrive before setup
 * finishes are dropped while m_Logger is still null. Any setup failure is swallowed, which also
 * leaves logging off.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NLog;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Interfaces;
using RenmeNo.ViewModels;

namespace RenmeNo.Helpers
{
    public class LoggerHelper : NortaRix.Lib.WPF.Interfaces.ILogger
    {
        /// <summary>
        /// Private, so m_Instance is the only instance. The task returned by Init is not awaited.
        /// </summary>
        private LoggerHelper()
        {
            m_VersionCode = LibHelper.GetAssemblyVersion(Assembly.GetExecutingAssembly());
            Init();
        }


        private static Logger m_Logger         = null;
        /// <summary>
        /// Set before the background work starts, so a second Init returns at once even if the
        /// first attempt failed.
        /// </summary>
        private static bool   m_IsInited       = false;
        /// <summary>
        /// Counts fatal entries for the whole process. It is updated with Interlocked because
        /// callers may be on any thread.
        /// </summary>
        private static int    m_FatalLogCount  = 0;
        private static readonly LoggerHelper m_Instance = new LoggerHelper();
        private string m_VersionCode;

        internal static LoggerHelper Instance
        {
            get => m_Instance;
        }

        private Task Init()
        {
            if(m_IsInited)
                return Task.CompletedTask;

            m_IsInited = true;

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    //NLog默认配置文件
                    var nLogDefaultConfigFilePath = Path.Combine(LibHelper.BaseDirectory, "NLog.config");
                    // Without the bundled NLog.config beside the application, setup stops and
                    // logging stays off.
                    if(!File.Exists(nLogDefaultConfigFilePath))
                        return;

                    //config文件所在路径
                    var nLogConfigFilePath = LibHelper.CombineEnvironmentPath(Environment.SpecialFolder.CommonDocuments, "NLog.config");
                    //保证文件夹路径存在
                    Directory.CreateDirectory(Path.GetDirectoryName(nLogConfigFilePath));

                    // An existing copy is kept, so edits to it survive restarts; the bundled file
                    // only seeds it.
                    if(!File.Exists(nLogConfigFilePath))
                    {
                        File.Copy(nLogDefaultConfigFilePath, nLogConfigFilePath, true);
                    }

                    var fileAttributes = File.GetAttributes(nLogConfigFilePath);
                    //去掉只读属性
                    File.SetAttributes(nLogConfigFilePath, fileAttributes & (~FileAttributes.ReadOnly) & (~FileAttributes.Hidden));

                    //设置目录正确
                    var logFilePath = Path.Combine(Path.GetDirectoryName(nLogConfigFilePath), "Logs");

                    //日志文件大于10M就删除
                    if(Directory.Exists(logFilePath) && LibHelper.GetDirectoryLength(logFilePath) >= 10 * 1024 * 1024)
                    {
                        LibHelper.DeleteDirectory(logFilePath);
                    }

                    var nLogConfigXDocument = XDocument.Load(nLogConfigFilePath);
                    // Elements must be looked up in the NLog XML namespace; a plain "variable"
                    // name would match nothing.
                    var xName               = XName.Get("variable", "http://www.nlog-project.org/schemas/NLog.xsd");
                    var elements            = nLogConfigXDocument.Root.Elements(xName);
                    var element             = elements.FirstOrDefault(w => w.Attribute("name")?.Value == "logDirectory");
                    if(element == null)
                        return;

                    //重新设置路径
                    var path = Path.Combine(logFilePath);
                    // The file is rewritten only when logDirectory differs, ignoring case, from
                    // the Logs folder beside the config.
                    if(!string.Equals(path, element.Attribute("value").Value, StringComparison.OrdinalIgnoreCase))
                    {
                        element.Attribute("value").Value = path;
                        nLogConfigXDocument.Save(nLogConfigFilePath);
                    }
                    LogManager.LoadConfiguration(nLogConfigFilePath);
                    m_Logger = LogManager.GetCurrentClassLogger();
                }
                catch(Exception)
                {
                    // ignored
                }
            });
        }


        public void LogFatal(Exception ex, string title = "")
        {
            if(ex == null)
                return;

            LogFatal(ex.ToString(), title);
        }

        public void LogFatal(string error, string title = "")
        {
            // After 200 fatal entries, further ones are dropped for the rest of the process,
            // although the counter still grows on every call.
            if(Interlocked.Add(ref m_FatalLogCount, 1) > 200)
                return;

            // error must not be null, because its Length sizes the builder.
            var builder = new StringBuilder(error.Length + 200);
            builder.AppendLine(title);
            builder.AppendLine("程序版本：" + m_VersionCode);
            // VMLocator.VMUserInfo is read on every call, so it must be available before logging.
            builder.AppendLine("UID：" + VMLocator.VMUserInfo.UID);
            builder.AppendLine(error);

            m_Logger?.Fatal(builder.ToString());
            builder.Clear();
        }

        public void LogInfo(string info, string title = "")
        {
            if(string.IsNullOrWhiteSpace(info))
                return;

            var builder = new StringBuilder(info.Length + 200);
            builder.AppendLine(title);
            builder.AppendLine("程序版本：" + m_VersionCode);
            builder.AppendLine("UID：" + VMLocator.VMUserInfo.UID);
            builder.AppendLine(info);

            m_Logger?.Info(builder.ToString());
            builder.Clear();
        }
    }
}
