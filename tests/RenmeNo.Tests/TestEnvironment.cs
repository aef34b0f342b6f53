using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenmeNo.ViewModels;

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

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "renmeno-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.SetCurrentDirectory(Root);

            var repo = new DirectoryInfo(AppContext.BaseDirectory);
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
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile);

            // VMUserInfo's constructor sets its DispatcherTimer field, and WPF's WindowsBase can't be loaded here:
            // VMLocator is handed the user made without its constructor (which only sets display defaults).
            typeof(VMLocator).GetField("_vmUserInfo", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(VMUserInfo)));
        }

        /// <summary>
        /// Starts the API stand-in found in the folder on a free port; it ends with the test run. Returns its address.
        /// </summary>
        internal static string StartApi(string directory)
        {
            var api = Process.Start(new ProcessStartInfo("dotnet", "VzanApi.dll --urls http://127.0.0.1:0")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = directory,
            });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => api.Kill(true);
            string line;
            while ((line = api.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: "))
            {
            }
            api.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return line.Substring(line.IndexOf("http://", StringComparison.Ordinal)).Trim();
        }
    }
}
