using System;
using System.Windows.Input;

namespace OfficeCommon.Misc
{
    public class DelegateCommand : ICommand
    {
        private Action _executeMethod;
        private Action<object> _executeMethodWithParam;

        public DelegateCommand(Action executeMethod)
        {
            _executeMethod = executeMethod;
        }

        public DelegateCommand(Action<object> executeMethodWithParam)
        {
            _executeMethodWithParam = executeMethodWithParam;
        }
        /// <summary>
        /// The command is always enabled, and this class never raises CanExecuteChanged.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// A non-null parameter goes to the one-argument action and null goes to the parameterless
        /// one. Each constructor sets only one of them, so the parameter passed must match the
        /// constructor used.
        /// </summary>
        public void Execute(object parameter)
        {
            if (parameter != null)
                _executeMethodWithParam(parameter);
            else
                _executeMethod();
        }
    }
}
