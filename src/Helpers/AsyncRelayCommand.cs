/*
 * Wraps an async delegate as a WPF ICommand that refuses to run again while its task is in flight.
 * Execute sets the busy flag and raises CanExecuteChanged before awaiting. It clears the flag in
 * finally, so the command is enabled again even when the task throws. The parameterless class
 * forwards every call to an object-typed instance.
 */
using System.Windows.Input;

namespace SecurityChat.Client.Helpers;

public sealed class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T?, Task> _execute;
    private readonly Predicate<T?>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<T?, Task> execute, Predicate<T?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (_isExecuting)
        {
            return false;
        }

        // A parameter of the wrong type disables the command. Null is allowed, and the predicate
        // then sees default(T).
        if (parameter is not T typed)
        {
            return parameter == null ? _canExecute?.Invoke(default) ?? true : false;
        }

        return _canExecute?.Invoke(typed) ?? true;
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            // Reached only after CanExecute passed, so a non-null parameter here is already a T;
            // null maps to default.
            var typed = parameter is T value ? value : default;
            await _execute(typed);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Parameterless twin of AsyncRelayCommand&lt;T&gt;, which does the work: disabled while its task
/// runs, and RaiseCanExecuteChanged re-queries the predicate.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly AsyncRelayCommand<object> _command;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        // The inner command ignores its parameter. Every non-null value is an object, so any
        // parameter passes its type check.
        _command = new AsyncRelayCommand<object>(_ => execute(), canExecute is null ? null : _ => canExecute());
    }

    public event EventHandler? CanExecuteChanged
    {
        add => _command.CanExecuteChanged += value;
        remove => _command.CanExecuteChanged -= value;
    }

    public bool CanExecute(object? parameter) => _command.CanExecute(parameter);

    public void Execute(object? parameter) => _command.Execute(parameter);

    public void RaiseCanExecuteChanged() => _command.RaiseCanExecuteChanged();
}
