// Part of the stand-in exam server (see Program.cs): the sample data file and the request bodies.
using System.Text.Json;

namespace ExamServer
{
    public record SampleData(List<SampleExam> Exams, List<LaunchToken> LaunchTokens);

    public record LaunchToken(string Token, int ExamId, bool ExamMode);

    public record SampleExam(int ExamId, string ExamName, string AppType, string Version, string SubjectName, string Level,
        string Language, List<string> AnswerVideos, ExtraFile ExtraFile, List<SampleProject> Projects);

    public record ExtraFile(string Name, string Content);

    public record SampleProject(string FileName, string Sheet, List<List<JsonElement>> Rows, List<SampleTask> Tasks);

    public record SampleTask(string Content, int Score, string Category, string Hint);

    public record VerifyRequest(string Token, string AppVersion);

    public record RefreshRequest(string RefreshToken);

    public record ExamResultRequest(int ExamId, string TestMode, DateTime ExamDate, int TotalScore, bool PassStatus,
        string Duration, string ResultDetails_Json, string LaunchToken);

    public record FeedbackRequest(int ExamId, string Title, string Content);
}
