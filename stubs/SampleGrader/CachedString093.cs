// Stand-in for the grader assembly that the exam server sends with an exam: it grades the sample
// exam of stubs/ExamServer (sample-exam.json). AnswerGrader finds the type and its two methods by
// the names that string-table entries 093, 095 and 096 give; with the stand-in table those are
// their own names. Each task is graded from the saved project workbook at its path.
using ClosedXML.Excel;

public class CachedString093
{
    /// <summary>
    /// One rule a task, per project, in the order of the tasks in sample-exam.json.
    /// </summary>
    private static readonly Func<XLWorkbook, bool>[][] Rules =
    {
        new Func<XLWorkbook, bool>[]
        {
            wb => IsFormulaWithValue(wb.Worksheet("Sales").Cell("D2"), 200),
            wb => IsFormulaWithValue(wb.Worksheet("Sales").Cell("D3"), 350) && IsFormulaWithValue(wb.Worksheet("Sales").Cell("D4"), 150),
            wb => wb.Worksheet("Sales").Range("A1:D1").Cells().All(c => c.Style.Font.Bold)
        },
        new Func<XLWorkbook, bool>[]
        {
            wb => IsFormulaWithValue(wb.Worksheet(1).Cell("B5"), 1950),
            wb => wb.Worksheets.Contains("Expenses")
        }
    };

    private readonly List<string> _projectPaths;

    public CachedString093(List<string> projectPaths)
    {
        _projectPaths = projectPaths;
    }

    /// <summary>
    /// Takes the document that is open in Office; the rules read the saved workbook instead.
    /// </summary>
    public void CachedString095(object document)
    {
    }

    public List<bool> CachedString096(int project)
    {
        // Excel holds the open project for writing, so it is read through a stream that shares it.
        using var stream = new FileStream(_projectPaths[project], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new XLWorkbook(stream);
        return Rules[project].Select(rule => rule(workbook)).ToList();
    }

    private static bool IsFormulaWithValue(IXLCell cell, double value) =>
        cell.HasFormula && cell.Value.IsNumber && cell.Value.GetNumber() == value;
}
