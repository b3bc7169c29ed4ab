/*
 * Base of the view models: a DependencyObject, so they own a Dispatcher, that raises
 * PropertyChanged by name, optionally with the old and new value.
 */
using System.ComponentModel;
using System.Windows;

namespace garvafen.ViewModel
{
    public class ViewModelBase : DependencyObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged with a PropertyChangedExtendedEventArgs, so handlers can read
        /// what the property held before.
        /// </summary>
        protected void OnPropertyChangedExt(string propertyName, object oldValue, object newValue)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedExtendedEventArgs(propertyName, oldValue, newValue));
        }
    }

    public class PropertyChangedExtendedEventArgs : PropertyChangedEventArgs
    {
        public object OldValue { get; }

        public object NewValue { get; }

        public PropertyChangedExtendedEventArgs(string propertyName, object oldValue, object newValue)
            : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
