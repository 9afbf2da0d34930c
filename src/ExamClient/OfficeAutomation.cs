using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace ExamClient
{
    public class OfficeAutomation : OfficeController
    {
        private Microsoft.Office.Interop.Excel.Application excelApp;
        private Microsoft.Office.Interop.Excel.Workbook workBook;
        private ContestData contestData;
        private AnswerGrader grader;

        // Keyboard P/Invoke constants used to dismiss leftover modal dialogs.
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const int VK_ESCAPE = 0x1B;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

        public OfficeAutomation()
        {
        }

        //Nạp contestData chứa danh sách câu hỏi, số lượng project và khởi tạo grader
        public override void LoadContest(string path, byte[] ansBytes, byte[] xlsxBytes)
        {
            // The second constructor argument is not read by ContestData.
            contestData = new ContestData(path, Strings.StringTable.CachedString007(), xlsxBytes);
            grader = new AnswerGrader(contestData.GetProjectPaths(), ansBytes, contestData.GetQuestionCounts());
            grader.LoadGrader();
        }

        //Khởi tạo đối tượng excel app với baseline settings
        public override void StartApp()
        {
            // A COM instance is created from a class ID; every restart creates a new process and
            // window handle.
            excelApp = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(Strings.StringTable.CachedString163())));
            excelApp.Visible = true;

            // Stored so popup sweeping, positioning and key sending target this instance's window.
            officeHwnd = excelApp.Hwnd;

            PositionWindow();
        }

        /// <summary>
        /// Dismiss Excel startup popups belonging to the current Office HWND.
        /// </summary>
        //Đóng những thứ dư thừa liên quan đến cửa sổ khởi động của Excel Office
        public override void SweepPopups()
        {
            if (officeHwnd == IntPtr.Zero) return;
            // Sweeps popups belonging to the current window with a limit of 5000.
            AlveVel.Helpers.OfficePopupCleaner.Sweep((int)officeHwnd, 5000, null);
        }

        /// <summary>
        /// Move and resize this Excel instance to the full work area width and 8/11 of its height.
        /// </summary>
        public override void PositionWindow()
        {
            if (officeHwnd == IntPtr.Zero) return;

            Rect targetBounds = SystemParameters.WorkArea;

            // Scale converts WPF device-independent units to physical pixels, since MoveWindow
            // works in pixels.
            double scaleX = screenWidthPixel / SystemParameters.PrimaryScreenWidth;
            double scaleY = screenHeightPixel / SystemParameters.PrimaryScreenHeight;

            int targetX = (int)(targetBounds.Left * scaleX);
            int targetY = (int)(targetBounds.Top * scaleY);
            int targetWidth = (int)(targetBounds.Width * scaleX);
            // Height uses 8/11 of the work area; for example, 1040 pixels gives 756.
            int targetHeight = (int)(targetBounds.Height * scaleY) * 8 / 11;

            MoveWindow(officeHwnd, targetX, targetY, targetWidth, targetHeight, true);
        }

        public override void PositionWindowSplit()
        {
            if (officeHwnd == IntPtr.Zero) return;

            Rect targetBounds = SystemParameters.WorkArea;

            double scaleX = screenWidthPixel / SystemParameters.PrimaryScreenWidth;
            double scaleY = screenHeightPixel / SystemParameters.PrimaryScreenHeight;

            int parentWidth = (int)(targetBounds.Width * scaleX);
            int parentHeight = (int)(targetBounds.Height * scaleY);

            // Window takes the right three quarters; for example, 1920 pixels wide gives x = 480
            // and width = 1440.
            int targetX = (int)(targetBounds.Left * scaleX) + parentWidth / 4;
            int targetY = (int)(targetBounds.Top * scaleY);
            int targetWidth = parentWidth * 3 / 4;
            int targetHeight = parentHeight;

            MoveWindow(officeHwnd, targetX, targetY, targetWidth, targetHeight, true);
        }

        protected override bool IsAppRunning()
        {
            if (excelApp == null) return false;
            try
            {
                // Once the user closes Excel, reading Visible throws COMException, which counts as
                // not running.
                return excelApp.Visible;
            }
            catch (COMException)
            {
                return false;
            }
        }

        //Mở Project Windows với đường dẫn
        public override void OpenSlide(int index)
        {
            // Also restarts Excel if it is no longer running, so excelApp is valid below.
            CloseDocument();
            string projectPath = contestData.GetProjectPath(index);
            if (!Path.Exists(projectPath))
            {
                // Falls back to a file with the same base name, in case the saved file's extension
                // changed.
                projectPath = FindFileByName(Path.GetDirectoryName(projectPath), Path.GetFileNameWithoutExtension(projectPath));
            }

            workBook = excelApp.Workbooks.Open(projectPath,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        //Mở Ans Windows với đường dẫn
        public override void OpenFile(string ansPath)
        {
            CloseDocument();
            workBook = excelApp.Workbooks.Open(ansPath,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        //Lưu workbook hiện tại sau khi đã gỡ các hộp thoại còn mở
        public override void Save()
        {
            if (workBook == null) return;
            if (!IsAppRunning()) return;
            // Modal dialogs make Save fail, so they are cleared first.
            DismissDialogs();
            workBook.Save();
        }

        //Đặt lại project từ đề gốc, mở lại và xóa đáp án cũ trong grader
        public override void OpenSlideForGrading(int index)
        {
            CloseDocument();
            // The project is reset before reopening, so grading always starts from the original
            // file.
            contestData.RestoreProject(index);
            workBook = excelApp.Workbooks.Open(contestData.GetProjectPath(index),
                  Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                  Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // Previous grading results for this project are cleared along with the file.
            grader.ResetAnswers(index);
        }

        //Đóng workbook hiện tại; nếu Excel không còn chạy thì khởi động lại
        protected override void CloseDocument()
        {
            if (IsAppRunning())
            {
                if (workBook != null)
                {
                    try
                    {
                        workBook.Close(false, Type.Missing, Type.Missing);
                        // Releasing the COM reference stops the workbook from keeping the Excel
                        // process alive.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(workBook);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }
                    finally
                    {
                        // Cleared even when Close fails, e.g. on a workbook the user already
                        // closed, so the next open does not fail on it again.
                        workBook = null;
                    }

                }
            }
            else
            {
                if (excelApp != null)
                {
                    try
                    {
                        excelApp.Quit();
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        excelApp = null;
                    }
                    catch (Exception)
                    {
                    }
                }
                // Excel is restarted whenever it is found closed, so a user who closes it gets a
                // fresh instance.
                StartApp();
            }
        }

        //Khi đóng cửa sổ hiện tại và Excel Applicatiom
        public override void Close()
        {
            // May restart Excel just before quitting it, when it was already closed.
            CloseDocument();

            if (contestData != null)
            {
                // Temp files are removed before Excel quits, so any open files may still be locked
                // and deletion may not happen.
                contestData.CleanupTempFiles();
            }

            if (excelApp != null)
            {
                try
                {
                    excelApp.Quit();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                    excelApp = null;
                }
                catch (Exception) { }
            }
            // Collecting and waiting for finalizers lets remaining COM wrappers release Excel so
            // the process can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        //Yêu cầu grader chấm bài
        public override List<bool> GetSlideResults(int index)
        {
            // Grades the open workbook, so the caller must have opened project index first.
            return grader.GradeSlide(index, workBook);
        }

        //Lấy đáp án cho việc xuất report
        public override List<List<AlveVel.Models.UserAnswer>> GetUserAnswers()
        {
            var gradeList = grader.GetAnswers();
            var answerList = new List<List<AlveVel.Models.UserAnswer>>();
            for (int i = 0; i < GetSectionCount(); i++)
            {
                answerList.Add(new List<AlveVel.Models.UserAnswer>());
                for (int j = 0; j < GetAnswerCount(i); j++)
                {
                    answerList[i].Add(new AlveVel.Models.UserAnswer
                    {
                        Content = GetAnswerContent(i, j),
                        IsCorrect = gradeList[i][j],
                        Score = this.GetAnswerScore(i, j),
                        Category = contestData.GetCategory(i, j)
                    });
                }
            }

            return answerList;
        }

        /// <summary>
        /// Brings Excel to the foreground and sends Escape twice to clear
        /// transient modal state that would otherwise block the next operation.
        /// </summary>
        private void SendEscapeKeys()
        {
            if (officeHwnd == IntPtr.Zero) return;
            SetForegroundWindow(officeHwnd);
            // Short pauses let the foreground change and each key press reach Excel before the
            // next one.
            Thread.Sleep(100);
            keybd_event(VK_ESCAPE, 0, 0, 0);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, 0);
            Thread.Sleep(100);
            // A second Escape closes a second layer, such as a dialog opened over a cell edit.
            keybd_event(VK_ESCAPE, 0, 0, 0);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, 0);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Clears modal state, then waits (up to about 1 s) for Excel to report Ready
        /// so the next COM call is not rejected.
        /// </summary>
        public override void DismissDialogs()
        {
            if (excelApp == null) return;

            this.SendEscapeKeys();

            int retries = 0;
            // Waits at most 10 × 100 ms; continues even if Excel is still not ready.
            while (!excelApp.Ready && retries++ < 10)
            {
                Thread.Sleep(100);
            }
        }

        //Đưa project hiện tại lên và lưu lại trước khi kiểm tra bài
        //Nếu Excel đã bị đóng thì khởi động lại và mở lại project
        public override void FocusSlide(int index)
        {
            // Does nothing if no project was ever opened.
            if (excelApp == null || workBook == null) return;

            // Nếu Excel không còn chạy thì khởi động lại
            if (!IsAppRunning())
            {
                if (excelApp != null)
                {
                    try
                    {
                        excelApp.Quit();
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        excelApp = null;
                    }
                    catch (Exception)
                    {
                    }
                }
                StartApp();
                string projectPath = contestData.GetProjectPath(index);
                if (!Path.Exists(projectPath))
                {
                    projectPath = FindFileByName(Path.GetDirectoryName(projectPath), Path.GetFileNameWithoutExtension(projectPath));
                }
                workBook = excelApp.Workbooks.Open(projectPath,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }

            //Yêu cầu excel đừng busy
            DismissDialogs();
            //Kích hoạt workbook rồi chờ đến khi workbook được lưu
            try
            {
                workBook.Activate();
                // Triggers the close command, which shows Excel's own save prompt; the loop below
                // waits for Saved to become true.
                excelApp.CommandBars.ExecuteMso("AppStartClose");

                int waited = 0;
                while (waited < 10000)
                {
                    // Excel may reject COM calls while the prompt is open, so those errors are
                    // skipped.
                    try { if (workBook.Saved) break; }
                    catch (COMException) { /* busy, bỏ qua */ }
                    Thread.Sleep(50);
                    waited += 50;

                    // Pumping messages keeps this window responsive during the wait of up to 10
                    // seconds.
                    System.Windows.Forms.Application.DoEvents();
                }

                if (!workBook.Saved)
                    throw new Exception("Lưu thất bại");
            }
            catch (Exception ex)
            {
                throw new Exception("Không thể lưu bài của em: " + ex.Message);
            }
        }

        //Lấy câu hỏi i,j chuyển tiếp cho contestData
        public override string GetAnswerContent(int i, int j)
        {
            return contestData.GetContent(i, j);
        }

        //Lấy hint của câu hỏi i,j chuyển tiếp cho contestData
        public override string GetAnswerHint(int i, int j)
        {
            return contestData.GetHint(i, j);
        }

        //Lấy điểm từng phần của câu hỏi i, j chuyển tiếp cho contestData
        public override int GetAnswerScore(int i, int j)
        {
            return contestData.GetScore(i, j);
        }

        //Lấy số lượng câu hỏi của project i chuyển tiếp cho contestData
        public override int GetAnswerCount(int i)
        {
            return contestData.GetQuestionCount(i);
        }

        //Lấy số lượng project chuyển tiếp cho contestData
        public override int GetSectionCount()
        {
            return contestData.GetProjectCount();
        }


        //Trả về contestData khi cần thiết sau này
        public override ContestData GetContestData()
        {
            return contestData;
        }
    }
}
