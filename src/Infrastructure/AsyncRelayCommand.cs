/*
 * Wraps an asynchronous delegate as a WPF ICommand, enabled whenever the optional predicate allows
 * it. CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF decides when to
 * re-query, and Execute starts the task without the caller waiting on it.
 */
using System.Windows.Input;

namespace MusicFrameAssistant.Infrastructure;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public async void Execute(object? parameter)
    {
        try { await _execute(parameter); }
        // The task changes what CanExecute reads, so the buttons are asked again once it ends.
        finally { CommandManager.InvalidateRequerySuggested(); }
    }
}
