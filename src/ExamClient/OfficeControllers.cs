/*
 * Drives PowerPoint and Word through COM automation for an exam. Each controller starts the Office
 * application, places its main window on the primary screen, opens project files named by
 * ContestData, and hands the open document to an AnswerGrader for marking. LoadContest must run
 * before any open, grading or answer call, because contestData and grader are only created there.
 * StartApp must run before opening files, because it sets the application object and the window
 * handle. Every open goes through CloseDocument first, which also restarts a dead application, so
 * each controller holds at most one document. GetUserAnswers joins the grader's flags with the
 * scores and content held in ContestData.
 */
using Strings;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace ExamClient
{
    /// <summary>
    /// Shared base for both controllers. It captures the primary screen size once, at construction,
    /// so window placement can turn WPF device-independent units into the pixel values MoveWindow
    /// expects.
    /// </summary>
    public abstract class OfficeController
    {
        /// <summary>
        /// Main window handle of the Office application. While it is zero, positioning, popup
        /// sweeping and Escape sending do nothing.
        /// </summary>
        protected nint officeHwnd;
        /// <summary>
        /// Pixel size of the primary screen as Windows Forms reports it. Dividing it by WPF's DIP
        /// size of the same screen gives the scale factor used for placement.
        /// </summary>
        protected int screenWidthPixel;
        protected int screenHeightPixel;

        /// <summary>
        /// Moves and resizes a window in screen pixels; passing true for bRepaint makes the window
        /// redraw after the move.
        /// </summary>
        [DllImport("user32.dll")]
        protected static extern bool MoveWindow(nint hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// The screen size is read only here, so a resolution change after construction is not seen
        /// by later positioning.
        /// </summary>
        protected OfficeController()
        {
            screenWidthPixel = Screen.PrimaryScreen.Bounds.Width;
            screenHeightPixel = Screen.PrimaryScreen.Bounds.Height;
        }

        public abstract void StartApp();

        /// <summary>
        /// Returns the first file in the folder whose name without extension matches, ignoring
        /// case, or null if none does. It serves as the fallback when the stored project path does
        /// not exist, so a project saved under a different extension is still found.
        /// </summary>
        protected string FindFileByName(string directory, string fileNameWithoutExt)
        {
            return Directory.GetFiles(directory).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(fileNameWithoutExt, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Contract shared by both controllers. Members that take num or project use it as the
        /// project index into ContestData and the grader's flag lists.
        /// </summary>
        public abstract void Close();
        public abstract void LoadContest(string filename, byte[] graderBytes, byte[] contestDataBytes);
        public abstract void OpenSlide(int num);
        public abstract void OpenFile(string path);
        public abstract void Save();
        public abstract void FocusSlide(int num);
        public abstract void DismissDialogs();
        public abstract void OpenSlideForGrading(int project);
        public abstract List<bool> GetSlideResults(int project);
        public abstract List<List<AlveVel.Models.UserAnswer>> GetUserAnswers();
        protected abstract void CloseDocument();
        public abstract void PositionWindowSplit();
        public abstract void PositionWindow();
        protected abstract bool IsAppRunning();
        public abstract void SweepPopups();
        public abstract string GetAnswerContent(int num, int index);
        public abstract string GetAnswerHint(int num, int index);
        public abstract int GetAnswerScore(int num, int index);
        public abstract int GetAnswerCount(int project);
        public abstract int GetSectionCount();
        public abstract ContestData GetContestData();
    }

    /// <summary>
    /// PowerPoint controller. It keeps one Application and at most one open Presentation, and
    /// recreates the application when COM probes show it has gone away.
    /// </summary>
    public class PowerPointController : OfficeController
    {
        private Microsoft.Office.Interop.PowerPoint.Application pptApp;
        private Microsoft.Office.Interop.PowerPoint.Presentation presentation;
        /// <summary>
        /// Created by LoadContest. Every path, count, score, category and restore call reads it, so
        /// LoadContest must come first.
        /// </summary>
        private ContestData contestData;
        private AnswerGrader grader;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

        /// <summary>
        /// Win32 keybd_event values: KEYEVENTF_KEYUP marks a key release, and 0x1B is the Escape
        /// virtual key.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const int VK_ESCAPE = 0x1B;

        public PowerPointController()
        {
        }

        /// <summary>
        /// Builds the contest data from the file name, a string-table value and the data bytes,
        /// then sizes the grader's flag lists from the per-project question counts. LoadGrader
        /// rethrows load failures, so a bad grader aborts the whole load.
        /// </summary>
        public override void LoadContest(string filename, byte[] graderBytes, byte[] contestDataBytes)
        {
            contestData = new ContestData(filename, StringTable.CachedString009(), contestDataBytes);
            grader = new AnswerGrader(contestData.GetProjectPaths(), graderBytes, contestData.GetQuestionCounts());
            grader.LoadGrader();
        }

        public override void StartApp()
        {
            // Creates the application from a COM class id kept in the string table, then makes it
            // visible.
            Type officeType = Type.GetTypeFromCLSID(new System.Guid(StringTable.CachedString167()));
            pptApp = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(officeType);
            pptApp.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;

            // The handle is read from the new Application object, so it belongs to the instance
            // just created.
            officeHwnd = pptApp.HWND;

            PositionWindow();
        }

        public override void SweepPopups()
        {
            // Does nothing until StartApp has recorded a window handle.
            if (officeHwnd == System.IntPtr.Zero) { return; }
            AlveVel.Helpers.OfficePopupCleaner.Sweep((int)officeHwnd, 5000, null);
        }

        public override void PositionWindow()
        {
            if (officeHwnd == System.IntPtr.Zero) { return; }

            var workArea = SystemParameters.WorkArea; // WPF's work area is in DIPs
            // Ratio of physical pixels to DIPs on the primary screen. For example, 2880 pixels
            // over 1920 DIPs gives 1.5 at 150% scaling, and every work-area coordinate below is
            // multiplied by it.
            double scaleX = screenWidthPixel / SystemParameters.PrimaryScreenWidth;
            double scaleY = screenHeightPixel / SystemParameters.PrimaryScreenHeight;

            int x = (int)(workArea.Left * scaleX);
            int y = (int)(workArea.Top * scaleY);
            int width = (int)(workArea.Width * scaleX);
            // The window takes the full work-area width but only 8/11 of its height, leaving the
            // lower part of the screen uncovered. For example, a 1040-DIP-tall work area at a
            // scale of 1.5 gives 1560 pixels, and 1560 * 8 / 11 = 1134 after integer division.
            int height = (int)(workArea.Height * scaleY) * 8 / 11;

            MoveWindow(officeHwnd, x, y, width, height, true);
        }

        public override void PositionWindowSplit()
        {
            if (officeHwnd == System.IntPtr.Zero) { return; }

            var workArea = SystemParameters.WorkArea; // WPF's work area is in DIPs
            double scaleX = screenWidthPixel / SystemParameters.PrimaryScreenWidth;
            double scaleY = screenHeightPixel / SystemParameters.PrimaryScreenHeight;

            // Compute position
            int width = (int)(workArea.Width * scaleX);
            int height = (int)(workArea.Height * scaleY);

            // The window covers the right three quarters of the work area at full height. With a
            // 2880-pixel width, x moves 720 pixels right of the left edge and the width passed to
            // MoveWindow is 2160.
            int x = (int)(workArea.Left * scaleX) + width / 4;
            int y = (int)(workArea.Top * scaleY);

            MoveWindow(officeHwnd, x, y, width * 3 / 4, height, true);
        }

        /// <summary>
        /// Replaces the open presentation with the file of project num. If the stored path is
        /// missing, a file with the same base name in the same folder is used instead.
        /// </summary>
        public override void OpenSlide(int num)
        {
            CloseDocument();

            var path = contestData.GetProjectPath(num);
            if (!System.IO.Path.Exists(path))
            {
                path = FindFileByName(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            }

            // The arguments are ReadOnly false, Untitled false and WithWindow true, so the file
            // opens editable, under its own name, in a visible window.
            presentation = pptApp.Presentations.Open(
                path,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoTrue
            );
        }

        /// <summary>
        /// Opens the path exactly as given, without the base-name fallback that OpenSlide uses.
        /// </summary>
        public override void OpenFile(string path)
        {
            CloseDocument();

            presentation = pptApp.Presentations.Open(
                path,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoTrue
            );
        }

        /// <summary>
        /// Returns quietly when nothing is open or the presentation no longer answers. Escape is
        /// sent first to close any open dialog before the COM save call.
        /// </summary>
        public override void Save()
        {
            if (presentation == null) { return; }
            if (!IsPresentationAlive()) { return; }
            DismissDialogs();
            presentation.Save();
        }

        public override void OpenSlideForGrading(int num)
        {
            CloseDocument();

            // The project is restored before opening so grading reads the restored file, then the
            // old flags of that project are cleared.
            contestData.RestoreProject(num);

            // Opens the restored project path directly. Unlike OpenSlide, there is no fallback by
            // base name here.
            presentation = pptApp.Presentations.Open(
                contestData.GetProjectPath(num),
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoTrue
            );

            grader.ResetAnswers(num);
        }

        /// <summary>
        /// Probes the application by reading Version; a disconnected COM server makes the read
        /// throw, which counts as not running. Exception types other than the two caught below
        /// still propagate.
        /// </summary>
        protected override bool IsAppRunning()
        {
            if (pptApp == null) return false;
            try
            {
                _ = pptApp.Version;
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads Name as a liveness probe. Any exception counts as not alive.
        /// </summary>
        private bool IsPresentationAlive()
        {
            if (presentation == null) return false;
            try
            {
                _ = presentation.Name;
                return true;
            }
            catch { return false; }
        }

        protected override void CloseDocument()
        {
            // Close the presentation only if it's actually alive.
            if (IsPresentationAlive())
            {
                try { presentation.Close(); } catch { /* ignore */ }
            }
            // Always release the COM handle if we still hold one.
            if (presentation != null)
            {
                // ReleaseComObject drops the runtime wrapper's reference to the presentation. The
                // field is cleared so later probes and opens see no document.
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(presentation); } catch { /* ignore */ }
                presentation = null;
            }

            // Re-use the still-alive PowerPoint process; if it cannot be used, recreate it.
            if (IsAppRunning())
            {
                try
                {
                    // A hidden but live application is made visible again, and the return skips
                    // the restart below. If these Visible calls throw, control falls through and
                    // the app is treated as dead.
                    if (pptApp.Visible != Microsoft.Office.Core.MsoTriState.msoTrue) pptApp.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                    return;
                }
                catch { /* fall through to recreate */ }
            }
            // pptApp dead: release stale ref and recreate.
            if (pptApp != null)
            {
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(pptApp); } catch { /* ignore */ }
                pptApp = null;
            }
            // Two collections around WaitForPendingFinalizers let the released COM wrappers
            // finalize before a new PowerPoint instance is started.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            // StartApp creates a new instance and repositions its window, so a caller that opens a
            // file right after CloseDocument gets a working application.
            StartApp();
        }

        /// <summary>
        /// Shutdown order: close the document, clean up the contest's temporary files, then quit
        /// and release PowerPoint. Errors from quitting are swallowed, so Close completes even when
        /// the application is already gone.
        /// </summary>
        public override void Close()
        {
            CloseDocument();
            contestData?.CleanupTempFiles();
            if (pptApp != null)
            {
                try
                {
                    pptApp.Quit();
                    Marshal.ReleaseComObject(pptApp);
                    pptApp = null;
                }
                catch (Exception) { }
            }
            
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Grades whatever presentation is currently open, so OpenSlideForGrading for the same
        /// project should come first. The returned list also replaces that project's flags inside
        /// the grader.
        /// </summary>
        public override List<bool> GetSlideResults(int num)
        {
            return grader.GradeSlide(num, presentation);
        }

        public override List<List<AlveVel.Models.UserAnswer>> GetUserAnswers()
        {
            // Walks projects and questions using the counts from contestData and takes the grader
            // flag at the same indexes. For example, two projects with 3 and 4 questions give
            // inner lists of 3 and 4 UserAnswer entries.
            var results = grader.GetAnswers();
            var listResult = new List<List<AlveVel.Models.UserAnswer>>();
            for (int i = 0; i < GetSectionCount(); i++)
            {
                listResult.Add(new List<AlveVel.Models.UserAnswer>());
                for (int j = 0; j < GetAnswerCount(i); j++)
                {
                    listResult[i].Add(new AlveVel.Models.UserAnswer
                    {
                        Content = GetAnswerContent(i, j),
                        IsCorrect = results[i][j],
                        Score = GetAnswerScore(i, j),
                        Category = contestData.GetCategory(i, j)
                    });
                }
            }
            return listResult;
        }

        /// <summary>
        /// Brings the main window forward and sends Escape twice to close an open dialog or menu.
        /// </summary>
        private void SendEscapeKeys()
        {
            // Does nothing without a window handle. Each Escape is sent as a key-down followed by
            // a key-up, and the pauses give the window time to take focus and handle each key.
            if (officeHwnd == System.IntPtr.Zero) { return; }

            SetForegroundWindow(officeHwnd);
            Thread.Sleep(100);

            keybd_event(VK_ESCAPE, 0, 0, 0);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, 0);
            Thread.Sleep(100);

            keybd_event(VK_ESCAPE, 0, 0, 0);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, 0);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Adds 200 ms to the 500 ms of pauses in SendEscapeKeys, so each call blocks the thread
        /// for about 700 ms.
        /// </summary>
        public override void DismissDialogs()
        {
            if (pptApp == null) { return; }
            SendEscapeKeys();
            Thread.Sleep(200);
        }

        /// <summary>
        /// Returns quietly if nothing has been opened yet. Otherwise it makes sure a live
        /// presentation exists, clears dialogs and activates the first document window. When there
        /// are unsaved changes, it runs a string-table ribbon command and waits up to 10 seconds
        /// for Saved to become true; any failure is rethrown with a string-table prefix.
        /// </summary>
        public override void FocusSlide(int num)
        {
            if (pptApp == null || presentation == null)
            {
                return;
            }

            // Recover / re-create PowerPoint if needed -- but only when truly dead.
            if (!IsPresentationAlive())
            {
                // If only the presentation died, the running app is reused; if the app itself
                // died, it is released and restarted the same way CloseDocument does it.
                if (IsAppRunning())
                {
                    try { if (pptApp.Visible != Microsoft.Office.Core.MsoTriState.msoTrue) pptApp.Visible = Microsoft.Office.Core.MsoTriState.msoTrue; } catch { /* ignore */ }
                }
                else
                {
                    if (pptApp != null)
                    {
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(pptApp); } catch { /* ignore */ }
                        pptApp = null;
                    }
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    System.GC.Collect();
                    StartApp();
                }
                // Re-open the presentation.
                var path = contestData.GetProjectPath(num);
                // Uses the same base-name fallback as OpenSlide when the stored path is missing.
                if (!System.IO.Path.Exists(path))
                {
                    path = FindFileByName(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                }
                presentation = pptApp.Presentations.Open(
                    path,
                    Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoTrue
                );
            }

            DismissDialogs();

            try
            {
                // Office collections start at 1, so Windows[1] is the first window. The Count
                // check avoids an index error when the presentation has no window.
                if (presentation.Windows.Count > 0)
                {
                    presentation.Windows[1].Activate();
                }

                // Skip busy COM save if document has no unsaved modifications.
                if (presentation.Saved == Microsoft.Office.Core.MsoTriState.msoTrue) return;

                // Runs a ribbon command by its id from the string table; the loop below then waits
                // for the presentation to report itself saved.
                pptApp.CommandBars.ExecuteMso(StringTable.CachedString164());

                // Wait until presentation is saved (with timeout)
                const int timeoutMs = 10000; // 10s safeguard
                int waited = 0;
                // Polls every 50 ms, which allows at most 200 checks within the 10-second limit.
                // DoEvents keeps this thread's message queue pumping while it waits.
                while (waited < timeoutMs)
                {
                    try
                    {
                        if (presentation.Saved == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            break;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // Ignore transient COM issues; retry / rely on timeout
                    }

                    System.Threading.Thread.Sleep(50);
                    waited += 50;
                    System.Windows.Forms.Application.DoEvents();
                }

                // After the loop ends, Saved is read once more, and a presentation that is still
                // unsaved raises a string-table error.
                if (presentation.Saved != Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    throw new Exception(StringTable.CachedString168());
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the timeout error above, is rewrapped
                // with the same prefix, so callers receive the cause only as message text.
                throw new Exception(StringTable.CachedString166() + ex.Message);
            }
        }

        /// <summary>
        /// These accessors pass the project and question indexes unchanged to contestData.
        /// </summary>
        public override string GetAnswerContent(int num, int index)
        {
            return contestData.GetContent(num, index);
        }

        public override int GetAnswerScore(int num, int index)
        {
            return contestData.GetScore(num, index);
        }

        public override int GetAnswerCount(int project)
        {
            return contestData.GetQuestionCount(project);
        }

        public override string GetAnswerHint(int num, int index)
        {
            return contestData.GetHint(num, index);
        }

        public override int GetSectionCount()
        {
            return contestData.GetProjectCount();
        }

        public override ContestData GetContestData() {return contestData;}
    }

    /// <summary>
    /// Word controller. It follows the same life cycle as the PowerPoint controller, but it finds
    /// its window handle through the process list and closes documents without saving.
    /// </summary>
    public class WordController: OfficeController
    {
        private Microsoft.Office.Interop.Word.Application wordApp;
        private Microsoft.Office.Interop.Word.Document document;
        private ContestData contestData;
        private AnswerGrader grader;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const int VK_ESCAPE = 0x1B;
        /// <summary>
        /// Returns the most recently active popup owned by a window, or the window itself when
        /// there is none, so the Escape keys land on an open dialog.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetLastActivePopup(IntPtr hWnd);
        public WordController()
        {
        }

        public override void LoadContest(string filename, byte[] graderBytes, byte[] contestDataBytes)
        {
            // Same as the PowerPoint load, except a different string-table value is passed to
            // ContestData.
            contestData = new ContestData(filename, StringTable.CachedString008(), contestDataBytes);
            grader = new AnswerGrader(contestData.GetProjectPaths(), graderBytes, contestData.GetQuestionCounts());
            grader.LoadGrader();
        }

        public override void StartApp()
        {
            // Creates Word from a COM class id kept in the string table and shows it. The 500 ms
            // pause gives the new window time to appear before the process list is read.
            Type officeType = Type.GetTypeFromCLSID(new System.Guid(StringTable.CachedString169()));
            wordApp = (Microsoft.Office.Interop.Word.Application)Activator.CreateInstance(officeType);
            wordApp.Visible = true;

            System.Threading.Thread.Sleep(500);

            // Take the main window of the most recently listed Word process.
            var wordProcess = Process.GetProcessesByName(StringTable.CachedString170());
            // If no process matches the name, the handle stays zero, and positioning and popup
            // handling then do nothing.
            officeHwnd = wordProcess.Length > 0 ? wordProcess.Last().MainWindowHandle
                                                : System.IntPtr.Zero;

            PositionWindow();
        }

        public override void SweepPopups()
        {
            if (officeHwnd == System.IntPtr.Zero) { return; }
            AlveVel.Helpers.OfficePopupCleaner.Sweep((int)officeHwnd, 5000, null);
        }

        /// <summary>
        /// Same geometry as the PowerPoint PositionWindow: full work-area width, 8/11 of its
        /// height, anchored at the top left.
        /// </summary>
        public override void PositionWindow()
        {
            if (officeHwnd == System.IntPtr.Zero) { return; }
            
            var workArea = SystemParameters.WorkArea; // WPF's work area is in DIPs
            double scaleX = screenWidthPixel / SystemParameters.PrimaryScreenWidth;
            double scaleY = screenHeightPixel / SystemParameters.PrimaryScreenHeight;

            int x = (int)(workArea.Left * scaleX);
            int y = (int)(workArea.Top * scaleY);
            int width = (int)(workArea.Width * scaleX);
            int height = (int)(workArea.Height * scaleY) * 8 / 11;

            MoveWindow(officeHwnd, x, y, width, height, true);
        }

        /// <summary>
        /// Unlike the PowerPoint probe, any exception raised while reading Version counts as not
        /// running.
        /// </summary>
        protected override bool IsAppRunning()
        {
            if (wordApp == null) return false;
            try
            {
                _ = wordApp.Version;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Covers the right three quarters of the work area at full height, the same layout as the
        /// PowerPoint split.
        /// </summary>
        public override void PositionWindowSplit()
        {
            if (officeHwnd == System.IntPtr.Zero) { return; }

            var workArea = SystemParameters.WorkArea; // WPF's work area is in DIPs
            double scaleX = screenWidthPixel / SystemParameters.PrimaryScreenWidth;
            double scaleY = screenHeightPixel / SystemParameters.PrimaryScreenHeight;

            // Compute position
            int width = (int)(workArea.Width * scaleX);
            int height = (int)(workArea.Height * scaleY);

            int x = (int)(workArea.Left * scaleX) + width / 4;
            int y = (int)(workArea.Top * scaleY);

            MoveWindow(officeHwnd, x, y, width * 3 / 4, height, true);
        }

        /// <summary>
        /// Replaces the open document with the file of project num, using the base-name fallback
        /// when the stored path is missing.
        /// </summary>
        public override void OpenSlide(int num)
        {
            CloseDocument();
            var path = contestData.GetProjectPath(num);
            if (!System.IO.Path.Exists(path))
            {
                path = FindFileByName(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            }
            // Documents.Open takes its file name by reference as an object, so the path is first
            // stored in a local.
            object oPath = path;
            document = wordApp.Documents.Open(ref oPath);
        }

        public override void OpenFile(string path)
        {
            CloseDocument();

            object oPath = path;
            document = wordApp.Documents.Open(ref oPath);
        }

        /// <summary>
        /// Background save is turned off so the save finishes before the method returns. It is set
        /// back to true in finally, even if the save throws, whatever its value was before.
        /// </summary>
        public override void Save()
        {
            if (document == null) { return; }
            if (!IsAppRunning()) { return; }
            DismissDialogs();

            wordApp.Options.BackgroundSave = false;
            try
            {
                document.Save();
            }
            finally
            {
                wordApp.Options.BackgroundSave = true;
            }
        }

        /// <summary>
        /// Restores the project, opens it without the base-name fallback and then clears that
        /// project's old flags, in the same order as the PowerPoint version.
        /// </summary>
        public override void OpenSlideForGrading(int num)
        {
            CloseDocument();

            contestData.RestoreProject(num);
            object oPath = contestData.GetProjectPath(num);
            document = wordApp.Documents.Open(ref oPath);

            grader.ResetAnswers(num);
        }

        /// <summary>
        /// Unlike the PowerPoint version, a failing Close is rethrown here with only its message.
        /// When Word is not running, it is quit, released and restarted instead.
        /// </summary>
        protected override void CloseDocument()
        {
            // Word app still alive: only close the open document.
            if (IsAppRunning())
            {
                if (document != null)
                {
                    try
                    {
                        // The document is closed with wdDoNotSaveChanges, so any edits not saved
                        // by Save or FocusSlide are discarded.
                        object SaveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                        document.Close(ref SaveChanges);
                        Marshal.ReleaseComObject(document);
                    }
                    catch (Exception ex) { throw new Exception(ex.Message); }
                    // Cleared even when Close fails, e.g. on a document the user already closed,
                    // so the next open does not fail on it again.
                    finally { document = null; }
                }
            }
            else
            {
                if (wordApp != null)
                {
                    try
                    {
                        object SaveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                        // Errors from quitting are swallowed, and StartApp runs afterwards in
                        // either case to provide a fresh instance.
                        wordApp.Quit(ref SaveChanges);
                        Marshal.ReleaseComObject(wordApp);
                        wordApp = null;
                    }
                    catch (Exception) { }
                }
                StartApp();
            }
        }

        /// <summary>
        /// Same order as the PowerPoint Close, but Word is told to quit without saving open
        /// documents.
        /// </summary>
        public override void Close()
        {            
            CloseDocument();
            contestData?.CleanupTempFiles();
            if (wordApp != null)
            {
                try
                {
                    object SaveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                    wordApp.Quit(ref SaveChanges);
                    Marshal.ReleaseComObject(wordApp);
                    wordApp = null;
                }
                catch (Exception) { }
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Grades the open Word document. Open the project with OpenSlideForGrading first so the
        /// grader reads the restored file.
        /// </summary>
        public override List<bool> GetSlideResults(int num)
        {
            return grader.GradeSlide(num, document);
        }

        /// <summary>
        /// Builds the UserAnswer lists the same way as the PowerPoint GetUserAnswers, pairing flags
        /// at matching project and question indexes.
        /// </summary>
        public override List<List<AlveVel.Models.UserAnswer>> GetUserAnswers()
        {
            var results = grader.GetAnswers();
            var listResult = new List<List<AlveVel.Models.UserAnswer>>();
            for (int i = 0; i < GetSectionCount(); i++)
            {
                listResult.Add(new List<AlveVel.Models.UserAnswer>());
                for (int j = 0; j < GetAnswerCount(i); j++)
                {
                    listResult[i].Add(new AlveVel.Models.UserAnswer
                    {
                        Content = GetAnswerContent(i, j),
                        IsCorrect = results[i][j],
                        Score = GetAnswerScore(i, j),
                        Category = contestData.GetCategory(i, j)
                    });
                }
            }
            return listResult;
        }

        private void SendEscapeKeys()
        {
            if (officeHwnd == System.IntPtr.Zero) { return; }

            // Focus the last active popup of the main window, then send Escape to it.
            SetForegroundWindow(GetLastActivePopup(officeHwnd));
            Thread.Sleep(100);

            keybd_event(VK_ESCAPE, 0, 0, 0);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, 0);
            Thread.Sleep(100);
            keybd_event(VK_ESCAPE, 0, 0, 0);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, 0);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Adds 200 ms after the Escape keys, for about 700 ms of blocking in total, as in the
        /// PowerPoint controller.
        /// </summary>
        public override void DismissDialogs()
        {
            if (wordApp == null) { return; }
            SendEscapeKeys();
            Thread.Sleep(200);
        }

        /// <summary>
        /// Returns quietly if nothing has been opened yet. A dead Word is quit, released and
        /// restarted, and the project is reopened with the base-name fallback. Then dialogs are
        /// cleared and a string-table ribbon command runs with background save off, waiting up to
        /// 10 seconds for Saved.
        /// </summary>
        public override void FocusSlide(int num)
        {
            if (wordApp == null || document == null)
            {
                return;
            }

            // Re-create Word and re-open the document if the app is dead.
            if (!IsAppRunning())
            {
                if (wordApp != null) 
                { 
                    try
                    {
                        object SaveChanges = Microsoft.Office.Interop.Word.WdSaveOptions.wdDoNotSaveChanges;
                        wordApp.Quit(ref SaveChanges);
                        Marshal.ReleaseComObject(wordApp);
                        wordApp = null;
                    }
                    catch (Exception) { }
                } 
                StartApp();
                var fallbackPath = contestData.GetProjectPath(num);
                if (!System.IO.Path.Exists(fallbackPath))
                {
                    fallbackPath = FindFileByName(Path.GetDirectoryName(fallbackPath), Path.GetFileNameWithoutExtension(fallbackPath));
                }
                object fallbackPathObj = fallbackPath;
                document = wordApp.Documents.Open(ref fallbackPathObj);
            }

            DismissDialogs();

            // Suppress Word's background save while the document is committed.
            wordApp.Options.BackgroundSave = false;
            try
            {
                document.Activate();
                // Unlike the PowerPoint version, the command runs even when the document already
                // reports no unsaved changes.
                wordApp.CommandBars.ExecuteMso(StringTable.CachedString164());

                const int timeoutMs = 10000;
                int waited = 0;
                // Saved is checked every 50 ms, so at most 200 passes fit within the 10-second
                // limit; DoEvents keeps the message queue moving between checks.
                while (waited < timeoutMs)
                {
                    try
                    {
                        if (document.Saved)
                            break;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // ignore transient COM issues; rely on timeout
                    }

                    System.Threading.Thread.Sleep(50);
                    waited += 50;
                    System.Windows.Forms.Application.DoEvents();
                }

                // Final check after the loop. A document that is still unsaved raises the
                // string-table error, which the catch below rewraps with the common prefix.
                if (!document.Saved)
                {
                    throw new Exception(StringTable.CachedString171());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(StringTable.CachedString166() + ex.Message);
            }
            finally
            {
                // Background save is re-enabled in every case, including after a timeout or a
                // failed command.
                wordApp.Options.BackgroundSave = true;
            }
        }

        /// <summary>
        /// These accessors pass the project and question indexes unchanged to contestData, as in
        /// the PowerPoint controller.
        /// </summary>
        public override string GetAnswerContent(int num, int index)
        {
            return contestData.GetContent(num, index);
        }

        public override string GetAnswerHint(int num, int index)
        {
            return contestData.GetHint(num, index);
        }

        public override int GetAnswerScore (int num, int index) {
            return contestData.GetScore(num, index);
        }

        public override int GetAnswerCount(int project)
        {
            return contestData.GetQuestionCount(project);
        }

        public override int GetSectionCount()
        {
            return contestData.GetProjectCount();
        }

        public override ContestData GetContestData() { return contestData; }
    }
}
