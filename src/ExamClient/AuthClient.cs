/*
 * Calls the auth endpoints using the refresh token held in TokenStore. LoginAsync exchanges that
 * token for a new token set, and LogoutAsync ends the session. Both do nothing when no refresh
 * token is stored. Both swallow request failures, so callers never see them.
 */
using AlveVel.Models;
using System.Text;
using System.Text.Json;

namespace ExamClient
{
    public class AuthClient : ApiClientBase
    {
        /// <summary>
        /// On success, TokenStore receives the new access token, refresh token and expiry. Any
        /// failure leaves the stored tokens untouched, including a non-success status, which is
        /// turned into an exception.
        /// </summary>
        public async Task LoginAsync()
        {
            var refreshToken = TokenStore.GetRefreshToken();

            if (string.IsNullOrEmpty(refreshToken))
            {
                return;
            }

            var content = new StringContent(
                JsonSerializer.Serialize(new { RefreshToken = refreshToken }),
                Encoding.UTF8,
                "application/json");

            try
            {
                var url = "api/auth/refresh";

                var response = await _client.PostAsync(url, content);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("Token refresh failed");
                }

                var json = await response.Content.ReadAsStringAsync();
                // Case-insensitive matching lets camelCase JSON fill the LoginResponse properties.
                var tokens = JsonSerializer.Deserialize<LoginResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                TokenStore.SetTokens(tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresIn);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The server's reply is not checked.
        /// </summary>
        public async Task LogoutAsync()
        {
            var refreshToken = TokenStore.GetRefreshToken();

            if (string.IsNullOrEmpty(refreshToken))
            {
                return;
            }

            var content = new StringContent(
                JsonSerializer.Serialize(new { RefreshToken = refreshToken }),
                Encoding.UTF8,
                "application/json");

            try
            {
                var url = "api/auth/logout";

                await _client.PostAsync(url, content);
            }
            catch
            {
            }
            finally
            {
                // Runs even when the request throws, so the local tokens and the Authorization
                // header on ApiClient.Client are always cleared.
                TokenStore.Clear();
                ApiClient.Client.DefaultRequestHeaders.Authorization = null;
            }
        }
    }
}
