/*
 * Holds process-wide static access, refresh and launch tokens, plus the access token's expiry time
 * in UTC.
 */
using System;

namespace ExamClient
{
    public static class TokenStore
    {
        private static string? _accessToken;
        private static string? _refreshToken;
        private static string? _launchToken;
        private static DateTime _expiredAt; // UTC

        public static void SetTokens(string accessToken, string refreshToken, int expiresInSeconds)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            // For example, an expiresInSeconds of 3600 sets the expiry one hour from now.
            _expiredAt = DateTime.UtcNow.AddSeconds(expiresInSeconds);
        }

        /// <summary>
        /// The launch token is stored separately: SetTokens leaves it untouched, and only Clear
        /// resets it.
        /// </summary>
        public static void SetLaunchToken(string? token) => _launchToken = token;

        public static string? GetAccessToken() => _accessToken;
        public static string? GetRefreshToken() => _refreshToken;
        public static string? GetLaunchToken() => _launchToken;

        public static bool IsExpired()
        {
            // MinValue means tokens were never set or were cleared, so IsExpired reports expired.
            if (_expiredAt == DateTime.MinValue) return true;
            // Reports expiry two minutes early, so a 3600-second token counts as expired after 58
            // minutes.
            return DateTime.UtcNow >= _expiredAt.AddMinutes(-2);
        }

        public static void Clear()
        {
            _accessToken = null;
            _refreshToken = null;
            _launchToken = null;
            _expiredAt = DateTime.MinValue;
        }
    }
}
