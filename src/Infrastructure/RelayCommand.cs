/*
 * An ICommand built from delegates. Both constructors end up storing delegates that take a
 * parameter. Callers must call RaiseCanExecuteChanged themselves whenever the CanExecute result
 * may have changed.
 */
using System;
using System.Windows.Input;

namespace NorvoVo.Infrastructure;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>
    /// The parameterless forms are wrapped so they ignore the command parameter. A null predicate
    /// stays null.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A command with no predicate can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    // Raised directly rather than through CommandManager, so it works without a WPF dispatcher.
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
