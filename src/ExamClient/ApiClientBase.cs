/*
 * Shared HTTP plumbing for API clients. Each GET or POST first makes sure a bearer token is
 * current, then sends the request through one shared HttpClient. The response is turned into an
 * ApiResult rather than thrown, and transport exceptions are caught and mapped to network
 * failures. Token refresh goes through a static semaphore, so concurrent callers do not log in
 * side by side. BuildQueryString turns an object's non-null public properties into an escaped
 * query string.
 */
using AlveVel.Models;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ExamClient
{
    public abstract class ApiClientBase
    {
        protected readonly HttpClient _client;
        /// <summary>
        /// Static, so one lock covers every subclass and instance, since they all share the same
        /// token.
        /// </summary>
        static readonly SemaphoreSlim _refreshLock = new(1, 1);
        protected ApiClientBase()
        {
            // Every instance takes the same HttpClient, so header changes made here (User-Agent,
            // Authorization) affect all clients.
            _client = ApiClient.Client;

            // The client is shared, so the User-Agent is added only once; otherwise each new
            // instance would append a duplicate value.
            if(_client.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                _client.DefaultRequestHeaders.UserAgent.ParseAdd("MOS-Mind-Client/1.0");
            }
            
        }
        private async Task EnsureAuthValid()
        {

            if (TokenStore.IsExpired())
            {
                await _refreshLock.WaitAsync();

                try
                {
                    // Expiry is checked again under the lock. A caller that waited can then skip
                    // login if the caller ahead of it already refreshed the token.
                    if (TokenStore.IsExpired())
                        await ServiceLocator.AuthService.LoginAsync();
                }
                finally
                {
                    // Released in finally so a login that throws does not leave the lock held. The
                    // exception then reaches the caller's catch blocks and becomes an "Unexpected
                    // error" result.
                    _refreshLock.Release();
                }
                SetAuthHeader();
            }

            else
            {
                SetAuthHeader();
            }
        }

        private void SetAuthHeader()
        {
            string token = TokenStore.GetAccessToken();

            // An empty token leaves any earlier Authorization header in place instead of clearing
            // it.
            if (!string.IsNullOrEmpty(token))
            {
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Bearer", token
                );
            }
            
        }

        /* =======================
         * GET REQUEST
         * ======================= */
        protected async Task<ApiResult<T>> GetAsync<T>(string endpoint)
        {
            try
            {
                await EnsureAuthValid();
                var response = await _client.GetAsync(endpoint);
                return await ProcessResponse<T>(response);

            }
            catch (HttpRequestException ex)
            {
                // Internet issue, DNS, server offline
                if (ex.Message.ToUpper().Contains("RESOLVE HOST"))
                    return ApiResult<T>.Fail("Please Check you'r connection and try again.", ErrorType.Network);

                return ApiResult<T>.Fail(ex.Message, ErrorType.Network);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as a TaskCanceledException, which is why this
                // case is treated as a timeout.
                return ApiResult<T>.Fail("The request timed out. Please report to IT Department", ErrorType.Network);
            }
            catch (Exception ex)
            {
                return ApiResult<T>.Fail("Unexpected error: " + ex.Message, ErrorType.Network);
            }
        }

        protected async Task<ApiResult<T>> PostAsync<T>(string endpoint, object? body)
        {
            try
            {
                await EnsureAuthValid();
                // A null body serializes to the JSON literal null and is still posted.
                var json = JsonSerializer.Serialize(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _client.PostAsync(endpoint, content);
                return await ProcessResponse<T>(response);
            }
            catch (HttpRequestException ex)
            {
                // Internet issue, DNS, server offline
                if (ex.Message.ToUpper().Contains("RESOLVE HOST"))
                    return ApiResult<T>.Fail("Please Check you'r connection and try again.", ErrorType.Network);

                return ApiResult<T>.Fail(ex.Message, ErrorType.Network);
            }
            catch (TaskCanceledException)
            {
                return ApiResult<T>.Fail("The request timed out. Please report to IT Department", ErrorType.Network);
            }
            catch (Exception ex)
            {
                return ApiResult<T>.Fail("Unexpected error: " + ex.Message, ErrorType.Network);
            }
        }

        /* =======================
         * STANDARD RESPONSE HANDLER
         * ======================= */
        private async Task<ApiResult<T>> ProcessResponse<T>(HttpResponseMessage response)
        {
            // Content type is checked before status. A 403 with a JSON body becomes a Forbidden
            // result, while a 403 without one is reported as the server being busy. MediaType
            // excludes parameters such as charset.
            if (response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    return ApiResult<T>.Fail("The Server is Busy, Please try again later.", ErrorType.Network);

                return ApiResult<T>.Fail("Server returned a non-JSON response (possibly a firewall or proxy error)", ErrorType.Network);
            }

            var json = await response.Content.ReadAsStringAsync();

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                    // Both 200 and 201 deserialize the body into T, matching property names
                    // case-insensitively.
                    var data = JsonSerializer.Deserialize<T>(
                        json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    );
                    return ApiResult<T>.Ok(data!);

                case HttpStatusCode.Unauthorized:
                    return ApiResult<T>.Fail("Your session is expired. Please login again.", ErrorType.Unauthorized);
                case HttpStatusCode.Forbidden:
                    return ApiResult<T>.Fail("Something is wrong, if this keep a accuring, Please report to IT Department", ErrorType.Forbidden);
                case HttpStatusCode.TooManyRequests:
                    // A 429 is returned with ErrorType.None rather than a dedicated type.
                    return ApiResult<T>.Fail("you sent too many request in a short period of time, Please try again later.", ErrorType.None);

                case HttpStatusCode.NotFound:
                    return ApiResult<T>.Fail("Error 404", ErrorType.NotFound);

                case HttpStatusCode.InternalServerError:
                    return ApiResult<T>.Fail("Server error. Please staff the the IT Department if this keep happens.", ErrorType.ServerError);
                default:
                    // Any other status, for example 400, yields "Unexpected server response 400"
                    // with ErrorType.Network.
                    return ApiResult<T>.Fail($"Unexpected server response {(int)response.StatusCode}", ErrorType.Network);
            }
        }

        protected string BuildQueryString(object obj)
        {
            // Each property is read twice: once to filter out nulls and once to format it. Both
            // name and value are escaped, so { Page = 2, Name = "a b", Tag = null } gives
            // "Page=2&Name=a%20b".
            var props = obj.GetType()
                .GetProperties()
                .Where(p => p.GetValue(obj) != null)
                .Select(p => $"{Uri.EscapeDataString(p.Name)}={Uri.EscapeDataString(p.GetValue(obj)!.ToString()!)}");

            return string.Join("&", props);
        }

    }
}
