using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AlveVel.Models;
using ExamClient;
using Xunit;

namespace MOSMindExamClient.Tests
{
    /// <summary>
    /// Starts the stub exam server on a free loopback port and points the client at it, as the
    /// README's commands do. TokenStore, ServiceLocator and ApiClient are static, so every test
    /// runs in this one collection.
    /// </summary>
    public sealed class ExamServerFixture : IDisposable
    {
        public const string PracticeToken = "sample-practice-token";
        public const string ExamToken = "sample-exam-token";

        private readonly Process _server;

        public ExamServerFixture()
        {
            string baseUrl = $"http://127.0.0.1:{FreePort()}/";

            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MOSMindExamClient.slnx")))
                root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
            string configuration = typeof(ExamServerFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
            string serverDll = Path.Combine(root, "stubs", "ExamServer", "bin", configuration, "net10.0", "ExamServer.dll");

            var start = new ProcessStartInfo("dotnet") { ArgumentList = { serverDll, "--urls", baseUrl } };
            start.Environment["Logging__LogLevel__Default"] = "Warning";
            _server = Process.Start(start)!;
            WaitUntilListening(baseUrl);

            Environment.SetEnvironmentVariable("EXAM_API_URL", baseUrl);
            ApiClient.CreateClient();
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitUntilListening(string baseUrl)
        {
            using var probe = new HttpClient();
            for (int attempt = 0; attempt < 120; attempt++)
            {
                try
                {
                    probe.GetAsync(baseUrl).GetAwaiter().GetResult();
                    return;
                }
                catch (HttpRequestException)
                {
                    Thread.Sleep(250);
                }
            }
            throw new TimeoutException("The stub exam server did not start.");
        }

        /// <summary>
        /// Verifies a launch token the way App does, so each test starts from a fresh login.
        /// </summary>
        public static async Task<VerifyTokenResponse> VerifyAsync(string token)
        {
            var outcome = await ServiceLocator.ExamLaunchService.VerifyTokenAsync(token, "1.0", null, CancellationToken.None);
            Assert.True(outcome.Success, outcome.ErrorMessage);
            return outcome.Data!;
        }

        public void Dispose()
        {
            _server.Kill(entireProcessTree: true);
            _server.Dispose();
        }
    }

    [CollectionDefinition("ExamServer")]
    public class ExamServerCollection : ICollectionFixture<ExamServerFixture>
    {
    }

    /// <summary>
    /// Keeps every value reported, in order, on the reporting thread.
    /// </summary>
    public sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Values { get; } = new();

        public void Report(T value)
        {
            lock (Values) Values.Add(value);
        }
    }
}
