using System.Windows.Input;

namespace Zenmetix.App.Core;

/// <summary>Bir eylemi ve isteğe bağlı koşulunu ICommand olarak sunar; durum WPF'in yeniden sorgusuyla tazelenir.</summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();
}
