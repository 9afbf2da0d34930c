// Stand-in for the PowerPoint primary interop types: only the members the PowerPoint controller
// calls.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public interface Application
    {
        MsoTriState Visible { get; set; }
        int HWND { get; }
        string Version { get; }
        Presentations Presentations { get; }
        CommandBars CommandBars { get; }
        void Quit();
    }

    public interface Presentations
    {
        /// <summary>
        /// The real method gives ReadOnly, Untitled and WithWindow defaults; here each must be
        /// passed.
        /// </summary>
        Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow);
    }

    public interface Presentation
    {
        string Name { get; }
        MsoTriState Saved { get; set; }
        DocumentWindows Windows { get; }
        void Save();
        void Close();
    }

    public interface DocumentWindows
    {
        int Count { get; }
        DocumentWindow this[int index] { get; }
    }

    public interface DocumentWindow
    {
        void Activate();
    }
}
