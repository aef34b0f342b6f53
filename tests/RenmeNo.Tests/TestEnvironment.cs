using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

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

        private static Process s_Api;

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
            var api = Path.Combine(repo.FullName, "stubs", "VzanApi", "bin", configuration, "net10.0", "VzanApi.dll");
            s_Api = Process.Start(new ProcessStartInfo("dotnet", $"\"{api}\" --urls http://127.0.0.1:0")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(api),
            });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => s_Api.Kill(true);
            string line;
            while ((line = s_Api.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: "))
            {
            }
            ApiUrl = line.Substring(line.IndexOf("http://", StringComparison.Ordinal)).Trim();
            s_Api.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

            var config = File.ReadAllText(Path.Combine(repo.FullName, "src", "RenmeNo", "App.config")).Replace("http://127.0.0.1:5080", ApiUrl);
            var configFile = Path.Combine(Root, "RenmeNo.Tests.dll.config");
            File.WriteAllText(configFile, config);
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile);
        }
    }
}
