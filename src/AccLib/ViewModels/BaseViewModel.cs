/*
 * Raises PropertyChanged for view model properties. NotifyPropertyChanged gets the calling
 * member's name from the compiler, so a setter can call it with no argument.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AccLib.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }
    }
}
