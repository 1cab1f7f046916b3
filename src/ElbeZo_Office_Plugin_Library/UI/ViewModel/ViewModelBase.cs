/*
 * Base class for the view models: it raises PropertyChanged, and the compiler supplies the name of
 * the calling property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElbeZo_Office_Plugin_Library.UI.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Set always assigns the value and raises the event, even when the new value equals the
        /// old one.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
