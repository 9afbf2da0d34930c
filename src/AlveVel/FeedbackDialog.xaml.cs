/*
 * A feedback window tied to a MOSExamView. It checks that title and content are filled in, sends
 * them through the feedback service with the exam id, current project and question tag, and
 * reports the outcome in a snackbar. Closing only hides the window, so the same instance can be
 * shown again.
 */
using System;
using AlveVel.Models;
using ExamClient;
using System.Windows;

namespace AlveVel
{
    public partial class FeedbackDialog : Window
    {
        private MOSExamView _mainWindow;

        public FeedbackDialog(MOSExamView mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private async void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty; a message is shown and nothing is sent.
            if (string.IsNullOrWhiteSpace(txtTitle.Text) || string.IsNullOrWhiteSpace(txtContent.Text))
            {
                snackbar.MessageQueue?.Clear();
                snackbar.MessageQueue?.Enqueue("内容不能为空", "确定", _ => { }, null, false, true, TimeSpan.FromSeconds(3));
                return;
            }
            var submit = new SubmitFeedback
            {
                ExamId = _mainWindow.ExamId,
                Title = txtTitle.Text.Trim(),
                Content = $"{_mainWindow.currentProject}, question:{_mainWindow.currentButtonQuestion?.Tag} error: " + txtContent.Text.Trim(),
            };

            // Disabling the button while awaiting stops a second submission during the pending
            // one.
            btnSubmit.IsEnabled = false;
            btnSubmit.Content = "提交中...";

            var result = await ServiceLocator.ExamFeedbackService.SubmitFeedbackAsync(submit);
            btnSubmit.IsEnabled = true;
            btnSubmit.Content = "提交";

            if (!result.IsSuccess)
            {
                snackbar.MessageQueue?.Clear();
                snackbar.MessageQueue?.Enqueue("提交失败", "确定", _ => { }, null, false, true, TimeSpan.FromSeconds(3));
                return;
            }

            txtContent.Text = "";
            txtTitle.Text = "";

            // After success the fields are cleared and the confirmation goes to the main window's
            // snackbar, because this dialog is now hidden.
            this.Hide();
            _mainWindow.snackbar.MessageQueue?.Clear();
            _mainWindow.snackbar.MessageQueue?.Enqueue("提交已提交", "确定", _ => { }, null, false, true, TimeSpan.FromSeconds(3));
        }
    }
}
