/*
 * Checks a launch token with the server and turns every outcome, including failures and
 * exceptions, into an ApiResult instead of letting it escape. On success, the returned login
 * tokens are handed to TokenStore before the exam data is returned, so later calls can use the
 * session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlveVel.Models;

namespace ExamClient
{
    public class TokenVerifier
    {
        /// <summary>
        /// The HTTP client comes from ApiClient.Client, so the relative path below resolves against
        /// that client's base address.
        /// </summary>
        private readonly HttpClient _client = ApiClient.Client;

        public async Task<ApiResult<VerifyTokenResponse>> VerifyTokenAsync(
            string token,
            string appVersion)
        {
            try
            {
                // Serialized with default options, so the JSON keys are Token and appVersion
                // exactly as written.
                var payload = new { Token = token, appVersion = appVersion };

                var content = new StringContent(
                     JsonSerializer.Serialize(payload),
                     System.Text.Encoding.UTF8,
                     "application/json"
                 );

                var response = await _client.PostAsync(
                    "consumer/mos/exams/verify-token",
                    content);

                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Case-insensitive matching lets the server's camelCase fields bind to the
                    // PascalCase properties. An empty, null or non-JSON body keeps the status
                    // mapping and gets a message of its own.
                    ErrorResponse? err = null;
                    try
                    {
                        err = JsonSerializer.Deserialize<ErrorResponse>(body,
                         new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch (JsonException) { }

                    return ApiResult<VerifyTokenResponse>
                        .Fail(err?.Message ?? $"Lỗi từ server ({(int)response.StatusCode}).", MapStatus(response.StatusCode));
                }

                // A body of JSON null gives null here; an empty or malformed body throws
                // JsonException, which reaches the last catch and yields ErrorType.None.
                var data = JsonSerializer.Deserialize<VerifyTokenResponse>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (data == null)
                    return ApiResult<VerifyTokenResponse>.Fail(
                        "Phản hồi rỗng từ server.", ErrorType.Network);
                TokenStore.SetTokens(data.AccessToken, data.RefreshToken, data.ExpiresIn);
                return ApiResult<VerifyTokenResponse>.Ok(data);
            }
            catch (HttpRequestException ex)
            {
                if (RetryHelper.IsNetworkFailure(ex))
                    return ApiResult<VerifyTokenResponse>
                        .Fail("Không có kết nối server.", ErrorType.Connection);

                return ApiResult<VerifyTokenResponse>
                    .Fail(ex.Message, ErrorType.Network);
            }
            catch (TaskCanceledException)
            {
                // HttpClient signals its own timeout as a TaskCanceledException, reported here as
                // a slow server.
                return ApiResult<VerifyTokenResponse>
                    .Fail("Server phản hồi quá lâu.", ErrorType.Network);
            }
            catch (Exception ex)
            {
                return ApiResult<VerifyTokenResponse>
                    .Fail("Lỗi không xác định: " + ex.Message, ErrorType.None);
            }
        }

        /// <summary>
        /// Maps 401, 403 and 404 to their own types and any status of 500 or more to ServerError;
        /// others, such as 400 or 409, fall to None.
        /// </summary>
        private static ErrorType MapStatus(HttpStatusCode code)
        {
            return code switch
            {
                HttpStatusCode.Unauthorized => ErrorType.Unauthorized,
                HttpStatusCode.Forbidden => ErrorType.Forbidden,
                HttpStatusCode.NotFound => ErrorType.NotFound,
                _ when (int)code >= 500 => ErrorType.ServerError,
                _ => ErrorType.None
            };
        }
    }
}
