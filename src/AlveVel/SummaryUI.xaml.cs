/*
 * Shows every contest question as a SummaryQuestionUI row in a window that fills the work area,
 * keeps each row's check and flag icons in step with the exam view's mark events, and mirrors its
 * timer text. Clicking a row is passed back out through ChooseQuestionDirectlyEvent. After the
 * confirm popup, submitting runs the exam view's evaluation on a worker thread, sums the score and
 * posts an ExamResult through the result service. The exam view is closed only when that post
 * succeeds. Until the exam view reports it is safe to close, closing this window only hides it, so
 * its subscriptions stay active.
 */
using ExamClient;
using AlveVel.Models;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlveVel
{
	/// <summary>
	/// Logika interakce pro SummaryUI.xaml
	/// </summary>
	public partial class SummaryUI : Window
	{
        MOSExamView mosExamView;
        ContestData contestData;
		/// <summary>
		/// The outer index is the project and the inner index is the question, both zero-based, so
		/// the exam view's "project:question" messages index straight into it.
		/// </summary>
		List<List<SummaryQuestionUI>> listSummaryQuestions;
		public EventHandler<string>? ChooseQuestionDirectlyEvent;
		private bool isEvaluating = false;
        public bool IsEvaluating { get => isEvaluating; private set => isEvaluating = value; }

        public SummaryUI(MOSExamView mosExamView, ContestData contestData)
		{
			InitializeComponent();

			this.mosExamView = mosExamView;
			this.contestData = contestData;
            listSummaryQuestions = new List<List<SummaryQuestionUI>>();

            // These handlers are removed only when Window_Closing lets the window really close,
            // or, for the tick, while grading runs.
            mosExamView.TimerTickEvent += MainWindow_TimerTickEvent;
			mosExamView.MarkForReviewEvent += MainWindow_MarkForReviewEvent;
			mosExamView.MarkCompletedEvent += MainWindow_MarkCompletedEvent;

			this.Left = SystemParameters.WorkArea.Left;
			this.Top = SystemParameters.WorkArea.Top;
			this.Width = SystemParameters.WorkArea.Width;
			this.Height = SystemParameters.WorkArea.Height;


			CreateUI();
        }

		private void CreateUI()
		{
			// This counter runs across all projects, so the gray banding alternates through the
			// whole list instead of restarting per project: the first row (order 1) is gray and
			// the second is plain.
			int order = 0;
			for (int i = 0; i < contestData.GetProjectCount(); i++)
			{
                listSummaryQuestions.Add(new List<SummaryQuestionUI>());

                for (int j = 0; j < contestData.GetQuestionCount(i); j++)
				{
					order++;
					// The label ends in ". ", which SummaryQuestionUI drops by removing the last
					// two characters before splitting on '-'.
					string _order = $"{i + 1}-{j + 1}. ";
					string question = contestData.GetContent(i, j);

					var summaryQuestion = new SummaryQuestionUI(_order, question, this);
					if (order % 2 == 1)
                        summaryQuestion.SetGrayBackground();
                    if (j == 0)
                        summaryQuestion.SetBoldForOrder();

					listSummaryQuestions[i].Add(summaryQuestion);
					StackPanelQuestion.Children.Add(summaryQuestion);
				}
			}
		}

		public void ChooseQuestionDirectly(string message)
		{
            ChooseQuestionDirectlyEvent?.Invoke(this, message);
        }

        private void MainWindow_TimerTickEvent(object? sender, string time)
        {
            txtTimer.Text = time;
        }

        private void MainWindow_MarkCompletedEvent(object? sender, string message)
        {
            // Message is "project:question", zero-based, as MOSExamView sends it; a bad or
            // out-of-range message throws here, inside the exam view's event.
            string[] parts = message.Split(':', StringSplitOptions.RemoveEmptyEntries);

            int project = int.Parse(parts[0]);
            int question = int.Parse(parts[1]);

            listSummaryQuestions[project][question].ToggleCheckIcon();
        }

        private void MainWindow_MarkForReviewEvent(object? sender, string message)
        {
            // Same "project:question" form as the completed mark.
            string[] parts = message.Split(':', StringSplitOptions.RemoveEmptyEntries);

            int project = int.Parse(parts[0]);
            int question = int.Parse(parts[1]);

            listSummaryQuestions[project][question].ToggleFlagIcon();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Nếu chưa an toàn để đóng (chưa nộp), hãy ẩn thay vì đóng
            if (!mosExamView.IsSafeToClose)
            {
                // Cancelling keeps the same window and its rows alive, so the icon marks made so
                // far are still there when it is shown again.
                this.Hide();
                e.Cancel = true;
                return;
            }

            // Khi đã an toàn để đóng, logic đóng sẽ diễn ra bình thường
            mosExamView.TimerTickEvent -= MainWindow_TimerTickEvent;
            // The handlers are detached only on a real close, so a hidden window goes on tracking
            // marks.
            mosExamView.MarkForReviewEvent -= MainWindow_MarkForReviewEvent;
            mosExamView.MarkCompletedEvent -= MainWindow_MarkCompletedEvent;
        }

        public async Task EvaluateAllProjects()
        {
            string currentLabelQuestion = mosExamView.txtQuestion.Text;
            try
            {
                mosExamView.txtQuestion.Text = "Vui lòng chờ chấm điểm ...";
                // Detaching the tick freezes txtTimer, so the parse below reads the remaining time
                // at the moment of submission.
                mosExamView.TimerTickEvent -= MainWindow_TimerTickEvent;
                
                // so với thời gian bắt đầu bài
                int timeInSeconds = mosExamView.ExamMode ? 3000 : 7200;
                TimeSpan span = TimeSpan.Parse(txtTimer.Text);
                // txtTimer holds time remaining, so time used is the total minus it: in exam mode
                // 3000 s minus "00:10:00" (600 s) gives 2400 s, formatted as "00:40:00".
                int durationInSeconds = timeInSeconds - (int)span.TotalSeconds;
                TimeSpan duration = TimeSpan.FromSeconds(durationInSeconds);
                string thoiGian = duration.ToString(@"hh\:mm\:ss");


                // Hiển thị vòng xoay UI, chỉ chặn SummaryUI
                LoadingOverlay.Visibility = Visibility.Visible;
                // tính 
                List<List<UserAnswer>> userAnswers = await Task.Run(() => mosExamView.EvaluateAllProjects());

                // gửi Answer lên máy chủ
                await PostAnswerToServer(mosExamView.ExamId, mosExamView.ExamMode, userAnswers, thoiGian);

                // The finally block hides the overlay again, which also covers the failure path.
                LoadingOverlay.Visibility = Visibility.Hidden;
                // Closing the exam view only after a successful post; on failure the exam stays
                // open, the question label is restored and the timer display runs on.
                mosExamView.Close();
            }
            catch (Exception ex)
            {
                // When the post fails, this shows the "Chi tiết lỗi: ..." text thrown by
                // PostAnswerToServer.
                MessageBox.Show(ex.Message, "Lỗi hệ thống", MessageBoxButton.OK, MessageBoxImage.Error);
                mosExamView.txtQuestion.Text = currentLabelQuestion;
                mosExamView.TimerTickEvent += MainWindow_TimerTickEvent;
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Hidden;
            }
            
        }

        private async Task PostAnswerToServer(int ExamId, bool ExamMode, List<List<UserAnswer>> userAnswers, string duration)
        {
            try
            {
                // gửi kết quả thi đấu lên máy chủ
                var serializeUserAnswers = JsonSerializer.Serialize(userAnswers);

                // Only correct answers add their Score. For example, three correct items worth 100
                // each plus one wrong one give 300, which is below the pass mark of 700.
                int score = 0;
                foreach (var RowData in userAnswers)
                    foreach (var item in RowData)
                        score += item.IsCorrect ? item.Score : 0;

                // ExamMode selects both the TestMode label here and the 3000 or 7200 second total
                // used for the duration.
                var examResult = new ExamResult
                {
                    ExamId = ExamId,
                    TotalScore = score,
                    ResultDetails_Json = serializeUserAnswers,
                    PassStatus = score >= 700,
                    ExamDate = DateTime.UtcNow,
                    TestMode = ExamMode ? "Mô phỏng thi" : "Thi thử",
                    Duration = duration,
                    LaunchToken = TokenStore.GetLaunchToken()
                };

                // Gửi yêu cầu POST đến API
                var result = await ServiceLocator.ExamResultService.PostExamResultAsync(examResult);

                if (result.IsSuccess)
                {
                    // lưu mã kết quả 
                    mosExamView.ExamResultId = result.Data!.ResultId;
                    // IsEvaluating is set only here, once the server has accepted the result.
                    IsEvaluating = true;
                }
                else
                {
                    // This exception is rethrown to EvaluateAllProjects, whose catch reports it
                    // and restores the exam view's label and timer subscription.
                    throw new Exception("Chi tiết lỗi: " + result.ErrorMessage);
                }
            }
            catch (Exception)
            {
                throw;
            }
            
        }

        private void btnCancelPopup_Click(object sender, RoutedEventArgs e)
		{
            ConfirmPopup.IsOpen = false;
        }

		private async void btnConfirmSubmit_Click(object sender, RoutedEventArgs e)
		{
            ConfirmPopup.IsOpen = false;
            // Disabling the button stops a second submission from starting while grading runs.
            // EvaluateAllProjects handles its own errors, so the line after the await always
            // re-enables the button.
            btnFinish.IsEnabled = false;
            // Nhấn nút OK => Hoàn thành và back về trang trước đó
            await EvaluateAllProjects();
            btnFinish.IsEnabled = true;
        }

        private async void btnFinish_Click(object sender, RoutedEventArgs e)
		{
            ConfirmPopup.IsOpen = true;
		}

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = (ScrollViewer)sender;
            // The view scrolls by a third of the wheel delta, so one notch of 120 moves 40 units.
            // Marking the event handled stops the ScrollViewer from also applying its default
            // scroll.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }
    }
}
