using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AlveVel.Models;

namespace AlveVel
{
    public partial class ExamResultView : Window
    {
        /// <summary>
        /// Creates the result window.
        /// </summary>
        public ExamResultView()
        {
            InitializeComponent();
        }
    }
}
