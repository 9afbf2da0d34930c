/*
 * Backs an exam-result window by fetching one result by ResultId and turning it into bound display
 * data. The constructor wires the window commands and then starts LoadData. LoadData fills the
 * header properties, one Questions item per answer and one SkillVM per answer category. IsLoading,
 * IsError and ErrorMessage report the fetch state to the view. After a successful load the session
 * is logged out through the auth service. ClosedCommand shuts down the whole application rather
 * than just this window.
 */
using AlveVel.Models;
using ExamClient;
using MessageBox = System.Windows.MessageBox;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace AlveVel.ViewModels
{
    internal class ExamResultVM : BaseViewModel
    {
        private string _examName;
        public string ExamName
        {
            get { return _examName; }
            set { _examName = value; OnPropertyChanged(); }
        }
        private string _language;
        public string Language
        {
            get { return _language; }
            set { _language = value; OnPropertyChanged(); }
        }
        private int _totalScore;
        public int TotalScore
        {
            get { return _totalScore; }
            set { _totalScore = value; OnPropertyChanged(); }
        }
        private string? _level;
        public string? Level
        {
            get { return _level; }
            set { _level = value; OnPropertyChanged(); }
        }
        private string _subject;
        public string Subject
        {
            get { return _subject; }
            set { _subject = value; OnPropertyChanged(); }
        }
        private string? _testMode;
        public string? TestMode
        {
            get { return _testMode; }
            set { _testMode = value; OnPropertyChanged(); }
        }
        private string _duration;
        public string Duration
        {
            get { return _duration; }
            set { _duration = value; OnPropertyChanged(); }
        }
        private string _examDate;
        public string ExamDate
        {
            get { return _examDate; }
            set { _examDate = value; OnPropertyChanged(); }
        }
        public int ResultId { get; set; }
        private bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; OnPropertyChanged(); }
        }
        private bool _isError;
        public bool IsError
        {
            get { return _isError; }
            set { _isError = value; OnPropertyChanged(); }
        }
        private string? _errorMessage;
        public string? ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; OnPropertyChanged(); }
        }
        private bool _passStatus;
        public bool PassStatus
        {
            get { return _passStatus; }
            set { _passStatus = value; OnPropertyChanged(); }
        }
        private string _passStatusText;
        public string PassStatusText
        {
            get { return _passStatusText; }
            set { _passStatusText = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// One entry per distinct answer category, added once by LoadData in the order categories
        /// were first seen.
        /// </summary>
        public ObservableCollection<SkillVM> SkillVMs { get; set; }
        private string? _correctSummary;
        public string? CorrectSummary
        {
            get { return _correctSummary; }
            set { _correctSummary = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Anonymous items with IsCorrect, Title and Content, one per answer in JSON order; the
        /// view can only reach them by property name.
        /// </summary>
        public ObservableCollection<object> Questions { get; set; }
        public ICommand MouseWheelCommand { get; set; }
        private string? _logoPath;
        public string? LogoPath
        {
            get { return _logoPath; }
            set { _logoPath = value; OnPropertyChanged(); }
        }

        public ICommand LoadedCommand { get; set; }
        public ICommand ClosedCommand { get; set; }

        public ICommand QuitCommand { get; set; }

        public ExamResultVM(int resultId)
        {
            this.ResultId = resultId;

            MouseWheelCommand = new RelayCommand<MouseWheelCommandParameter>((p) => { return true; }, (p) =>
            {
                PreviewMouseWheel(p);
            });

            LoadedCommand = new RelayCommand<Window>((p) => { return true; }, (p) =>
            {
                Loaded(p);
            });

            ClosedCommand = new RelayCommand<object>((p) => { return true; }, (p) =>
            {
                Closed();
            });

            QuitCommand = new RelayCommand<Window>((p) => { return true; }, (p) =>
            {
                Quit(p);
            });

            SkillVMs = new ObservableCollection<SkillVM>();
            Questions = new ObservableCollection<object>();

            LoadData();
        }


        private void Quit(Window window)
        {
            window.Close();
        }

        private void Closed()
        {
            System.Windows.Application.Current.Shutdown();
        }


        /// <summary>
        /// Stretches the window over the primary screen's work area, which excludes the taskbar.
        /// </summary>
        private void Loaded(Window window)
        {
            window.Left = SystemParameters.WorkArea.Left;
            window.Top = SystemParameters.WorkArea.Top;
            window.Width = SystemParameters.WorkArea.Width;
            window.Height = SystemParameters.WorkArea.Height;
        }

        /// <summary>
        /// Replaces the default wheel scroll: a standard notch with Delta 120 moves the offset by
        /// 40 units, upward for positive Delta. Marking the event handled stops the ScrollViewer
        /// from also scrolling by its own amount.
        /// </summary>
        private void PreviewMouseWheel(MouseWheelCommandParameter parameter)
        {
            var scrollViewer = parameter.ScrollViewer;
            var e = parameter.EventArgs;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }

        /// <summary>
        /// The constructor calls this without awaiting it, so bound properties fill in whenever the
        /// request completes. A non-success response puts the service's message into ErrorMessage.
        /// </summary>
        async Task LoadData()
        {
            IsLoading = true;
            IsError = false;
            var response = await ServiceLocator.ExamResultService.GetExamResultDetail(ResultId);
            if (response.IsSuccess)
            {
                // Any exception while mapping the response is shown through ErrorMessage and
                // IsError instead of escaping the un-awaited task; this covers the time zone
                // lookup, JSON parsing and a null answer list.
                try
                {
                    var examDetail = response.Data;

                    ExamName = examDetail.ExamName;
                    TotalScore = examDetail.TotalScore;
                    PassStatus = examDetail.PassStatus;
                    PassStatusText = PassStatus == true ? "Passed" : "Not Passed";
                    // Pack URI of an image resource whose file name is the app type and version
                    // joined with no separator.
                    LogoPath = $"/MOS Mind Exam Client;component/Assets/Images/{examDetail.AppType}{examDetail.Version}.png";
                    Subject = examDetail.SubjectName;
                    Duration = examDetail.Duration;
                    TestMode = examDetail.TestMode;
                    Level = examDetail.Level;
                    Language = examDetail.Language;

                    // ExamDate is treated as UTC and shown in the Asia/Riyadh zone; if that id
                    // cannot be found the lookup throws and the error path runs.
                    var tz = TimeZoneInfo.FindSystemTimeZoneById("Asia/Riyadh");
                    var dateSaudi = TimeZoneInfo.ConvertTimeFromUtc(examDetail.ExamDate, tz);

                    ExamDate = dateSaudi.ToString("yyyy-MM-dd HH:mm:ss");

                    // The outer list holds groups and each inner list holds that group's answers;
                    // the two indices become the "group.answer" titles below.
                    var result = JsonSerializer.Deserialize<List<List<UserAnswer>>>(examDetail.ResultDetails_Json);

                    // Maps a category to (answers seen, answers correct). A category is added only
                    // as one of its answers is counted, so total is at least 1 and the later
                    // division never divides by zero.
                    Dictionary<string, (int total, int correct)> skillCounts = new Dictionary<string, (int total, int correct)>();

                    for (int i = 0; i < result.Count; i++)
                    {
                        for (int j = 0; j < result[i].Count; j++)
                        {
                            if (!skillCounts.ContainsKey(result[i][j].Category))
                            {
                                skillCounts[result[i][j].Category] = (0, 0);
                            }
                            // Value tuples are copied out of the dictionary, so the incremented
                            // copy must be written back below or the counts stay at zero.
                            var category = skillCounts[result[i][j].Category];
                            category.total++;
                            if (result[i][j].IsCorrect)
                            {
                                category.correct++;
                            }
                            skillCounts[result[i][j].Category] = category;
                            // Titles count from 1, so the second answer of the first group gets
                            // Title 1.2.
                            Questions.Add(new
                            {
                                IsCorrect = result[i][j].IsCorrect,
                                Title = $"{i + 1}.{j + 1}",
                                Content = result[i][j].Content
                            });
                        }
                    }

                    // Example: groups [[X correct, Y wrong], [X wrong]] give titles 1.1, 1.2 and
                    // 2.1, the summary "1/3 Correct", and skills X at 50 and Y at 0.
                    var totalCorrect = result.Sum(x => x.Count(y => y.IsCorrect));
                    var totalQuestions = result.Sum(x => x.Count);
                    CorrectSummary = $"{totalCorrect}/{totalQuestions} Correct";
                    foreach (var skill in skillCounts)
                    {
                        // Share of correct answers in the category, scaled to 0–100; SkillVM
                        // rounds it to two decimals.
                        SkillVMs.Add(new SkillVM(skill.Key, (double)skill.Value.correct / skill.Value.total * 100));
                    }

                    IsLoading = false;
                    // Logout happens only after every field has been mapped; if an exception is
                    // thrown earlier, the tokens are left in place.
                    await ServiceLocator.AuthService.LogoutAsync();
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    IsError = true;
                }
            }
            else
            {
                ErrorMessage = response.ErrorMessage;
                IsError = true;
            }
            // Reached on both the success and failure paths, so the loading indicator always
            // clears.
            IsLoading = false;
        }
    }
}
