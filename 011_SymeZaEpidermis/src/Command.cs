using System;
using System.Threading;
using System.Windows.Input;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// Base of the suite's commands. As WPF's own commands do, CanExecuteChanged follows WPF's
    /// requery (CommandManager.RequerySuggested); OnCanExecuteChanged raises it too, from any
    /// thread, on the thread the command was made on (through that thread's
    /// SynchronizationContext: the UI thread's, for the view models).
    /// </summary>
    public abstract class Command : ICommand
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly Thread _thread = Thread.CurrentThread;
        private EventHandler _canExecuteChanged;

        public event EventHandler CanExecuteChanged
        {
            add
            {
                _canExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                _canExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);

        protected void OnCanExecuteChanged()
        {
            if (_context != null && Thread.CurrentThread != _thread)
                _context.Post(state => RaiseCanExecuteChanged(), null);
            else
                RaiseCanExecuteChanged();
        }

        private void RaiseCanExecuteChanged()
        {
            EventHandler handler = _canExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
