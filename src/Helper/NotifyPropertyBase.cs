/*
 * Base class for bindable types. Derived setters call OnPropertyChanged with the property name to
 * raise PropertyChanged, and nothing is raised while no handler is attached.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Disc2Device.Helper
{
    public class NotifyPropertyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string strPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
        }
    }
}
