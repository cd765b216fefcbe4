/*
 * ICommand that runs a stored action and asks an optional predicate whether it may run, with
 * CanExecute true when no predicate is given. CanExecuteChanged subscriptions go straight to
 * CommandManager.RequerySuggested, so WPF re-checks CanExecute whenever it suggests a requery,
 * such as after focus or input changes, without the command raising anything itself.
 */
using System;
using System.Windows.Input;

namespace MitaLia
{
    /// <summary>
    /// A helper class to store action.
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        #endregion Fields

        #region Construcor

        /// <summary>
        /// Initializes a new instance of RelayCommand class.
        /// </summary>
        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of RelayCommand class.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // Rejecting a null action here means Execute never calls a null delegate.
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion Construcor

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        #endregion ICommand Members
    }
}
