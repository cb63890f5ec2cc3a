/*
 * Wraps a Task-returning action as an ICommand. With no predicate, CanExecute is true. Execute
 * ignores its parameter and does not check CanExecute itself.
 */
using System.Windows.Input;

namespace VpnTrayApp.ViewModels;

/// <summary>
/// An ICommand over an asynchronous action. CanExecuteChanged is raised only by
/// RaiseCanExecuteChanged.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// Because this is async void, an exception from the action is rethrown on the caller's
    /// synchronization context instead of being returned in a Task.
    /// </summary>
    public async void Execute(object? parameter) => await _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
