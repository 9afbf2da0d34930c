// Stand-in for the exam portal's API, which cannot be had here: it answers every route that the
// client calls, from its own state in memory (sessions with their tokens, download links, results,
// feedback) and the sample exam in sample-exam.json, from which it builds the exam package and the
// info workbook. The grader it sends is stubs/SampleGrader.
// Start: dotnet run --project stubs/ExamServer -- --urls http://127.0.0.1:5080
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using ExamServer;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.WebUtilities;
using Strings;

var app = WebApplication.CreateBuilder(args).Build();

var data = JsonSerializer.Deserialize<SampleData>(
    File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample-exam.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var exams = data.Exams.ToDictionary(exam => exam.ExamId);
byte[] graderBytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "SampleGrader.dll"));
var packages = data.Exams.ToDictionary(exam => exam.ExamId, BuildPackage);
var infos = data.Exams.ToDictionary(exam => exam.ExamId, BuildInfo);
var state = new ServerState();

app.MapPost("consumer/mos/exams/verify-token", (VerifyRequest request) =>
{
    var launch = data.LaunchTokens.FirstOrDefault(t => t.Token == request.Token);
    if (launch == null) return Error(401, "The launch token is not valid.");

    var exam = exams[launch.ExamId];
    var session = state.Open(exam.ExamId);
    return Results.Ok(new
    {
        session.AccessToken,
        session.RefreshToken,
        ExpiresIn = ServerState.AccessTokenSeconds,
        exam.ExamId,
        exam.ExamName,
        TestMode = launch.ExamMode ? StringTable.CachedString063() : "practice",
        exam.AnswerVideos
    });
});

app.MapPost("api/auth/refresh", (RefreshRequest request) =>
{
    var session = state.Refresh(request.RefreshToken);
    return session == null
        ? Error(401, "The refresh token is not valid.")
        : Results.Ok(new { session.AccessToken, session.RefreshToken, ExpiresIn = ServerState.AccessTokenSeconds });
});

app.MapPost("api/auth/logout", (RefreshRequest request) =>
{
    state.Logout(request.RefreshToken);
    return Results.NoContent();
});

app.MapGet("consumer/mos/exams/{examId:int}/download-url", (int examId, HttpRequest request) =>
{
    var session = Authorize(request);
    if (session == null) return Unauthorized();
    if (!exams.TryGetValue(examId, out var exam)) return Error(404, "The exam does not exist.");
    if (session.ExamId != examId) return Error(403, "The session is not for this exam.");

    var expiresAt = DateTime.UtcNow.AddMinutes(10);
    string files = $"{request.Scheme}://{request.Host}/files/{state.AddDownload(examId, expiresAt)}/";
    return Results.Ok(new
    {
        exam.ExamId,
        exam.ExamName,
        ExamCategory = exam.AppType,
        DownloadExamUrl = files + "package",
        DownloadGraderUrl = files + "grader",
        DownloadInforUrl = files + "info",
        ExpiresAt = expiresAt
    });
});

app.MapGet("files/{key}/{kind}", (string key, string kind) =>
{
    int? examId = state.FindDownload(key);
    byte[]? bytes = examId == null ? null : kind switch
    {
        "package" => packages[examId.Value],
        "grader" => graderBytes,
        "info" => infos[examId.Value],
        _ => null
    };
    return bytes == null ? Error(404, "The file does not exist or its link has expired.") : Results.File(bytes, "application/octet-stream");
});

app.MapPost("api/exam-results", (ExamResultRequest result, HttpRequest request) =>
{
    if (Authorize(request) == null) return Unauthorized();
    if (!data.LaunchTokens.Any(t => t.Token == result.LaunchToken && t.ExamId == result.ExamId))
        return Error(403, "The launch token does not belong to this exam.");

    return Results.Ok(new { ResultId = state.AddResult(result) });
});

