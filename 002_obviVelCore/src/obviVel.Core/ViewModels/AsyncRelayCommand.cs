/*
 * Wraps an async delegate as an ICommand, and the command parameter is never used. Execute starts
 * the task without awaiting it, while ExecuteAsync returns it so callers can await completion.
 * Both check CanExecute first, so a disabled command does nothing even when invoked directly.
 */
using System.Windows.Input;

namespace obviVel.Core.ViewModels;

public class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>Runs the command when it can execute; the returned task completes when it has.</summary>
    public Task ExecuteAsync(object? parameter) => CanExecute(parameter) ? _execute() : Task.CompletedTask;

    public void Execute(object? parameter) => _ = ExecuteAsync(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
