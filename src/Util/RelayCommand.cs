/*
 * Adapts an execute delegate and an optional predicate into a WPF ICommand. CanExecuteChanged is
 * routed to CommandManager.RequerySuggested, so WPF asks CanExecute again by itself when input or
 * focus changes and nothing needs to raise the event.
 */
using System;
using System.Windows.Input;

namespace Util
{
    /// <summary>
    /// An ICommand that hands Execute and CanExecute to delegates; with no predicate the command
    /// can always run.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action is rejected here, so Execute can call the delegate without a check.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // The command stores no handlers of its own: they go to the static WPF event, which
            // keeps them as weak references.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
