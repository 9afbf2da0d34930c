/*
 * Streams one HTTP download to a file or into memory, reporting percentage progress and passing
 * any failure to the caller as an exception. The body is read in 80 KB chunks after the headers
 * arrive, so with a destination path it never sits whole in memory.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ExamClient
{
    public class ContentDownloader : ApiClientBase
    {
        /// <summary>
        /// Returns the bytes when destinationPath is null; with a path, it creates or truncates
        /// that file and returns an empty array.
        /// </summary>
        public async Task<byte[]> DownloadAsync(
            string url,
            string? destinationPath,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // No timeout: a slow download ends only by cancellation or a network error.
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var response = await httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                // Thrown before any output stream opens, so a failed status creates no file.
                throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {content}", null, response.StatusCode);
            }

            var totalBytes = response.Content.Headers.ContentLength;
            using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);

            Stream outputStream = destinationPath != null
                ? new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true)
                : new MemoryStream();

            Exception? error = null;
            byte[]? resultBytes = null;
            bool success = false;

            try
            {
                var buffer = new byte[81920];
                long totalRead = 0;
                int read;
                var lastReport = DateTime.UtcNow;

                while ((read = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await outputStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalRead += read;

                    // Needs Content-Length, or else only the final 100 is sent; reports are at
                    // least 100 ms apart, so for example 40,960 of 163,840 bytes reports 25.
                    if (progress != null && totalBytes.HasValue)
                    {
                        var now = DateTime.UtcNow;
                        if ((now - lastReport).TotalMilliseconds >= 100)
                        {
                            progress.Report((double)totalRead / totalBytes.Value * 100);
                            lastReport = now;
                        }
                    }
                }

                progress?.Report(100);

                if (outputStream is MemoryStream ms)
                    resultBytes = ms.ToArray();
                else
                    resultBytes = Array.Empty<byte>();

                success = true;
            }
            catch (Exception ex)
            {
                // Held so the stream is disposed, closing any file, before the error is thrown
                // again.
                error = ex;
            }

            // Luôn dispose async
            await outputStream.DisposeAsync();

            if (error != null)
                throw error;

            if (success)
                return resultBytes!;

            return null!;
        }
    }
}
