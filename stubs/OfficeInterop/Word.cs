// Stand-in for the Word primary interop types: only the members the Word controller calls.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0
    }

    public interface Application
    {
        bool Visible { get; set; }
        string Version { get; }
        Documents Documents { get; }
        Options Options { get; }
        CommandBars CommandBars { get; }
        void Quit(ref object SaveChanges);
    }

    public interface Documents
    {
        /// <summary>
        /// The real method takes further optional ref arguments after FileName.
        /// </summary>
        Document Open(ref object FileName);
    }

    public interface Options
    {
        bool BackgroundSave { get; set; }
    }

    public interface Document
    {
        bool Saved { get; set; }
        void Activate();
        void Save();
        void Close(ref object SaveChanges);
    }
}
