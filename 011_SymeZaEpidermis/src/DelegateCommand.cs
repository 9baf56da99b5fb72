/*
 * Adapts a delegate and an optional predicate to a command. Execute passes its parameter to the
 * delegate, and CanExecute returns true when no predicate was given, otherwise the predicate's
 * answer. NotifyCanExecuteChanged forwards to the base OnCanExecuteChanged, for use when the
 * predicate's answer may have changed.
 */
using System;
using System.Windows.Controls;

namespace SymeZa.Epidermis
{
    public class DelegateCommand : Command
    {
        private readonly Action<object> _execute = null;
        private readonly Predicate<object> _canExecute = null;

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public override bool CanExecute(object parameter)
        {
            if (_canExecute == null)
                return true;

            return _canExecute(parameter);
        }

        public void NotifyCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }

        public override void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
