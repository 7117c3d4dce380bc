/*
 * Runs every action registered through AddAction, in the order added, each time Execute is called;
 * it is always executable and ignores the parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace AccLib.ViewModels
{
    public class RelayCommand : ICommand
    {
        private List<Action> mActions;
        /// <summary>
        /// The empty default handler keeps the event from ever being null.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, e) => { };

        public RelayCommand()
        {
            this.mActions = new List<Action>();
        }
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void AddAction(Action action)
        {
            this.mActions.Add(action);
        }

        public void Execute(object parameter)
        {
            foreach (var action in this.mActions)
            {
                // An exception from one action skips the rest; adding an action during Execute
                // makes the foreach throw.
                action.Invoke();
            }
        }
    }
}
