/*
 * Base class for the view models. Their setters call Set, which stores a new value and raises
 * PropertyChanged with the calling property's name, and raises nothing for an equal value.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PribeTix.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field and raises PropertyChanged when the value differs; returns whether it did.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // EqualityComparer<T>.Default compares strings by their text, so assigning an equal
            // string returns false and raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
