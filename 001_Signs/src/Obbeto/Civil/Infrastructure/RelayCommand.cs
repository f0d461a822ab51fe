/*
 * Wraps a parameterless action and an optional availability check as a WPF ICommand. Both
 * CanExecute and Execute ignore the command parameter. When no check is given, the command is
 * always available.
 */
using System;
using System.Windows.Input;

namespace Obbeto.Civil.Infrastructure;

/// <summary>Команда из действия и условия доступности.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    // Availability is re-read whenever WPF requeries, e.g. after CommandManager.InvalidateRequerySuggested.
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
