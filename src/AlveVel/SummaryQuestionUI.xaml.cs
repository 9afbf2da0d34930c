using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json; // Để hỗ trợ gửi JSON
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AlveVel
{
    /// <summary>
    /// Logika interakce pro SummaryQuestionUI.xaml
    /// </summary>
    public partial class SummaryQuestionUI : UserControl
    {
        SummaryUI summaryUI;
        public SummaryQuestionUI(string order, string question, SummaryUI summaryUI)
        {
            InitializeComponent();
            txtOrder.Text = order;
            txtQuestion.Text = question;
            this.summaryUI = summaryUI;
        }
        /// <summary>
        /// Each call flips the state, so the caller must send exactly one event per change or the
        /// icon drifts out of step.
        /// </summary>
        public void ToggleCheckIcon()
        {
            if (iconCheck.Visibility == Visibility.Visible)
                iconCheck.Visibility = Visibility.Hidden;
            else
                iconCheck.Visibility = Visibility.Visible;
        }
        public void ToggleFlagIcon()
        {
            if (iconFlag.Visibility == Visibility.Visible)
                iconFlag.Visibility = Visibility.Hidden;
            else
                iconFlag.Visibility = Visibility.Visible;
        }
        public void SetGrayBackground()
        {
            // A new brush is parsed on every call; rows use it on odd overall positions to stripe
            // the list.
            GridQuestion.Background = (Brush)new BrushConverter().ConvertFrom("#dde3ea");
        }
        public void SetBoldForOrder()
        {
            txtOrder.FontWeight = FontWeights.Bold;
        }

        private void GridQuestion_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The label reads like "2-3. ", so dropping its last two characters leaves "2-3"; this
            // is then sent as zero-based "1 2", the "project question" form that the exam view's
            // chooser reads.
            string[] order = txtOrder.Text.Trim().Remove(txtOrder.Text.Length - 2).Split('-');
            summaryUI.ChooseQuestionDirectly($"{int.Parse(order[0]) - 1} {int.Parse(order[1])-1}");
        }
    }
}
