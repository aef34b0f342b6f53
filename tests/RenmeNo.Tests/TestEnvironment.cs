using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenmeNo.ViewModels;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("RenmeNo.Tests.TestRun", "RenmeNo.Tests")]

namespace RenmeNo.Tests
{
    /// <summary>
    /// Runs before any test: gives the tests their own home and data folders, starts the API stand-in
    /// (stubs/VzanApi) on a free port of 127.0.0.1 and points the program's App.config at it.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static string Root { get; private set; }
        internal static string ApiUrl { get; private set; }

        /// <summary>
        /// The stand-in's build output (VzanApi.dll and data.json).
        /// </summary>
        internal static string ApiDirectory { get; private set; }

        private static readonly List<Process> s_Apis = new List<Process>();

        [ModuleInitializer]
        internal static void Init()
        {
            // A fresh GUID gives each run its own folder.
            Root = Path.Combine(Path.GetTempPath(), "renmeno-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.SetCurrentDirectory(Root);

            var repo = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test's bin folder to the folder holding the solution.
            while (!File.Exists(Path.Combine(repo.FullName, "RenmeNo.sln")))
            {
                repo = repo.Parent;
            }
            var configuration = typeof(TestEnvironment).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            ApiDirectory = Path.Combine(repo.FullName, "stubs", "VzanApi", "bin", configuration, "net10.0");
            ApiUrl = StartApi(ApiDirectory);

            var config = File.ReadAllText(Path.Combine(repo.FullName, "src", "RenmeNo", "App.config")).Replace("http://127.0.0.1:5080", ApiUrl);
            var configFile = Path.Combine(Root, "RenmeNo.Tests.dll.config");
            File.WriteAllText(configFile, config);
            // The module initializer runs before any test code, so the app reads this file rather
            // than the test assembly's own config.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile);

            // VMUserInfo's constructor sets its DispatcherTimer field, and WPF's WindowsBase can't be loaded here:
            // VMLocator is handed the user made without its constructor (which only sets display defaults).
            typeof(VMLocator).GetField("_vmUserInfo", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(VMUserInfo)));
        }

        /// <summary>
        /// Starts the API stand-in found in the folder on a free port; StopApis ends it with the test run. Returns its address.
        /// </summary>
        internal static string StartApi(string directory)
        {
            // Port 0 lets the OS pick a free port; the real address is read back from the "Now
            // listening on:" line.
            var api = Process.Start(new ProcessStartInfo("dotnet", "VzanApi.dll --urls http://127.0.0.1:0")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = directory,
            });
            lock (s_Apis)
            {
                s_Apis.Add(api);
            }
            string line;
            while ((line = api.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: "))
            {
            }
            api.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return line.Substring(line.IndexOf("http://", StringComparison.Ordinal)).Trim();
        }

        /// <summary>
        /// Ends every API stand-in that the tests started.
        /// </summary>
        internal static void StopApis()
        {
            lock (s_Apis)
            {
                s_Apis.ForEach(api => api.Kill(true));
                s_Apis.Clear();
            }
        }
    }

    /// <summary>
    /// xunit's own test framework, which at the end of the run also ends the API stand-ins that the tests started.
    /// </summary>
    public class TestRun : XunitTestFramework, IDisposable
    {
        public TestRun(IMessageSink messageSink) : base(messageSink)
        {
        }

        void IDisposable.Dispose()
        {
            TestEnvironment.StopApis();
            base.Dispose();
        }
    }
}
