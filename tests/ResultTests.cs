/*
 * Checks grading and the result, feedback and login-guard calls against the stub server. The
 * grading test downloads the practice exam, builds an AnswerGrader over the project files, edits
 * the first workbook with ClosedXML and checks each task's result before resetting and restoring.
 * The other tests post a result and read it back, post one with another exam's ID, send feedback
 * and call after logging out, checking the error type each refusal maps to.
 */
using AlveVel.Models;
using ClosedXML.Excel;
using ExamClient;
using System.Text.Json;
using Xunit;

namespace MOSMindExamClient.Tests
{
    [Collection("ExamServer")]
    public class ResultTests
    {
        [Fact]
        public async Task Grader_PassesAnEditedTask_FailsUntouchedOnes_AndResetClearsAProject()
        {
            var verified = await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            var download = await ServiceLocator.ExamLaunchService.DownloadExamAsync(verified, null, CancellationToken.None, null);
            var contest = new ContestData(download.ContestPath, "", download.InfoBytes!);
            try
            {
                // Joined as the Office controllers join them in LoadContest.
                var grader = new AnswerGrader(contest.GetProjectPaths(), download.ConfigBytes!, contest.GetQuestionCounts());
                // The grader is loaded before any grading.
                grader.LoadGrader();

                using (var workbook = new XLWorkbook(contest.GetProjectPath(0)))
                {
                    // The formula and the bold header meet the first and third tasks of project 0
                    // but not the second, which gives true, false, true.
                    workbook.Worksheet("Sales").Cell("D2").FormulaA1 = "SUM(B2:C2)";
                    workbook.Worksheet("Sales").Range("A1:D1").Style.Font.Bold = true;
                    workbook.Save();
                }

                Assert.Equal(new List<bool> { true, false, true }, grader.GradeSlide(0, new object()));
                // Project 1 is untouched, so both of its tasks fail.
                Assert.Equal(new List<bool> { false, false }, grader.GradeSlide(1, new object()));

                grader.ResetAnswers(0);
                // ResetAnswers(0) sets every stored answer of project 0 back to false.
                Assert.Equal(new List<bool> { false, false, false }, grader.GetAnswers()[0]);

                // Restarting a project brings back its original file, which then grades as untouched.
                contest.RestoreProject(0);
                Assert.Equal(new List<bool> { false, false, false }, grader.GradeSlide(0, new object()));
            }
            finally
            {
                contest.CleanupTempFiles();
            }
        }

        [Fact]
        public async Task PostedResult_ComesBackWithItsFields()
        {
            // The exam token's launch token belongs to exam 101, matching the ExamId posted.
            await ExamServerFixture.VerifyAsync(ExamServerFixture.ExamToken);
            var answers = new List<List<UserAnswer>>
            {
                new() { new UserAnswer { Content = "Task 1", IsCorrect = true, Score = 400, Category = "Formulas" } },
                new() { new UserAnswer { Content = "Task 2", IsCorrect = true, Score = 300, Category = "Formatting" },
                        new UserAnswer { Content = "Task 3", IsCorrect = false, Score = 300, Category = "Formatting" } }
            };
            // The value is UTC so the read-back can be checked for the same time and Kind.
            var examDate = new DateTime(2026, 12, 13, 8, 30, 0, DateTimeKind.Utc);
            var sent = new ExamResult
            {
                ExamId = 101,
                TotalScore = 700,
                PassStatus = true,
                ResultDetails_Json = JsonSerializer.Serialize(answers),
                ExamDate = examDate,
                TestMode = "Mô phỏng thi",
                Duration = "00:40:00",
                LaunchToken = TokenStore.GetLaunchToken()!
            };

            var posted = await ServiceLocator.ExamResultService.PostExamResultAsync(sent);
            Assert.True(posted.IsSuccess, posted.ErrorMessage);
            // The detail is fetched by the ResultId the post returned.
            var detail = await ServiceLocator.ExamResultService.GetExamResultDetail(posted.Data!.ResultId);

            Assert.True(detail.IsSuccess, detail.ErrorMessage);
            var result = detail.Data!;
            // Exam name, app, version, subject, level and language come from the server's exam
            // 101, not from the posted result.
            Assert.Equal(("Excel Associate - Sample Exam", 700, true), (result.ExamName, result.TotalScore, result.PassStatus));
            Assert.Equal(("Excel", "2019", "Microsoft Excel"), (result.AppType, result.Version, result.SubjectName));
            Assert.Equal(("Associate", "English"), (result.Level, result.Language));
            Assert.Equal(("Mô phỏng thi", "00:40:00", examDate), (result.TestMode, result.Duration, result.ExamDate));
            Assert.Equal(DateTimeKind.Utc, result.ExamDate.Kind);
            var answersBack = JsonSerializer.Deserialize<List<List<UserAnswer>>>(result.ResultDetails_Json)!;
            // Flattening both projects gives the three answers in posted order.
            Assert.Equal(new[] { true, true, false }, answersBack.SelectMany(p => p).Select(a => a.IsCorrect));
        }

        [Fact]
        public async Task PostedResult_WithAnotherExamsLaunchToken_IsRefused_AndAnUnknownIdIsNotFound()
        {
            await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);

            // The practice token's launch token does not belong to exam 202, so the post is
            // Forbidden.
            var posted = await ServiceLocator.ExamResultService.PostExamResultAsync(new ExamResult { ExamId = 202, LaunchToken = TokenStore.GetLaunchToken()! });
            // No result has this ID, so the lookup is NotFound.
            var unknown = await ServiceLocator.ExamResultService.GetExamResultDetail(999999);

            Assert.False(posted.IsSuccess);
            Assert.Equal(ErrorType.Forbidden, posted.ErrorType);
            Assert.Equal(ErrorType.NotFound, unknown.ErrorType);
        }

        [Fact]
        public async Task Feedback_IsSubmitted()
        {
            await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);

            var result = await ServiceLocator.ExamFeedbackService.SubmitFeedbackAsync(
                new SubmitFeedback { ExamId = 101, Title = "Task text", Content = "0, question:1 error: typo" });

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.NotNull(result.Data);
        }

        [Fact]
        public async Task CallWithoutAValidLogin_IsRefused()
        {
            await ExamServerFixture.VerifyAsync(ExamServerFixture.PracticeToken);
            // Logging out clears the tokens, so the next call goes out without a valid login.
            await ServiceLocator.AuthService.LogoutAsync();

            var result = await ServiceLocator.ExamResultService.GetExamResultDetail(1);

            Assert.False(result.IsSuccess);
            // The refusal maps to Unauthorized.
            Assert.Equal(ErrorType.Unauthorized, result.ErrorType);
        }
    }
}
