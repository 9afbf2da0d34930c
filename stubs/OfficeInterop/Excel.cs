// Stand-in for the Excel primary interop types: only the members the Excel controller calls.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool Visible { get; set; }
        int Hwnd { get; }
        bool Ready { get; }
        Workbooks Workbooks { get; }
        CommandBars CommandBars { get; }
        void Quit();
    }

    public interface Workbooks
    {
        /// <summary>
        /// The real interop makes each argument after Filename optional; here all are required.
        /// </summary>
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad);
    }

    public interface Workbook
    {
        bool Saved { get; set; }
        void Activate();
        void Save();
        void Close(object SaveChanges, object Filename, object RouteWorkbook);
    }
}
