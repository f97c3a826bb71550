using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TestSupport
{
    /// <summary>Starts the TechIDHost stand-in (stubs/TechIDHost) on a free loopback port.</summary>
    public sealed class StubHost : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string SampleData = Path.Combine(RepoRoot, "stubs", "TechIDHost", "data");
        public const string SampleClientGuid = "3f2b8c1e-5d4a-4e6f-9a7b-1c2d3e4f5a6b";
        public readonly string Address;
        readonly Process process;

        public StubHost() : this(null) { }

        /// <summary>Copies the sample data folder to target, for a test to change.</summary>
        public static string CopySampleData(string target)
        {
            foreach (string file in Directory.GetFiles(SampleData, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(SampleData.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        /// <summary>A stand-in that reads another data folder.</summary>
        public static StubHost WithData(string dataFolder, string moreArguments = "") => new StubHost(dataFolder, moreArguments);

        StubHost(string dataFolder, string moreArguments = "")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = "http://127.0.0.1:" + port + "/";
            string dll = Path.Combine(RepoRoot, "stubs", "TechIDHost", "bin", "Debug", "TechIDHost.Stub.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port} --data \"{dataFolder ?? SampleData}\" {moreArguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            for (int i = 0; i < 100; i++)
            {
                try { Get("management/time"); return; }
                catch (Exception e) when (e is WebException || e is System.Net.Http.HttpRequestException) { Thread.Sleep(200); }
            }
            Dispose();
            throw new Exception("TechIDHost stand-in did not start");
        }

        public string Get(string path)
        {
            using (var web = new WebClient()) return web.DownloadString(Address + path);
        }

        public string Post(string path, string body = "")
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return web.UploadString(Address + path, body);
            }
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch { }
        }

        static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new Exception("Security.sln not found above the test folder");
        }
    }
}
