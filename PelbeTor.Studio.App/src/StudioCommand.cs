/*
 * Wraps an action and an optional enabled predicate as an ICommand; Execute rechecks the predicate
 * before running, and Refresh raises CanExecuteChanged so bound controls query it again.
 */
using System.Windows.Input;

namespace PelbeTor.Studio.App;

/// <summary>
/// Small command adapter that keeps the console code-behind free of retained state.
/// </summary>
public sealed class StudioCommand : ICommand
{
    private readonly Action _action;
    private readonly Func<bool> _enabled;

    public StudioCommand(Action action, Func<bool>? enabled = null)
    {
        _action = action;
        // With no predicate, the command is always enabled.
        _enabled = enabled ?? (() => true);
    }

    public bool CanExecute(object? parameter) => _enabled();

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _action();
        }
    }

    public event EventHandler? CanExecuteChanged;

    public void Refresh()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
