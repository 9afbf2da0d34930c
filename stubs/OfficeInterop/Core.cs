// Stand-in for the Office primary interop types shared by Excel, Word and PowerPoint. Office is a
// host program that is not rebuilt: only the members the controllers call, as plain declarations.
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }

    public interface CommandBars
    {
        void ExecuteMso(string idMso);
    }
}
