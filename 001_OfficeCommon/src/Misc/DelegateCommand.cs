/*
 * Implements ICommand around either a parameterless action or one that takes the command
 * parameter, depending on which constructor is used. CanExecute always returns true, and
 * CanExecuteChanged is never raised here, so a bound control is never disabled by this command.
 */
using System;
using System.Windows.Input;

namespace OfficeCommon.Misc
{
    public class DelegateCommand : ICommand
    {
        private Action _executeMethod;
        private Action<object> _executeMethodWithParam;

        /// <summary>
        /// Passing null to either constructor leaves both action fields null, and Execute then
        /// throws a NullReferenceException.
        /// </summary>
        public DelegateCommand(Action executeMethod)
        {
            _executeMethod = executeMethod;
        }

        public DelegateCommand(Action<object> executeMethodWithParam)
        {
            _executeMethodWithParam = executeMethodWithParam;
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Runs the action the constructor set; the one-argument action gets the parameter.
        /// </summary>
        public void Execute(object parameter)
        {
            if (_executeMethodWithParam != null)
                _executeMethodWithParam(parameter);
            else
                _executeMethod();
        }
    }
}
