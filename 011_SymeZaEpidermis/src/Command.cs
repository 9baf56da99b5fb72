using System;
using System.Windows.Input;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// Base of the suite's commands. CanExecuteChanged is raised only through OnCanExecuteChanged,
    /// on the caller's thread.
    /// </summary>
    public abstract class Command : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);

        protected void OnCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