app.MapGet("api/exam-results/{id:int}", (int id, HttpRequest request) =>
{
    if (Authorize(request) == null) return Unauthorized();
    var result = state.FindResult(id);
    if (result == null) return Error(404, "The result does not exist.");

    var exam = exams[result.ExamId];
    return Results.Ok(new
    {
        exam.ExamName,
        result.TotalScore,
        result.PassStatus,
        exam.AppType,
        exam.Version,
        exam.SubjectName,
        result.Duration,
        result.TestMode,
        exam.Level,
        exam.Language,
        result.ExamDate,
        result.ResultDetails_Json
    });
});

app.MapPost("api/feedback/submit", (FeedbackRequest feedback, HttpRequest request) =>
{
    if (Authorize(request) == null) return Unauthorized();
    return Results.Ok(new { FeedbackId = state.AddFeedback(feedback) });
});

app.Run();

Session? Authorize(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? state.FindSession(header["Bearer ".Length..]) : null;
}

static IResult Unauthorized() => Error(401, "The access token is missing, expired or revoked.");

static IResult Error(int status, string message) =>
    Results.Json(new { StatusCode = status, Message = message, Error = ReasonPhrases.GetReasonPhrase(status) }, statusCode: status);

// The package: the project workbooks and the extra file, in a zip with the client's password.
static byte[] BuildPackage(SampleExam exam)
{
    using var output = new MemoryStream();
    using (var zip = new ZipOutputStream(output) { Password = StringTable.CachedString099() })
    {
        foreach (var project in exam.Projects)
            AddEntry(zip, project.FileName, BuildWorkbook(workbook => FillProject(workbook, project)));
        AddEntry(zip, exam.ExtraFile.Name, Encoding.UTF8.GetBytes(exam.ExtraFile.Content));
    }
    return output.ToArray();
}

static void AddEntry(ZipOutputStream zip, string name, byte[] bytes)
{
    zip.PutNextEntry(new ZipEntry(name));
    zip.Write(bytes);
    zip.CloseEntry();
}

static void FillProject(XLWorkbook workbook, SampleProject project)
{
    var sheet = workbook.AddWorksheet(project.Sheet);
    for (int row = 0; row < project.Rows.Count; row++)
        for (int column = 0; column < project.Rows[row].Count; column++)
        {
            var value = project.Rows[row][column];
            sheet.Cell(row + 1, column + 1).Value = value.ValueKind == JsonValueKind.Number ? value.GetDouble() : value.GetString();
        }
}

// The info workbook in the layout that the client's ContestData reads: sheet 1 holds the project
// count in C2 and, from row 5, each project's file name (C) and task count (D); sheet 2 + i holds
// project i's tasks, one a row: content (B), score (C), category (D), hint (E).
static byte[] BuildInfo(SampleExam exam) => BuildWorkbook(workbook =>
{
    var info = workbook.AddWorksheet("Info");
    info.Cell(2, 3).Value = exam.Projects.Count;
    for (int i = 0; i < exam.Projects.Count; i++)
    {
        var project = exam.Projects[i];
        info.Cell(5 + i, 3).Value = project.FileName;
        info.Cell(5 + i, 4).Value = project.Tasks.Count;

        var tasks = workbook.AddWorksheet($"Project {i + 1}");
        for (int j = 0; j < project.Tasks.Count; j++)
        {
            tasks.Cell(1 + j, 2).Value = project.Tasks[j].Content;
            tasks.Cell(1 + j, 3).Value = project.Tasks[j].Score;
            tasks.Cell(1 + j, 4).Value = project.Tasks[j].Category;
            tasks.Cell(1 + j, 5).Value = project.Tasks[j].Hint;
        }
    }
});

static byte[] BuildWorkbook(Action<XLWorkbook> fill)
{
    using var workbook = new XLWorkbook();
    fill(workbook);
    using var output = new MemoryStream();
    workbook.SaveAs(output);
    return output.ToArray();
}
