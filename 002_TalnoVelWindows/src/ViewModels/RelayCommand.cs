using System.Windows.Input;

namespace TalnoVel.Windows.ViewModels;

/// <summary>
/// A command over an action and an optional can-execute check; RaiseCanExecuteChanged asks bound
/// controls to check again.
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A command whose parameter is a T; a parameter of another type can't execute.
/// </summary>
public sealed class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) =>
        (parameter is T || parameter is null && default(T) is null) && (canExecute?.Invoke((T)parameter!) ?? true);

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) execute((T)parameter!);
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
