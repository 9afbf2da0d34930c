// Part of the stand-in exam server (see Program.cs): its state in memory.
using System.Security.Cryptography;

namespace ExamServer
{
    public class Session(int examId)
    {
        public int ExamId { get; } = examId;
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Sessions by their access and refresh tokens, download links, results and feedback; one lock
    /// guards them all, since requests run in parallel.
    /// </summary>
    public class ServerState
    {
        public const int AccessTokenSeconds = 3600;

        private readonly object _lock = new();
        private readonly Dictionary<string, Session> _byAccessToken = new();
        private readonly Dictionary<string, Session> _byRefreshToken = new();
        private readonly Dictionary<string, (int ExamId, DateTime ExpiresAt)> _downloads = new();
        private readonly Dictionary<int, ExamResultRequest> _results = new();
        private readonly List<FeedbackRequest> _feedback = new();

        public Session Open(int examId)
        {
            var session = new Session(examId);
            lock (_lock) Issue(session);
            return session;
        }

        /// <summary>
        /// Swaps a refresh token for new tokens; the old ones stop working.
        /// </summary>
        public Session? Refresh(string refreshToken)
        {
            lock (_lock)
            {
                if (!_byRefreshToken.Remove(refreshToken, out var session)) return null;
                _byAccessToken.Remove(session.AccessToken);
                Issue(session);
                return session;
            }
        }

        public void Logout(string refreshToken)
        {
            lock (_lock)
            {
                if (_byRefreshToken.Remove(refreshToken, out var session))
                    _byAccessToken.Remove(session.AccessToken);
            }
        }

        public Session? FindSession(string accessToken)
        {
            lock (_lock)
                return _byAccessToken.TryGetValue(accessToken, out var session) && session.ExpiresAt > DateTime.UtcNow ? session : null;
        }

        public string AddDownload(int examId, DateTime expiresAt)
        {
            string key = NewToken();
            lock (_lock) _downloads[key] = (examId, expiresAt);
            return key;
        }

        public int? FindDownload(string key)
        {
            lock (_lock)
                return _downloads.TryGetValue(key, out var download) && download.ExpiresAt > DateTime.UtcNow ? download.ExamId : null;
        }

        public int AddResult(ExamResultRequest result)
        {
            lock (_lock)
            {
                int id = _results.Count + 1;
                _results[id] = result;
                return id;
            }
        }

        public ExamResultRequest? FindResult(int id)
        {
            lock (_lock) return _results.GetValueOrDefault(id);
        }

        public int AddFeedback(FeedbackRequest feedback)
        {
            lock (_lock)
            {
                _feedback.Add(feedback);
                return _feedback.Count;
            }
        }

        private void Issue(Session session)
        {
            session.AccessToken = NewToken();
            session.RefreshToken = NewToken();
            session.ExpiresAt = DateTime.UtcNow.AddSeconds(AccessTokenSeconds);
            _byAccessToken[session.AccessToken] = session;
            _byRefreshToken[session.RefreshToken] = session;
        }

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    }
}
