/*
 * A WPF window that drives a timed, multi-project task session against an automated office
 * application, which it reaches through an OfficeController held in _officeManager. The caller
 * first calls InitOffice to pick a controller, start the app and open an extracted file, then
 * calls InputFile to load the contest, build the question buttons and start the countdown.
 * Navigation methods keep currentProject and currentButtonQuestion in step with three parallel
 * per-project lists of buttons, completion icons and flag icons, all indexed [project][question].
 * Grading, restarting and checking run controller calls on a worker thread behind LoadingOverlay.
 * SummaryUI feeds question choices back in, and Window_Closing tears down the summary, the
 * controller and the child windows.
 */
using ExamClient;
using MaterialDesignThemes.Wpf;
using AlveVel.Models;
using AlveVel.Services;
using AlveVel.ViewModels;
using Strings;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlveVel
{
    public partial class MOSExamView : Window
    {
        /// <summary>
        /// Countdown length chosen by InputFile: 7200 seconds (two hours) in practice mode, 3000
        /// seconds (50 minutes) in exam mode.
        /// </summary>
        private int _timeLimitSeconds;
        /// <summary>
        /// Set only by InitOffice and reset to null if setup fails, so every other method assumes
        /// InitOffice returned true first.
        /// </summary>
        private OfficeController _officeManager;
        /// <summary>
        /// Button of the selected question in the current project; its Tag holds the zero-based
        /// question index that the navigation, hint, mark and video handlers read back.
        /// </summary>
        public Button currentButtonQuestion;

        /// <summary>
        /// Kept so btnFeedback_Click can reuse an open dialog and Window_Closing can close it.
        /// </summary>
        private FeedbackDialog _feedbackDialog;
        /// <summary>
        /// Created only in practice mode, so it stays null in exam mode and the video and
        /// hide-on-navigate paths are skipped.
        /// </summary>
        private VideoGuideView _videoGuideView;
        /// <summary>
        /// One entry per question across all projects in order, addressed by the flattened index
        /// built in btnVideoAnswer_Click.
        /// </summary>
        private List<string> _answerVideos;
        /// <summary>
        /// Created in InputFile after the buttons exist; the countdown, submit and summary handlers
        /// assume it is non-null by then.
        /// </summary>
        private SummaryUI _summaryUI;

        #region Declare Event

        /// <summary>
        /// Raised about once a second with the remaining time formatted as hh:mm:ss.
        /// </summary>
        public event EventHandler<string> TimerTickEvent;
        /// <summary>
        /// Raised with the toggled check icon as sender and a zero-based "project:question" string
        /// such as "0:2".
        /// </summary>
        public event EventHandler<string> MarkCompletedEvent;
        /// <summary>
        /// Raised with the toggled flag icon as sender and the same zero-based "project:question"
        /// string format as MarkCompletedEvent.
        /// </summary>
        public event EventHandler<string> MarkForReviewEvent;

        #endregion Declare Event

        private bool _examMode;

        /// <summary>
        /// Set by InputFile. In exam mode the check and help buttons are hidden, no video view is
        /// created and the shorter time limit applies.
        /// </summary>
        public bool ExamMode
        {
            get { return _examMode; }
            set { _examMode = value; }
        }

        /// <summary>
        /// -1 means no project has been opened yet, which makes the first OpenQuestionAndProject
        /// call take the project-switch path, and the submit, restart and check handlers return
        /// early.
        /// </summary>
        public int currentProject = -1;

        /// <summary>
        /// Outer index is the section from GetSectionCount, inner index is the question; the button
        /// objects are created once in CreateUI and reused on every project switch.
        /// </summary>
        private List<List<Button>> listButtonQuestion = new List<List<Button>>();
        /// <summary>
        /// Parallel to listButtonQuestion; each icon sits inside the matching button, so its
        /// Visibility is the stored completion state.
        /// </summary>
        private List<List<PackIcon>> listCheckedIcon = new List<List<PackIcon>>();
        /// <summary>
        /// Parallel to listButtonQuestion; the flag icon's Visibility is the stored review state.
        /// </summary>
        private List<List<PackIcon>> listFlagIcon = new List<List<PackIcon>>();

        /// <summary>
        /// Cancelled in Window_Closing so the countdown loop stops through TaskCanceledException
        /// and does not open the summary.
        /// </summary>
        private System.Threading.CancellationTokenSource _timerCts;
        /// <summary>
        /// Set to true in Window_Closing just before the summary window is closed.
        /// </summary>
        public bool IsSafeToClose = false;
        public int ExamId;
        /// <summary>
        /// Starts at -1; this window never changes it.
        /// </summary>
        public int ExamResultId = -1;

        /// <summary>
        /// Tracks which dock layout btnAnchor_Click switches away from; the constructor starts in
        /// the bottom layout.
        /// </summary>
        private bool _isPinnedToBottom = true;

        /// <summary>
        /// Pending result of ShowRetryPromptAsync, resolved by the retry and quit buttons or by
        /// Window_Closing.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<bool> _retryPromptTcs;
        /// <summary>
        /// Set in Window_Closing so later retry prompts resolve to false at once instead of showing
        /// an overlay on a closing window.
        /// </summary>
        private bool _isClosed = false;

        /// <summary>
        /// Sizes the window into the bottom dock before anything is loaded.
        /// </summary>
        public MOSExamView()
        {
            InitializeComponent();
            ScaleBottomDockWindow();
        }

        /// <summary>
        /// Async countdown timer that shows the remaining time and
        /// opens the summary UI when it expires.
        /// </summary>
        private async void StartCountdownAsync(TimeSpan duration)
        {
            try
            {
                // Created here rather than in the constructor, so _timerCts stays null until
                // InputFile starts the timer and Window_Closing uses null-conditional calls.
                _timerCts = new System.Threading.CancellationTokenSource();
                // Remaining time is measured against a fixed wall-clock target, so late Task.Delay
                // wakeups do not add up. A 3000-second limit started at 10:00:00 always ends at
                // 10:50:00.
                var targetEstimatedTime = DateTime.Now.Add(duration);
                while (!_timerCts.Token.IsCancellationRequested)
                {
                    var remainingTime = targetEstimatedTime - DateTime.Now;

                    // The final tick shows zeros and leaves the loop without raising
                    // TimerTickEvent for it.
                    if (remainingTime <= TimeSpan.Zero)
                    {
                        txtTimer.Text = "00:00:00";
                        break;
                    }

                    // The hh format is enough because the limits set in InputFile are at most two
                    // hours.
                    txtTimer.Text = remainingTime.ToString(@"hh\:mm\:ss");

                    TimerTickEvent?.Invoke(this, txtTimer.Text);

                    // Cancelling the token during this delay throws TaskCanceledException, which
                    // the empty catch absorbs and which skips the time-up steps below.
                    await Task.Delay(1000, _timerCts.Token);
                }
                // Once time runs out, the question text is replaced and the main grid disabled, so
                // the user can no longer work on tasks here.
                txtQuestion.Text = StringTable.CachedString033();
                MainGrid.IsEnabled = false;
                // Unsubscribing keeps the summary from sending the user back into a question after
                // time has expired.
                _summaryUI.ChooseQuestionDirectlyEvent -= SummaryUI_ChooseQuestionDirectlyEvent;
                _summaryUI.Show();
                _summaryUI.Activate();
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Shows the retry prompt overlay.
        /// Returns true if the user chooses to retry, false if they quit.
        /// </summary>
        public async Task<bool> ShowRetryPromptAsync(string message)
        {
            // A closed window answers "quit" straight away, so callers never wait on an overlay
            // that will not be shown.
            if (this._isClosed) return false;

            // Cancel any previous pending prompt
            _retryPromptTcs?.TrySetResult(false);

            txtRetryMessage.Text = message;
            RetryOverlay.Visibility = Visibility.Visible;

            // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
            // inside the button handler's or Window_Closing's TrySetResult call.
            _retryPromptTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return await _retryPromptTcs.Task;
        }

        /// <summary>
        /// Retry button: hides the overlay and resolves the pending prompt with true. The
        /// null-conditional does nothing when no prompt is pending, and TrySetResult ignores a
        /// result that was already set.
        /// </summary>
        private void btnRetryDownload_Click(object sender, RoutedEventArgs e)
        {
            RetryOverlay.Visibility = Visibility.Collapsed;
            _retryPromptTcs?.TrySetResult(true);
        }

        /// <summary>
        /// Quit button: hides the overlay and resolves the pending prompt with false.
        /// </summary>
        private void btnQuitDownload_Click(object sender, RoutedEventArgs e)
        {
            RetryOverlay.Visibility = Visibility.Collapsed;
            _retryPromptTcs?.TrySetResult(false);
        }

        /// <summary>
        /// Docks the window along the bottom of the work area (the screen minus the taskbar) at
        /// full width.
        /// </summary>
        private void ScaleBottomDockWindow()
        {
            var workingArea = System.Windows.SystemParameters.WorkArea;

            Width = workingArea.Width;
            // Use 3/11 of the working area height
            Height = (workingArea.Height) * 3 / 11;
            Left = workingArea.Left;
            Top = workingArea.Bottom - Height;
        }

        /// <summary>
        /// Docks the window on the left quarter of the work area at full height. Used by
        /// btnAnchor_Click together with PositionWindowSplit on the controller.
        /// </summary>
        private void ScaleLeftDockWindow()
        {
           var workingArea = System.Windows.SystemParameters.WorkArea;
           Width = workingArea.Width / 4;
           Height = workingArea.Height;
           Left = workingArea.Left;
           Top = workingArea.Top;
        }

        /// <summary>
        /// Returns true only when the controller was created and both StartApp and OpenFile
        /// succeeded.
        /// </summary>
        public bool InitOffice(String appType)
        {
            try
            {
                string filePath = String.Empty;
                // Matching is case-insensitive through ToUpper. A null appType throws inside the
                // try and is reported through the fallback branch of DetermineErrorMessage.
                switch (appType.ToUpper())
                {
                    case "EXCEL":
                        // Each app type writes its own accent colour into the application-wide
                        // AppColor resource before the file is extracted.
                        Application.Current.Resources["AppColor"] = new SolidColorBrush(Color.FromRgb(33, 115, 69));
                        filePath = FileExtractor.ExtractResource(StringTable.CachedString011(), StringTable.CachedString012());
                        _officeManager = new OfficeAutomation();
                        break;

                    case "WORD":
                        Application.Current.Resources["AppColor"] = new SolidColorBrush(Color.FromRgb(43, 86, 154));
                        filePath = FileExtractor.ExtractResource(StringTable.CachedString013(), StringTable.CachedString014());
                        _officeManager = new WordController();
                        break;

                    case "POWERPOINT":
                        Application.Current.Resources["AppColor"] = new SolidColorBrush(Color.FromRgb(182, 71, 83));
                        filePath = FileExtractor.ExtractResource(StringTable.CachedString015(), StringTable.CachedString016());
                        _officeManager = new PowerPointController();
                        break;

                    default:
                        // DetermineErrorMessage returns a NotSupportedException's message
                        // unchanged, so this composed text is what the user sees.
                        throw new NotSupportedException(StringTable.CachedString017() + appType + StringTable.CachedString018());
                }

                // StartApp must come before OpenFile, since the file is opened in the app just
                // started.
                _officeManager.StartApp();
                _officeManager.OpenFile(filePath);

                return true;
            }
            catch (Exception ex)
            {
                // Clearing the controller means a failed setup leaves no half-started controller
                // for later calls to use.
                _officeManager = null;
                string errorMessage = DetermineErrorMessage(ex);
                MessageBox.Show(this, errorMessage, StringTable.CachedString019(), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Needs a successful InitOffice; there is no null check on _officeManager.
        /// </summary>
        public void ClearPopup()
        {
            _officeManager.SweepPopups();
        }

        /// <summary>
        /// A null contestPath makes the call do nothing: no timer, no buttons and no summary.
        /// </summary>
        public void InputFile(String contestPath, bool examMode, String examName, byte[] graderBytes, byte[] fileInfoBytes, List<String> answerVideos)
        {
            if (contestPath != null)
            {
                try
                {
                    // LoadContest must run before CreateUI, because CreateUI reads the section and
                    // answer counts from the loaded contest.
                    _officeManager.LoadContest(contestPath, graderBytes, fileInfoBytes);
                    this._answerVideos = answerVideos;
                    ExamMode = examMode;
                    if (!examMode)
                    {
                        this._videoGuideView = new VideoGuideView();
                        btnCheckProject.Visibility = Visibility.Visible;
                        btnHelp.Visibility = Visibility.Visible;
                        _timeLimitSeconds = 7200;
                    }
                    else
                    {
                        btnCheckProject.Visibility = Visibility.Collapsed;
                        btnHelp.Visibility = Visibility.Collapsed;
                        _timeLimitSeconds = 3000;
                    }

                    txtExamName.Text = examName;
                    // CreateUI runs before the summary is built and the timer started. It also
                    // opens project 0, question 0.
                    CreateUI();

                    // The summary is built from the controller's contest data after loading, and
                    // its question-choice event is routed to
                    // SummaryUI_ChooseQuestionDirectlyEvent.
                    _summaryUI = new SummaryUI(this, _officeManager.GetContestData());
                    _summaryUI.ChooseQuestionDirectlyEvent += SummaryUI_ChooseQuestionDirectlyEvent;

                    // Fire-and-forget async void call; it returns at the first await and the loop
                    // continues on the UI thread.
                    StartCountdownAsync(TimeSpan.FromSeconds(_timeLimitSeconds));
                }
                catch (Exception ex)
                {
                    string errorMessage = DetermineErrorMessage(ex);
                    MessageBox.Show(this, errorMessage, StringTable.CachedString019(), MessageBoxButton.OK, MessageBoxImage.Error);
                    // Any failure while loading closes the window after the message.
                    // Window_Closing then runs and may ask for confirmation if the summary already
                    // exists.
                    Close();
                }
            }
        }

        /// <summary>
        /// Maps an exception to user text. Checks run top to bottom and the first match wins, so a
        /// COMException with one of the two HResults listed first gets that earlier message rather
        /// than the COMException one.
        /// </summary>
        private string DetermineErrorMessage(Exception ex)
        {
            // 1. License / permission errors
            if (ex.HResult == -2147221164 ||
                ex.Message.Contains(StringTable.CachedString020()) ||
                ex.Message.Contains(StringTable.CachedString021()))
            {
                // The HResult is formatted with a format string from StringTable and placed
                // between two fixed strings.
                return StringTable.CachedString022() + ex.HResult.ToString(StringTable.CachedString023()) + StringTable.CachedString024();
            }

            // 2. Cast / interface errors
            if (ex is InvalidCastException ||
                ex.Message.Contains(StringTable.CachedString025()) ||
                ex.HResult == -2147467262)
            {
                return StringTable.CachedString026() + ex.HResult.ToString(StringTable.CachedString023()) + StringTable.CachedString027();
            }

            // 3. Generic handling for specific exceptions
            if (ex is COMException comEx)
            {
                // Uses the COM ErrorCode rather than HResult for the code shown.
                return StringTable.CachedString028() + comEx.ErrorCode.ToString(StringTable.CachedString029()) + StringTable.CachedString030();
            }

            if (ex is System.IO.FileNotFoundException)
            {
                return StringTable.CachedString031() + ex.Message;
            }

            if (ex is NotSupportedException)
            {
                return ex.Message;
            }

            // Default fallback
            return StringTable.CachedString032() + ex.Message;
        }

        /// <summary>
        /// The message carries two space-separated zero-based integers, project then question. "1
        /// 3" opens the second project at its fourth question. Extra spaces are ignored by
        /// RemoveEmptyEntries.
        /// </summary>
        private void SummaryUI_ChooseQuestionDirectlyEvent(object sender, string message)
        {
            string[] parts = message.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The summary is hidden and the app's open dialogs are dismissed before switching, so
            // the target slide is not blocked.
            _summaryUI?.Hide();
            _officeManager.DismissDialogs();
            OpenQuestionAndProject(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        /// <summary>
        /// Central selection routine, also called directly by navigation, restart and
        /// OpenQuestionAndProject with currentProject already set. It assumes the sender belongs to
        /// the current project.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            currentButtonQuestion = btn;

            // Tag was stored as an int in CreateUI; the round trip through ToString and int.Parse
            // recovers the zero-based question index.
            int indexQuestion = int.Parse(btn.Tag.ToString());

            // Only the current project's buttons are reset to grey, which is enough because only
            // those are in StackPanelButton.
            for (int i = 0; i < listButtonQuestion[currentProject].Count; i++)
            {
                listButtonQuestion[currentProject][i].Background = Brushes.DarkGray;
            }

            btn.Background = Brushes.LightCyan;

            // An open hint is reset to the same text btnHelp_Click uses when closing it, and the
            // answer grid is collapsed, so a hint never stays on screen for a different question.
            if (!String.IsNullOrEmpty(txtHelp.Text))
            {
                txtHelp.Text = StringTable.CachedString033();
                GridAnswers.Visibility = Visibility.Collapsed;
            }

            txtQuestion.Text = _officeManager.GetAnswerContent(currentProject, indexQuestion);

            // Any playing guide video is hidden and paused when the question changes.
            if (_videoGuideView != null && _videoGuideView.IsVlcReady)
            {
                _videoGuideView.HideAndPause();
            }
        }

        /// <summary>
        /// Builds, for every section, one button per answer with three overlaid children: a check
        /// icon on the left, a flag icon on the right and the one-based question number in the
        /// centre. The icons start collapsed, meaning unmarked.
        /// </summary>
        private void CreateUI()
        {
            for (int i = 0; i < _officeManager.GetSectionCount(); i++)
            {
                listButtonQuestion.Add(new List<Button>());
                listCheckedIcon.Add(new List<PackIcon>());
                listFlagIcon.Add(new List<PackIcon>());
                for (int j = 0; j < _officeManager.GetAnswerCount(i); j++)
                {
                    PackIcon check = new PackIcon
                    {
                        Kind = PackIconKind.CheckCircle,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Green,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Visibility = Visibility.Collapsed
                    };
                    PackIcon icnFlag = new PackIcon
                    {
                        Kind = PackIconKind.Flag,
                        Foreground = Brushes.Red,
                        VerticalAlignment = VerticalAlignment.Center,
                        Visibility = Visibility.Collapsed,
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    TextBlock text = new TextBlock
                    {
                        Text = (j + 1).ToString(),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    Grid content = new Grid
                    {
                        Height = 18,
                        Width = 55
                    };
                    content.Children.Add(check);
                    content.Children.Add(icnFlag);
                    content.Children.Add(text);

                    // Icons are stored in lists parallel to the buttons so the mark handlers can
                    // toggle them by [project][question].
                    listCheckedIcon[i].Add(check);
                    listFlagIcon[i].Add(icnFlag);
                    listButtonQuestion[i].Add(new Button
                    {
                        Content = content,
                        Margin = new Thickness(9, 3, 9, 3),
                        BorderThickness = new Thickness(0),
                        Height = 25,
                        Width = 85,
                        Tag = j,
                    });

                    listButtonQuestion[i][j].Click += Btn_Click;
                }
            }
            // Because currentProject is still -1, this opens slide 0 and fills the button panel.
            // With no sections the indexing throws and OpenQuestionAndProject's catch shows the
            // message.
            OpenQuestionAndProject(0, 0);

            // The label shows the one-based current project followed by a StringTable separator
            // and the section count.
            txtCurrentProject.Text = $"1{StringTable.CachedString034()}{_officeManager.GetSectionCount()}";
        }

        /// <summary>
        /// Switches the slide and rebuilds the button panel only when the project changes; inside
        /// the same project it just selects the question. Buttons are reused, so marks survive
        /// switching away and back.
        /// </summary>
        private void OpenQuestionAndProject(int indexProject, int indexQuestion)
        {
            try
            {
                if (currentProject != indexProject)
                {
                    currentProject = indexProject;

                    _officeManager.OpenSlide(indexProject);

                    StackPanelButton.Children.Clear();
                    for (int i = 0; i < listButtonQuestion[currentProject].Count; i++)
                    {
                        StackPanelButton.Children.Add(listButtonQuestion[currentProject][i]);
                    }
                }

                // Selection goes through Btn_Click so highlighting, hint reset and question text
                // are handled in one place.
                Btn_Click(listButtonQuestion[currentProject][indexQuestion], new RoutedEventArgs());
                txtCurrentProject.Text = $"{currentProject + 1}{StringTable.CachedString034()}{_officeManager.GetSectionCount()}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, StringTable.CachedString035(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PreviousQuestion_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a question has been selected. It stays within the current project
            // and stops at question 0.
            if (currentButtonQuestion == null) return;

            int currentIndex = int.Parse(currentButtonQuestion.Tag.ToString());
            if (currentIndex == 0) return;

            currentButtonQuestion = listButtonQuestion[currentProject][currentIndex - 1];
            Btn_Click(currentButtonQuestion, e);
        }

        private void NextQuestion_Click(object sender, RoutedEventArgs e)
        {
            if (currentButtonQuestion == null) return;

            int currentIndex = int.Parse(currentButtonQuestion.Tag.ToString());
            // Stops at the last question of the current project. For a project with 6 questions,
            // index 5 stays put.
            if (currentIndex == listButtonQuestion[currentProject].Count - 1) return;

            currentButtonQuestion = listButtonQuestion[currentProject][currentIndex + 1];
            Btn_Click(currentButtonQuestion, e);
        }

        /// <summary>
        /// Toggles the hint panel: it opens with the controller's hint for the selected question
        /// when the help text is empty, and closes otherwise.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            if (currentButtonQuestion == null) return;

            int index = int.Parse(currentButtonQuestion.Tag.ToString());
            string explanation = _officeManager.GetAnswerHint(currentProject, index);

            if (string.IsNullOrEmpty(txtHelp.Text))
            {
                txtHelp.Text = explanation;
                GridAnswers.Visibility = Visibility.Visible;
            }
            else
            {
                txtHelp.Text = StringTable.CachedString033();
                GridAnswers.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Flips the check icon for the selected question and reports the new state through
        /// MarkCompletedEvent. The sender is the icon, so listeners can read its Visibility.
        /// </summary>
        private void btnMarkCompleted_Click(object sender, RoutedEventArgs e)
        {
            if (currentButtonQuestion == null) return;

            int index = int.Parse(currentButtonQuestion.Tag.ToString());

            if (listCheckedIcon[currentProject][index].Visibility == Visibility.Visible)
            {
                listCheckedIcon[currentProject][index].Visibility = Visibility.Collapsed;
            }
            else
            {
                listCheckedIcon[currentProject][index].Visibility = Visibility.Visible;
            }

            var markCompleteStr = $"{currentProject}:{index}";
            MarkCompletedEvent?.Invoke(listCheckedIcon[currentProject][index], markCompleteStr);
        }

        /// <summary>
        /// Flips the flag icon for the selected question and reports it through MarkForReviewEvent
        /// in the same way.
        /// </summary>
        private void btnMarkForReview_Click(object sender, RoutedEventArgs e)
        {
            if (currentButtonQuestion == null) return;

            int index = int.Parse(currentButtonQuestion.Tag.ToString());
            if (listFlagIcon[currentProject][index].Visibility == Visibility.Visible)
            {
                listFlagIcon[currentProject][index].Visibility = Visibility.Collapsed;
            }
            else
            {
                listFlagIcon[currentProject][index].Visibility = Visibility.Visible;
            }

            var markForReviewStr = $"{currentProject}:{index}";
            MarkForReviewEvent?.Invoke(listFlagIcon[currentProject][index], markForReviewStr);
        }

        /// <summary>
        /// Reopens the summary on demand. It is a no-op before InputFile has created it.
        /// </summary>
        private void btnSummary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_summaryUI != null)
                {
                    _summaryUI.Show();
                    _summaryUI.Activate();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message);
            }
        }

        /// <summary>
        /// Thực hiện chấm điểm dự án hiện tại
        /// </summary>
        private async void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Only opens the confirmation popup; grading happens in btnConfirmSubmitProject_Click.
            ConfirmSubmitProjectPopup.IsOpen = true;
        }

        private void btnCancelSubmitProjectPopup_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSubmitProjectPopup.IsOpen = false;
        }

        private async void btnConfirmSubmitProject_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSubmitProjectPopup.IsOpen = false;

            // Returns after closing the popup if no project has been opened.
            if (currentProject == -1) return;

            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                // Save and grading run on a worker thread so the window stays responsive behind
                // LoadingOverlay. The grading result is not used here.
                await Task.Run(() =>
                {
                    _officeManager.Save();
                    _officeManager.GetSlideResults(currentProject);
                });
            }
            catch (Exception ex)
            {
                // Errors whose message contains a certain StringTable text are not shown; every
                // other error is.
                if (!ex.Message.Contains(StringTable.CachedString116()))
                    MessageBox.Show(this, ex.Message, StringTable.CachedString035(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }

            // The flow moves on whether grading succeeded or not. With 3 sections, submitting
            // project 0 or 1 opens the next project at question 0, and submitting project 2 shows
            // the summary.
            if (currentProject < _officeManager.GetSectionCount() - 1)
            {
                OpenQuestionAndProject(currentProject + 1, 0);
            }
            else
            {
                _summaryUI.Show();
                _summaryUI.Activate();
            }
        }

        /// <summary>
        /// Khởi động lại tất cả yêu cầu
        /// </summary>
        private async void btnRestartProject_Click(object sender, RoutedEventArgs e)
        {
            // Only opens the confirmation popup; the reset happens in
            // btnConfirmRestartProject_Click.
            ConfirmRestartProjectPopup.IsOpen = true;
        }

        private void btnCancelRestartProjectPopup_Click(object sender, RoutedEventArgs e)
        {
            ConfirmRestartProjectPopup.IsOpen = false;
        }

        private async void btnConfirmRestartProject_Click(object sender, RoutedEventArgs e)
        {
            ConfirmRestartProjectPopup.IsOpen = false;

            if (currentProject == -1) return;
            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                // The workbook is saved and the current project is reopened through
                // OpenSlideForGrading on a worker thread before any marks are cleared.
                await Task.Run(() =>
                {
                    _officeManager.Save();
                    _officeManager.OpenSlideForGrading(currentProject);
                });
                // The selection returns to the project's first question.
                Btn_Click(listButtonQuestion[currentProject][0], new RoutedEventArgs());

                // Each flag or check that is visible is collapsed, and the matching event is
                // raised only for those. This keeps the listeners' toggles in step, since each
                // event reports one toggle.
                foreach (var btn in listButtonQuestion[currentProject])
                {
                    int index = int.Parse(btn.Tag.ToString());
                    if (listFlagIcon[currentProject][index].Visibility == Visibility.Visible)
                    {
                        listFlagIcon[currentProject][index].Visibility = Visibility.Collapsed;

                        var markForReviewStr = $"{currentProject}:{index}";
                        MarkForReviewEvent?.Invoke(listFlagIcon[currentProject][index], markForReviewStr);
                    }
                    if (listCheckedIcon[currentProject][index].Visibility == Visibility.Visible)
                    {
                        listCheckedIcon[currentProject][index].Visibility = Visibility.Collapsed;

                        var markCompleteStr = $"{currentProject}:{index}";
                        MarkCompletedEvent?.Invoke(listCheckedIcon[currentProject][index], markCompleteStr);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, StringTable.CachedString035(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Check dự án hiện tại
        /// </summary>
        private async void btnCheckProject_Click(object sender, RoutedEventArgs e)
        {
            // Practice-only self-check: it grades the current project without moving on and shows
            // the per-task results.
            if (currentProject == -1) return;

            try
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                // FocusSlide and GetSlideResults run on a worker thread; the returned list holds
                // one bool per result.
                List<bool> checkResult = await Task.Run(() =>
                {
                    _officeManager.FocusSlide(currentProject);
                    return _officeManager.GetSlideResults(currentProject);
                });
                // The overlay is hidden before the result dialog opens. The finally block hides it
                // again when an error occurs.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                // The dialog title joins a StringTable prefix with the one-based project number.
                WindowService.Instance.ShowDialog(new ResultDialogVM(checkResult, $"{StringTable.CachedString051()}{currentProject + 1}"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, StringTable.CachedString035(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the controller's per-project answer lists. Any failure is rethrown as a plain
        /// Exception that keeps only the message.
        /// </summary>
        public List<List<UserAnswer>> EvaluateAllProjects()
        {
            try
            {
                return _officeManager.GetUserAnswers();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The user is asked to confirm only when a summary exists and is not evaluating.
            // Cancel keeps the window open.
            if (_summaryUI != null && _summaryUI.IsEvaluating == false)
            {
                Activate();
                if (MessageBox.Show(this, StringTable.CachedString037(), StringTable.CachedString038(), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
            }

            try
            {
                // From here on, teardown runs inside a catch-all, so a failing step cannot stop
                // the window from closing.
                this._isClosed = true;
                // A pending retry prompt is resolved as quit, and the timer is cancelled so the
                // countdown cannot open the summary after closing.
                _retryPromptTcs?.TrySetResult(false);
                _timerCts?.Cancel();
                _timerCts?.Dispose();

                if (_summaryUI != null)
                {
                    IsSafeToClose = true;
                    // The summary is unhooked before it is closed so it cannot call back into this
                    // closing window.
                    _summaryUI.ChooseQuestionDirectlyEvent -= SummaryUI_ChooseQuestionDirectlyEvent;
                    _summaryUI.Close();
                }

                // Open dialogs in the app are dismissed before the controller is closed.
                _officeManager?.DismissDialogs();
                _officeManager?.Close();
                try { _feedbackDialog?.Close(); } catch { }
                try
                {
                    if (_videoGuideView != null)
                    {
                        // CanClose is set before Close so the video view accepts the close
                        // request.
                        _videoGuideView.CanClose = true;
                        _videoGuideView.Close();
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// A maximized window is restored first so the title area can drag the window.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            DragMove();
        }

        private void btnFeedback_Click(object sender, RoutedEventArgs e)
        {
            // A new dialog is created on first use and after the previous one has closed and
            // unloaded; otherwise the existing one is shown again.
            if (_feedbackDialog == null || !_feedbackDialog.IsLoaded)
            {
                _feedbackDialog = new FeedbackDialog(this);
            }
            _feedbackDialog.ShowDialog();
        }

        private void txtChangeFontSize_Click(object sender, RoutedEventArgs e)
        {
            // Steps the global font size through 18, 20, 22, 24 and then 16. 16, or any other
            // value, falls to the default and goes back to 18. TaskFontSize always follows two
            // points below.
            var fontSize = 18;

            // The cast requires the FontSize resource to exist and hold a double.
            switch ((double)(Application.Current.Resources["FontSize"]))
            {
                case 18d:
                    fontSize = 20;
                    break;

                case 20d:
                    fontSize = 22;
                    break;

                case 22d:
                    fontSize = 24;
                    break;

                case 24d:
                    fontSize = 16;
                    break;

                default:
                    fontSize = 18;
                    break;
            }

            Application.Current.Resources["FontSize"] = (double)fontSize;
            Application.Current.Resources["TaskFontSize"] = (double)(fontSize - 2);
        }

        /// <summary>
        /// Chọn Pin to Left Screen or Pin to Bottom Screen
        /// </summary>
        private void btnAnchor_Click(object sender, RoutedEventArgs e)
        {
            // Switches between the bottom dock and the left dock, and asks the controller for the
            // matching window position so the app fills the rest of the screen.
            if (_isPinnedToBottom)
            {
                ScaleLeftDockWindow();
                _officeManager.PositionWindowSplit();
                _isPinnedToBottom = false;
            }
            else
            {
                ScaleBottomDockWindow();
                _officeManager.PositionWindow();
                _isPinnedToBottom = true;
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // The wheel delta is divided by 3 and scrolling is handled here. A standard notch of
            // 120 scrolls 40 pixels, so nested controls do not scroll as well.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 3d);
            e.Handled = true;
        }

        private void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            var width = e.NewSize.Width;
            var height = e.NewSize.Height;
            // The previous-task text shows only in a landscape window: the bottom dock is wider
            // than tall, and the quarter-width left dock usually is not.
            if (width > height)
            {
                txtPreviousTask.Visibility = Visibility.Visible;
            }
            else
            {
                txtPreviousTask.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape is consumed even when the window is not maximized, so it never reaches the
            // controls inside.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                e.Handled = true;
            }
        }

        private void btnVideoAnswer_Click(object sender, RoutedEventArgs e)
        {
            // Without video data a message is shown. Exam mode also reaches the message in the
            // else branch, because _videoGuideView is null there.
            if (_answerVideos == null || _answerVideos.Count == 0)
            {
                MessageBox.Show(this, StringTable.CachedString041(),
                    StringTable.CachedString042(), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_videoGuideView != null && _videoGuideView.IsVlcReady)
            {
                // The position in _answerVideos is the answer count of every earlier project plus
                // the question index. With projects of 5 and 6 questions, project 1, question 2
                // gives 5 + 2 = 7.
                int index = 0;
                for (int i = 0; i < currentProject; i++)
                {
                    index += _officeManager.GetAnswerCount(i);
                }
                index += int.Parse(currentButtonQuestion.Tag.ToString());

                // The video view also receives the zero-based project and question indexes.
                _videoGuideView?.OpenVideo(_answerVideos[index], currentProject, int.Parse(currentButtonQuestion.Tag.ToString()));
            }
            else
            {
                MessageBox.Show(this, StringTable.CachedString043(),
                    StringTable.CachedString042(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
