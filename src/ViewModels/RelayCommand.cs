using System;
using System.Windows.Input;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// ICommand over two delegates. A null canExecute means the command can always run.
    /// CanExecuteChanged follows CommandManager.RequerySuggested, so
    /// CommandManager.InvalidateRequerySuggested refreshes every command.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
