/*
 * Holds one skill's name and its score percentage for display.
 */
namespace AlveVel.ViewModels
{
    public class SkillVM : BaseViewModel
    {
        private string _skillName;

        public string SkillName
        {
            get { return _skillName; }
            set { _skillName = value; OnPropertyChanged(nameof(SkillName)); }
        }

        private double _percent;

        public double Percent
        {
            get { return _percent; }
            set { _percent = value; OnPropertyChanged(); }
        }

        public SkillVM(string skillName, double percent)
        {
            SkillName = skillName;
            // Rounds to two decimal places, so 200/3 is stored as 66.67.
            Percent = Math.Round(percent,2);
        }
    }
}
