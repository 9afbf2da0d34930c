/*
 * Runs the client's error paths against the stub exam server: replies that are not JSON, refused
 * connections, error statuses with empty bodies, and how RetryHelper sorts and retries failures.
 * Refused connections are produced for real on a port nothing listens on, so the expected text is
 * whatever the runtime's HttpClient says, not a fixed message. VerifierAt builds a TokenVerifier
 * against another base URL by briefly swapping EXAM_API_URL and the static ApiClient.Client, then
 * puts both back so the tests that follow still reach the fixture's server.
 */
using System.Net;
using AlveVel.Models;
using ExamClient;
using Xunit;

namespace MOSMindExamClient.Tests
{
    [Collection("ExamServer")]
    public class ErrorBranchTests
    {
        /// <summary>
        /// Gives the test direct access to ApiClientBase's GetAsync, with either a relative route
        /// or a full URL; LoginResponse is only the type the reply would be read into.
        /// </summary>
        private sealed class ProbeClient : ApiClientBase
        {
            public Task<ApiResult<LoginResponse>> Get(string endpoint) => GetAsync<LoginResponse>(endpoint);
        }

        /// <summary>
        /// Makes the same refused request with a bare HttpClient and hands back the exception, both
        /// for comparing messages and as a real failure to classify.
        /// </summary>
        private static async Task<HttpRequestException> RefusedConnectionAsync(string url)
        {
            using var client = new HttpClient();
            return await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(url));
        }

        [Fact]
        public async Task ApiClientBase_TurnsNonJsonRepliesAndTransportFailures_IntoNetworkErrors()
        {
            // Other tests in the collection log out or clear the tokens, so this one logs in
            // first.
            await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            var probe = new ProbeClient();

            var nonJson = await probe.Get("no/such/route");
            // FreePort stops its listener before returning, so a request to this port is refused.
            string closed = $"http://127.0.0.1:{ExamServerFixture.FreePort()}/";
            var refused = await probe.Get(closed);

            Assert.Equal((ErrorType.Network, "Server returned a non-JSON response (possibly a firewall or proxy error)"), (nonJson.ErrorType, nonJson.ErrorMessage));
            Assert.Equal(ErrorType.Network, refused.ErrorType);
            // The client passes the transport failure's message through unchanged.
            Assert.Equal((await RefusedConnectionAsync(closed)).Message, refused.ErrorMessage);
        }

        /// <summary>
        /// A TokenVerifier whose client calls baseUrl; the fixture's client is given back after.
        /// </summary>
        private static TokenVerifier VerifierAt(string baseUrl)
        {
            HttpClient fixtureClient = ApiClient.Client;
            string? fixtureUrl = Environment.GetEnvironmentVariable("EXAM_API_URL");
            Environment.SetEnvironmentVariable("EXAM_API_URL", baseUrl);
            // CreateClient builds the client from EXAM_API_URL, so the variable is set first; the
            // verifier is made while that client is in place.
            ApiClient.CreateClient();
            var verifier = new TokenVerifier();
            Environment.SetEnvironmentVariable("EXAM_API_URL", fixtureUrl);
            // The static property is set back through reflection with a null target, so later
            // tests talk to the stub server again.
            typeof(ApiClient).GetProperty(nameof(ApiClient.Client))!.SetValue(null, fixtureClient);
            return verifier;
        }

        [Fact]
        public async Task VerifyToken_WithNothingListening_ReportsNoServerConnection_AndAnEmptyErrorReplyKeepsItsStatus()
        {
            var result = await VerifierAt($"http://127.0.0.1:{ExamServerFixture.FreePort()}/").VerifyTokenAsync(ExamServerFixture.PracticeToken, "1.0");
            // A route the server lacks answers 404 with an empty body.
            var empty = await VerifierAt(Environment.GetEnvironmentVariable("EXAM_API_URL") + "no/such/base/").VerifyTokenAsync(ExamServerFixture.PracticeToken, "1.0");

            // Nothing listens at that port, so the verifier reports a Connection error with the
            // client's no-connection text.
            Assert.Equal((ErrorType.Connection, "Không có kết nối server."), (result.ErrorType, result.ErrorMessage));
            // The empty 404 reply is mapped to NotFound, with the status code in the message.
            Assert.Equal((ErrorType.NotFound, "Lỗi từ server (404)."), (empty.ErrorType, empty.ErrorMessage));
        }

        [Fact]
        public async Task RetryHelper_ClassifiesRefusedConnectionsAndServerStatuses()
        {
            var refused = await RefusedConnectionAsync($"http://127.0.0.1:{ExamServerFixture.FreePort()}/");
            var notFound = new HttpRequestException("404", null, HttpStatusCode.NotFound);
            var unavailable = new HttpRequestException("503", null, HttpStatusCode.ServiceUnavailable);

            // A refused connection is both a network failure and transient; a 503 is transient
            // without being a network failure; a 404 is neither retried nor transient; a bare
            // IOException counts as transient.
            Assert.True(RetryHelper.IsNetworkFailure(refused));
            Assert.True(RetryHelper.IsTransient(refused));
            Assert.False(RetryHelper.IsNetworkFailure(unavailable));
            Assert.True(RetryHelper.IsTransient(unavailable));
            Assert.False(RetryHelper.IsTransient(notFound));
            Assert.True(RetryHelper.IsTransient(new IOException()));
        }

        [Fact]
        public async Task ExecuteWithRetry_RetriesTransientFailures_AndRethrowsTheRest()
        {
            int calls = 0;
            var status = new Recorder<string>();
            int value = await RetryHelper.ExecuteWithRetry(() =>
            {
                // Only the first call fails, so the retry gives 42 after two calls and one status
                // report.
                if (++calls == 1) throw new IOException("dropped");
                return Task.FromResult(42);
            }, RetryHelper.IsTransient, notify: status);
            Assert.Equal((42, 2), (value, calls));
            Assert.Single(status.Values);

            calls = 0;
            await Assert.ThrowsAsync<HttpRequestException>(() => RetryHelper.ExecuteWithRetry<int>(() =>
            {
                calls++;
                throw new HttpRequestException("404", null, HttpStatusCode.NotFound);
            }, RetryHelper.IsTransient));
            // A 404 is not transient, so it is rethrown after a single call with no retry.
            Assert.Equal(1, calls);

            calls = 0;
            var last = await Assert.ThrowsAsync<IOException>(() => RetryHelper.ExecuteWithRetry<int>(() =>
                throw new IOException($"try {++calls}"), RetryHelper.IsTransient, maxAttempts: 2));
            // With two attempts allowed, both fail and the exception that escapes is the last one,
            // not the first.
            Assert.Equal("try 2", last.Message);
        }
    }
}
