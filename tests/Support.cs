using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the WMI data file and the driver cache in the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in update server on a free local port, reached through the proxy setting, with a
    /// data folder and a WMI data file of the test's own.
    /// </summary>
    public sealed class Ota : IDisposable
    {
        public readonly int Port;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gw-tests-" + Guid.NewGuid().ToString("N"));
        private readonly OtaServer.Program server;

        public Ota()
        {
            Directory.CreateDirectory(Dir);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new OtaServer.Program(Port, Dir);
            server.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("WMI_DATA", WmiPath);
            SetLocalMachine(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows 10 Pro");
        }

        public string WmiPath
        {
            get { return Path.Combine(Dir, "wmi.ini"); }
        }

        public void Write(string file, string json)
        {
            File.WriteAllText(Path.Combine(Dir, file), json.Replace('\'', '"'));
        }

        public static void SetLocalMachine(string path, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>Runs a program of the build, under Mono where the tests run on it.</summary>
        public string Run(string exe, string args)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : path, mono ? "\"" + path + "\" " + args : args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Port;
            info.EnvironmentVariables["WMI_DATA"] = WmiPath;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            server.Stop();
            WebRequest.DefaultWebProxy = null;
            Directory.Delete(Dir, true);
        }
    }
}
