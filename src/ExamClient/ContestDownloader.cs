using AlveVel.Models;
using System.IO;

namespace ExamClient
{
    /// <summary>
    /// The launch chain that App runs: verifies the launch token, then downloads the exam package,
    /// its grader and its info workbook.
    /// </summary>
    public class ContestDownloader : ApiClientBase
    {
        public async Task<VerifyOutcome> VerifyTokenAsync(string token, string appVersion, IProgress<string>? status, CancellationToken ct)
        {
            status?.Report("Đang xác thực thông tin dự thi...");
            var result = await ServiceLocator.LaunchTokenService.VerifyTokenAsync(token, appVersion);
            if (!result.IsSuccess)
                return new VerifyOutcome { ErrorMessage = result.ErrorMessage };

            // Kept for the result that is posted when the exam ends.
            TokenStore.SetLaunchToken(token);
            return new VerifyOutcome { Success = true, Data = result.Data };
        }

        /// <summary>
        /// The package goes to a file in a new temp folder, which ContestData deletes on cleanup;
        /// the grader and the info workbook come back as bytes. Progress is one figure over the
        /// whole: the grader up to 10, the package up to 70 and the info workbook up to 100.
        /// </summary>
        public async Task<DownloadOutcome> DownloadExamAsync(VerifyTokenResponse verifyResponse, IProgress<double>? progress, CancellationToken ct, IProgress<string>? status)
        {
            var urls = await GetAsync<DownloadUrlResponse>($"consumer/mos/exams/{verifyResponse.ExamId}/download-url");
            if (!urls.IsSuccess)
                return new DownloadOutcome { ErrorMessage = urls.ErrorMessage };

            string folder = FileExtractor.CreateTempDirectory();
            try
            {
                byte[] configBytes = await DownloadAsync(urls.Data!.DownloadGraderUrl, null, new StageProgress(progress, 0, 10), status, ct);
                string contestPath = Path.Combine(folder, "contest.pac");
                await DownloadAsync(urls.Data.DownloadExamUrl, contestPath, new StageProgress(progress, 10, 70), status, ct);
                byte[] infoBytes = await DownloadAsync(urls.Data.DownloadInforUrl, null, new StageProgress(progress, 70, 100), status, ct);
                return new DownloadOutcome { Success = true, ContestPath = contestPath, ConfigBytes = configBytes, InfoBytes = infoBytes };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                FileExtractor.DeleteDirectory(folder);
                return new DownloadOutcome { Cancelled = true };
            }
            catch (Exception ex)
            {
                FileExtractor.DeleteDirectory(folder);
                return new DownloadOutcome { ErrorMessage = ex.Message };
            }
        }

        private static Task<byte[]> DownloadAsync(string url, string? destinationPath, IProgress<double> progress, IProgress<string>? status, CancellationToken ct) =>
            RetryHelper.ExecuteWithRetry(
                () => ServiceLocator.ExamService.DownloadAsync(url, destinationPath, progress, ct),
                RetryHelper.IsTransient, notify: status, ct: ct);

        /// <summary>
        /// Maps one file's 0 to 100 onto its share of the whole.
        /// </summary>
        private sealed class StageProgress(IProgress<double>? whole, double from, double to) : IProgress<double>
        {
            public void Report(double value) => whole?.Report(from + value * (to - from) / 100);
        }
    }
}
