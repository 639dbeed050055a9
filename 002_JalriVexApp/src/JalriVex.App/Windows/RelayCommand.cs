using System.Windows.Input;

namespace JalriVex.App.Windows;

/// <summary>A command that runs an action — the keyboard shortcuts of a window.</summary>
public sealed class RelayCommand(Action run) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => run();
}
