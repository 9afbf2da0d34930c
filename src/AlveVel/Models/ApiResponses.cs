/*
 * Data shapes passed between the exam client and its server: ApiResult<T> wraps each call's
 * outcome as either data or an error message with an ErrorType, and the other classes are bodies
 * serialized to or read from JSON. TokenVerifier reads ErrorResponse from failed replies and
 * VerifyTokenResponse from successful ones, and picks the ErrorType from the HTTP status.
 * DownloadOutcome and VerifyOutcome use init-only properties, so their values are fixed when they
 * are created.
 */
using System;

namespace AlveVel.Models
{
    /// <summary>
    /// The setters are private, so the two factory methods are how a populated result is made; a
    /// failed result keeps Data at its default, and a successful one keeps ErrorMessage empty.
    /// </summary>
    public class ApiResult<T>
    {
        public bool IsSuccess { get; private set; }
        public T? Data { get; private set; }
        public string ErrorMessage { get; private set; } = string.Empty;
        public ErrorType ErrorType { get; private set; } = ErrorType.None;

        public static ApiResult<T> Ok(T data) =>
            new ApiResult<T>
            {
                IsSuccess = true,
                Data = data,
                ErrorType = ErrorType.None
            };

        /// <summary>
        /// With no type given, a failure is reported as Network, the same kind TokenVerifier uses
        /// for timeouts and empty replies.
        /// </summary>
        public static ApiResult<T> Fail(string message, ErrorType type = ErrorType.Network) =>
            new ApiResult<T>
            {
                IsSuccess = false,
                ErrorMessage = message,
                ErrorType = type
            };
    }

    public class DownloadOutcome
    {
        public bool Success { get; init; }
        public bool Cancelled { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
        /// <summary>
        /// Unless set at creation, the contest executable is expected at this path, which is
        /// relative and uses Windows separators.
        /// </summary>
        public string ContestPath { get; init; } = @"resources\app\bin\contest.exe";

        /// <summary>
        /// ConfigBytes and InfoBytes stay null unless set when the outcome is created, so readers
        /// must check them before use.
        /// </summary>
        public byte[]? ConfigBytes { get; init; }
        public byte[]? InfoBytes { get; init; }
    }

    /// <summary>
    /// When a failed verify-token reply is turned into an ApiResult, only Message is read;
    /// StatusCode and Error are bound but not used there.
    /// </summary>
    internal class ErrorResponse
    {
        public int StatusCode { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
    }

    public class ExamItem
    {
        public int ExamId { get; set; }
        public string ExamName { get; set; } = string.Empty;
        public string ExamCategory { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    public class ExamResult
    {
        public int ExamId { get; set; }
        /// <summary>
        /// A new result is marked official unless the caller sets another mode.
        /// </summary>
        public string TestMode { get; set; } = "official";
        public DateTime ExamDate { get; set; }
        public int TotalScore { get; set; }
        public bool PassStatus { get; set; }
        public string Duration { get; set; } = string.Empty;
        /// <summary>
        /// Holds the per-task details as one JSON text, not as a typed list.
        /// </summary>
        public string ResultDetails_Json { get; set; } = string.Empty;
        public string LaunchToken { get; set; } = string.Empty;

    }

    public class DownloadUrlResponse
    {
        public int ExamId { get; set; }
        public string ExamName { get; set; } = string.Empty;
        public string ExamCategory { get; set; } = string.Empty;
        public string DownloadExamUrl { get; set; } = string.Empty;
        public string DownloadGraderUrl { get; set; } = string.Empty;
        public string DownloadInforUrl { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
    }
}

namespace AlveVel.Models
{
    /// <summary>
    /// None also marks a failure whose HTTP status has no specific mapping, such as 400, or one
    /// caused by an unexpected exception; Connection is used when RetryHelper classes an
    /// HttpRequestException as a network failure.
    /// </summary>
    public enum ErrorType
    {
        None,
        Network,
        Unauthorized,
        Forbidden,
        NotFound,
        ServerError,
        Connection
    }

    /// <summary>
    /// One graded task as it is posted with the result and read back on the result screen.
    /// </summary>
    public class UserAnswer
    {
        public string Content { get; set; } = string.Empty;
        public bool IsCorrect { get; set; }
        public int Score { get; set; }
        public string Category { get; set; } = string.Empty;
    }

    /// <summary>
    /// One task of a project as read from the info workbook.
    /// </summary>
    public class Question
    {
        public string Content { get; set; } = string.Empty;
        public int Score { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Hint { get; set; } = string.Empty;
    }

    public class VerifyOutcome
    {
        public bool Success { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
        public VerifyTokenResponse? Data { get; init; }
    }

    public class LoginResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// The login tokens for the session, with the exam that the launch token opens.
    /// </summary>
    public class VerifyTokenResponse : LoginResponse
    {
        /// <summary>
        /// These fields describe the exam, while TokenVerifier stores the inherited token fields on
        /// every successful verification.
        /// </summary>
        public int ExamId { get; set; }
        public string ExamName { get; set; } = string.Empty;
        public string TestMode { get; set; } = string.Empty;
        public List<string> AnswerVideos { get; set; } = new();
    }

    public class SubmitFeedback
    {
        public int ExamId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    /// <summary>
    /// The server's reply to a feedback; the client only needs it to arrive.
    /// </summary>
    public class FeedbackSummaryResponse
    {
    }

    public class ExamResultResponse
    {
        public int ResultId { get; set; }
    }

    public class ExamResultDetailResponse
    {
        public string ExamName { get; set; } = string.Empty;
        public int TotalScore { get; set; }
        public bool PassStatus { get; set; }
        public string AppType { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string SubjectName { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public string TestMode { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        /// <summary>
        /// UTC, as posted with the result.
        /// </summary>
        public DateTime ExamDate { get; set; }
        public string ResultDetails_Json { get; set; } = string.Empty;
    }
}
