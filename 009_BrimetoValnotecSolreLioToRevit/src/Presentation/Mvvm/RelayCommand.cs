using System.Windows.Input;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

/// <summary>
/// An <see cref="ICommand"/> that runs a delegate; <see cref="RaiseCanExecuteChanged"/> tells the
/// bound controls to ask <see cref="CanExecute"/> again.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event System.EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
