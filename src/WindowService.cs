/*
 * One shared instance maps view models to the windows shown for them. Only a ResultDialogVM yields
 * a window, which is shown modally. CloseWindow finds the window through that map, and the entry
 * is dropped when the window closes.
 */
using AlveVel;
using AlveVel.ViewModels;
using System.Collections.Generic;
using System.Windows;

namespace AlveVel.Services;

public class WindowService
{
    public static WindowService Instance { get; } = new WindowService();
    private readonly Dictionary<object, Window> _openedWindows = new();

    private WindowService() { }

    public void ShowDialog(object viewModel)
    {
        Window? window = null;
        if (viewModel is ResultDialogVM)
            window = new ResultDialog();
        if (window != null)
        {
            window.DataContext = viewModel;
            window.Closed += (sender, args) => _openedWindows.Remove(viewModel);
            // Add throws if this view model already has an open window.
            _openedWindows.Add(viewModel, window);
            window.ShowDialog();
        }
    }

    public void CloseWindow(object viewModel)
    {
        if (_openedWindows.TryGetValue(viewModel, out var window))
        {
            window.Close();
        }
    }
}
