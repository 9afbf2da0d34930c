/*
 * Walks the launch chain against the stub server: verifying a launch token fills the static
 * TokenStore, downloading an exam feeds a ContestData with projects, tasks and a reserve folder,
 * and the stored login is renewed or revoked. Because TokenStore is shared by every test in the
 * collection, each test here starts by verifying a token or clearing the store instead of counting
 * on an earlier login. Downloads create a contest folder on disk; CleanupTempFiles is expected to
 * remove it, and a cancelled download to leave no new folder in the temp path.
 */
using AlveVel.Models;
using ClosedXML.Excel;
using ExamClient;
using Strings;
using Xunit;

namespace MOSMindExamClient.Tests
{
    [Collection("ExamServer")]
    public class LaunchChainTests
    {
        [Fact]
        public async Task VerifyToken_KeepsTokensAndLaunchToken_AndTellsExamFromPractice()
        {
            var outcome = await ServiceLocator.ExamLaunchService.VerifyTokenAsync(ExamServerFixture.ExamToken, "1.0", null, CancellationToken.None);

            Assert.True(outcome.Success);
            // Exam 101 with five answer videos is the stub server's exam behind the exam token.
            Assert.Equal(101, outcome.Data!.ExamId);
            Assert.Equal(5, outcome.Data.AnswerVideos.Count);
            // App compares the mode with this entry to choose the exam timer and hide the hints.
            Assert.Equal(StringTable.CachedString063(), outcome.Data.TestMode);
            // Both tokens from the reply are stored, the launch token kept is the one sent, and
            // the fresh login does not count as expired.
            Assert.Equal(outcome.Data.AccessToken, TokenStore.GetAccessToken());
            Assert.Equal(outcome.Data.RefreshToken, TokenStore.GetRefreshToken());
            Assert.Equal(ExamServerFixture.ExamToken, TokenStore.GetLaunchToken());
            Assert.False(TokenStore.IsExpired());

            // Verifying the practice token logs in again over the same store; its mode differs
            // from the exam entry.
            var practice = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            Assert.NotEqual(StringTable.CachedString063(), practice.TestMode);
        }

        [Fact]
        public async Task VerifyToken_WrongToken_GivesTheServersMessage_AndKeepsNoLaunchToken()
        {
            // Clearing first means a launch token left by an earlier test cannot make the null
            // check below pass or fail for the wrong reason.
            TokenStore.Clear();

            var outcome = await ServiceLocator.ExamLaunchService.VerifyTokenAsync("not-a-token", "1.0", null, CancellationToken.None);
            // The same bad token through the lower-level service, which reports the error type
            // rather than the text.
            var result = await ServiceLocator.LaunchTokenService.VerifyTokenAsync("not-a-token", "1.0");

            Assert.False(outcome.Success);
            Assert.Equal("The launch token is not valid.", outcome.ErrorMessage);
            Assert.Null(TokenStore.GetLaunchToken());
            Assert.Equal(ErrorType.Unauthorized, result.ErrorType);
        }

        [Fact]
        public async Task DownloadExam_LoadsIntoContestData_WithReserveFileAndRestore()
        {
            var verified = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            var progress = new Recorder<double>();

            var download = await ServiceLocator.ExamLaunchService.DownloadExamAsync(verified, progress, CancellationToken.None, null);

            Assert.True(download.Success, download.ErrorMessage);
            // One figure over the whole: the grader ends at 10, the package at 70, the info at 100.
            Assert.Contains(10, progress.Values);
            Assert.Contains(70, progress.Values);
            Assert.Equal(100, progress.Values[^1]);
            // Ordering is stable, so the sequence equals its sorted self only when progress never
            // goes down.
            Assert.Equal(progress.Values.OrderBy(v => v), progress.Values);

            var contest = new ContestData(download.ContestPath, "", download.InfoBytes!);
            try
            {
                // Indexes are zero-based: project 0 has three tasks and project 1 has two, so
                // GetContent(1, 1) is the second task of the second project and GetScore(0, 2) the
                // third task of the first.
                Assert.Equal(2, contest.GetProjectCount());
                Assert.Equal(new List<int> { 3, 2 }, contest.GetQuestionCounts());
                Assert.Equal("Sales.xlsx", Path.GetFileName(contest.GetProjectPath(0)));
                Assert.True(File.Exists(contest.GetProjectPath(1)));
                Assert.Equal("Rename the Budget worksheet to Expenses.", contest.GetContent(1, 1));
                Assert.Equal(200, contest.GetScore(0, 2));
                Assert.Equal("Formatting", contest.GetCategory(0, 2));
                Assert.Equal("Select B5 and type =SUM(B2:B4).", contest.GetHint(1, 0));

                // The extra file of the package goes to the reserve folder, the projects do not.
                string reserve = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), StringTable.CachedString100());
                Assert.True(File.Exists(Path.Combine(reserve, "Prices.csv")));
                Assert.False(File.Exists(Path.Combine(reserve, "Sales.xlsx")));

