using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ExamClient
{
    /// <summary>
    /// Tiện ích retry có exponential backoff + jitter dùng chung cho các cuộc gọi mạng.
    /// Mặc định 3 lần, delay cơ sở 1s → 2s → 4s (cap 8s) + jitter ngẫu nhiên [0..500ms).
    /// </summary>
    public static class RetryHelper
    {
        /// <summary>Delay cơ sở cho lần retry đầu tiên.</summary>
        private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(1);

        /// <summary>Trần của exponential backoff (không thêm jitter). Jitter được cộng thêm sau trần này.</summary>
        private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Biên độ jitter tối đa (ms) cộng vào mỗi delay backoff.
        /// </summary>
        private const int MaxJitterMs = 500;

        /// <summary>
        /// Chạy <paramref name="action"/>; nếu ném exception thỏa
        /// <paramref name="shouldRetry"/> thì delay backoff rồi thử lại (tối đa
        /// <paramref name="maxAttempts"/> lần). Lỗi lần cuối (hoặc lỗi không được
        /// phân loại retry) được ném lên để caller tự quyết cách báo user.
        /// </summary>
        /// <param name="action">Lambda async cần chạy; được gọi lại ở mỗi lần thử.</param>
        /// <param name="shouldRetry">Phán retry hay không dựa trên exception.</param>
        /// <param name="maxAttempts">Số lần thử tối đa (mặc định 3).</param>
        /// <param name="notify">Callback ghi log retry (caller tự bind).</param>
        /// <param name="ct">Token hủy — kiểm tra trước mỗi lần retry.</param>
        /// <returns><see cref="Task{TResult}"/> trả về giá trị cuối cùng khi thành công,
        /// hoặc ném exception của lần thử cuối nếu hết lượt.</returns>
        public static async Task<T> ExecuteWithRetry<T>(
            Func<Task<T>> action,
            Func<Exception, bool> shouldRetry,
            int maxAttempts = 3,
            IProgress<string>? notify = null,
            CancellationToken ct = default)
        {
            // Attempts are numbered from 1, so maxAttempts of 1 or less runs the action once and
            // rethrows any failure without retrying.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // The action is invoked again on each attempt, so it must not depend on state
                    // left over from a failed attempt.
                    return await action();
                }
                catch (Exception ex) when (attempt < maxAttempts && shouldRetry(ex))
                {
                    // Exponential backoff: attempt=1 → delay=1s, attempt=2 → delay=2s, ...
                    double backoffMs = FirstDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
                    // Backoff is capped before jitter is added: attempt 1 waits 1.0 to 1.5 s,
                    // attempt 2 waits 2 to 2.5 s, and attempt 4 or later waits 8 to 8.5 s.
                    var delay = TimeSpan.FromMilliseconds(
                        Math.Min(backoffMs, MaxDelay.TotalMilliseconds)
                        + RandomNumberGenerator.GetInt32(MaxJitterMs));
                    // Reported before the wait begins, so the message shows the delay about to
                    // happen, not one already spent.
                    notify?.Report($"retry {attempt}/{maxAttempts} sau {delay.TotalSeconds:F1}s " +
                                   $"({ex.GetType().Name}: {ex.Message})");

                    // Kiểm tra cancel tối đa 1 lần/retry, không spam mỗi tick.
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Passing ct means cancellation during the wait throws at once instead of
                        // waiting out the full delay.
                        await Task.Delay(delay, ct);
                    }
                    catch (TaskCanceledException)
                    {
                        // Hủy lúc đang đợi backoff — thoát ngay, không retry tiếp.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Phân loại lỗi mạng cho phép retry.
        /// Retry:
        ///   - <see cref="TaskCanceledException"/>/<see cref="OperationCanceledException"/>
        ///   - <see cref="HttpRequestException"/> có inner <see cref="SocketException"/> hoặc
        ///     <see cref="AuthenticationException"/> (lỗi kết nối/handshake mức thấp)
        ///   - <see cref="HttpRequestException"/> có StatusCode 408/429/500/502/503/504
        ///   - <see cref="IOException"/>, <see cref="SocketException"/>, <see cref="AuthenticationException"/>
        /// Không retry (trả false): HttpRequestException không có StatusCode hoặc mã khác,
        /// lỗi serialize/validation.
        /// </summary>
        public static bool IsTransient(Exception ex)
        {
            // Checked first because an HttpRequestException with no StatusCode and no socket or
            // TLS inner error falls to false here and never reaches the general checks below.
            if (ex is HttpRequestException http)
            {
                // 1) Dính lỗi Socket/TLS ở bất kỳ tầng inner nào → kết nối/handshake mức
                //    thấp, coi là transient.
                if (HasInner<SocketException>(http) || HasInner<AuthenticationException>(http))
                    return true;

                // 2) Chỉ retry với timeout, rate-limit và lỗi server phổ biến.
                return http.StatusCode is System.Net.HttpStatusCode.RequestTimeout  // hết giờ chờ server phản hồi
                    or System.Net.HttpStatusCode.TooManyRequests
                    or System.Net.HttpStatusCode.InternalServerError
                    or System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable
                    or System.Net.HttpStatusCode.GatewayTimeout;
            }

            // Cancellation is treated as transient, so a caller passing IsTransient will retry an
            // operation that a timeout cancelled; cancellation by ct during the backoff wait still
            // ends the loop.
            return ex is TaskCanceledException or OperationCanceledException
                || ex is IOException
                || ex is SocketException
                || ex is AuthenticationException;
        }

        /// <summary>
        /// Phân loại lỗi không kết nối được tới server. Chỉ xét
        /// <see cref="HttpRequestException"/> KHÔNG có StatusCode; trả true khi chuỗi inner
        /// chứa <see cref="AuthenticationException"/> hoặc <see cref="SocketException"/> với
        /// mã lỗi mất mạng / host không tới được / từ chối kết nối / DNS.
        /// </summary>
        public static bool IsNetworkFailure(Exception ex)
        {
            // Only HttpRequestException qualifies; a bare SocketException or IOException returns
            // false here even though IsTransient would retry it.
            if (ex is not HttpRequestException http)
                return false;

            // Có StatusCode → server đã phản hồi, không phải lỗi kết nối.
            if (http.StatusCode != null)
                return false;

            // Walks the whole inner chain, because the socket or TLS error may be wrapped more
            // than one level deep.
            for (Exception? inner = http.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is AuthenticationException)
                    return true;

                // Other socket errors, such as a reset connection, do not count as a network
                // failure here.
                if (inner is SocketException socket
                    && socket.SocketErrorCode is SocketError.NetworkDown
                        or SocketError.NetworkUnreachable
                        or SocketError.ConnectionRefused
                        or SocketError.HostUnreachable
                        or SocketError.HostNotFound
                        or SocketError.TryAgain)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Duyệt chuỗi <see cref="Exception.InnerException"/> tìm loại T. Dùng để
        /// phát hiện lỗi Socket/TLS bị bọc sâu bên trong <see cref="HttpRequestException"/>.
        /// </summary>
        private static bool HasInner<T>(Exception ex) where T : Exception
        {
            // Starts at the first inner exception, so ex itself is never matched against T.
            for (Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                if (inner is T) return true;
            }
            return false;
        }
    }
}
