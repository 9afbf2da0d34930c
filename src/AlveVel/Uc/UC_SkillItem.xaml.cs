/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlveVel.Uc
{
    public partial class UC_SkillItem : UserControl
    {
        public UC_SkillItem()
        {
            InitializeComponent();
        }
    }
}
