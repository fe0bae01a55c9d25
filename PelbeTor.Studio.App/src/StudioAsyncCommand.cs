/*
 * Adapts an async delegate to ICommand and reports itself not executable while a run is in
 * progress. Execute sets the running flag and raises CanExecuteChanged before and after the await.
 */
using System.Windows.Input;

namespace PelbeTor.Studio.App;

public sealed class StudioAsyncCommand : ICommand
{
    private readonly Func<Task> _action;
    private readonly Func<bool>? _enabled;
    private bool _running;

    public StudioAsyncCommand(Func<Task> action, Func<bool>? enabled = null)
    {
        _action = action;
        _enabled = enabled;
    }

    public bool CanExecute(object? parameter)
    {
        // With no predicate, the command is enabled whenever it is idle.
        return !_running && (_enabled?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        // Rejects re-entry while an earlier run is still awaiting.
        if (!CanExecute(parameter))
        {
            return;
        }

        _running = true;
        Refresh();
        try
        {
            await _action();
        }
        finally
        {
            // Runs even when the action throws, so a failed run does not leave the command
            // blocked.
            _running = false;
            Refresh();
        }
    }

    public event EventHandler? CanExecuteChanged;

    public void Refresh()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed record StudioConfirmation(string Title, string Body, string AcceptText);
