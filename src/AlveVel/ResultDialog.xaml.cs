using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AlveVel
{
    /// <summary>
    /// Логика взаимодействия для ResultDialog.xaml
    /// </summary>
    public partial class ResultDialog : Window
    {
        public ResultDialog()
        {
            InitializeComponent();
        }
    }
}
