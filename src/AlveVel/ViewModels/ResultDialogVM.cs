/*
 * Builds a titled list of pass/fail rows, one per entry in the given list, and closes its own
 * window through the shared window service.
 */
namespace AlveVel.ViewModels
{
    internal class ResultDialogVM : BaseViewModel
    {
        public ObservableCollection<object> Tasks { get; set; }
        private string? _title;
        public string? Title
        {
            get { return _title; }
            set 
            { 
                _title = value; 
                OnPropertyChanged(nameof(Title));
            }
        }
        public ICommand CloseCommand { get; set; }

        public ResultDialogVM(List<bool> result, string title)
        {
            Tasks = new ObservableCollection<object>();

            for (int i = 0; i < result.Count; i++)
            {
                // Rows are numbered from 1, so [true, false] yields Task1 marked correct and Task2
                // marked incorrect.
                Tasks.Add(new { ResultName = $"Task{i + 1}", IsCorrect = result[i] });
            }

            Title = title;

            CloseCommand = new RelayCommand<object>((_) => { return true; }, (_) =>
            {
                Close();
            });
        }

        private void Close()
        {
            // Passes this view model so the service can find the window it belongs to.
            WindowService.Instance.CloseWindow(this);
        }
    }
}