                // Renaming the Budget sheet changes the file on disk, so the restore below has
                // something to undo.
                using (var workbook = new XLWorkbook(contest.GetProjectPath(1)))
                {
                    workbook.Worksheet(1).Name = "Expenses";
                    workbook.Save();
                }
                // RestoreProject brings back the downloaded workbook, so the Budget sheet exists
                // again.
                contest.RestoreProject(1);
                using (var restored = new XLWorkbook(contest.GetProjectPath(1)))
                    Assert.True(restored.Worksheets.Contains("Budget"));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so a failed run leaves no contest
                // folder behind.
                contest.CleanupTempFiles();
            }
            // The folder holding the contest file goes with the cleanup.
            Assert.False(Directory.Exists(Path.GetDirectoryName(download.ContestPath)));
        }

        [Fact]
        public async Task DownloadExam_ForAnotherExam_FailsWithAMessage()
        {
            var verified = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            // The stub server has no exam 999, so the package request fails with a 404 rather than
            // cancelling.
            verified.ExamId = 999;

            var download = await ServiceLocator.ExamLaunchService.DownloadExamAsync(verified, null, CancellationToken.None, null);

            Assert.False(download.Success);
            Assert.False(download.Cancelled);
            Assert.Equal("Error 404", download.ErrorMessage);
        }

        [Fact]
        public async Task DownloadExam_Cancelled_SaysCancelled_AndLeavesNoFolder()
        {
            var verified = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            var status = new Recorder<string>();
            string temp = Path.GetTempPath();
            // Snapshot of the temp folders before the download, compared after it.
            var before = Directory.GetDirectories(temp).ToHashSet();

            // The token is cancelled before the call starts, so the download stops at its first
            // try.
            var download = await ServiceLocator.ExamLaunchService.DownloadExamAsync(verified, null, new CancellationToken(true), status);

            Assert.True(download.Cancelled);
            Assert.False(download.Success);
            // The cancelled first try is reported through the status before the retry loop stops.
            Assert.Single(status.Values);
            // No temp folder appears that was not there before.
            Assert.Empty(Directory.GetDirectories(temp).Except(before));
        }

        [Fact]
        public async Task ExpiredLogin_IsRenewedBeforeTheNextCall()
        {
            var verified = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            // A third argument of 0 stores the tokens as already expired, which the renewal below
            // undoes.
            TokenStore.SetTokens(verified.AccessToken, verified.RefreshToken, 0);

            // The call renews the login first, so both tokens change and the store is no longer
            // expired.
            var result = await ServiceLocator.ExamFeedbackService.SubmitFeedbackAsync(new SubmitFeedback { ExamId = 101, Title = "t", Content = "c" });

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.NotEqual(verified.AccessToken, TokenStore.GetAccessToken());
            Assert.NotEqual(verified.RefreshToken, TokenStore.GetRefreshToken());
            Assert.False(TokenStore.IsExpired());
        }

        [Fact]
        public async Task Logout_ClearsTheTokens_AndRevokesTheRefreshToken()
        {
            var verified = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);

            // Logout clears all three tokens and the store then counts as expired.
            await ServiceLocator.AuthService.LogoutAsync();

            Assert.Null(TokenStore.GetAccessToken());
            Assert.Null(TokenStore.GetRefreshToken());
            Assert.Null(TokenStore.GetLaunchToken());
            Assert.True(TokenStore.IsExpired());

            // The server no longer renews with the revoked token, so the stored tokens stay put.
            TokenStore.SetTokens("stale", verified.RefreshToken, 0);
            await ServiceLocator.AuthService.LoginAsync();
            // Login keeps the stale access token because the revoked refresh token no longer
            // renews.
            Assert.Equal("stale", TokenStore.GetAccessToken());
        }
    }
}
