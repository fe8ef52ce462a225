using System.Windows.Input;

namespace SecurityChat.Client.Helpers;

/// <summary>
/// Synchronous ICommand that is always enabled.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute;
    }

    // CanExecute never changes, so there is nothing to raise.
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        _execute();
    }
}
