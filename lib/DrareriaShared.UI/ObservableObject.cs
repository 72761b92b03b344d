using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DrareriaShared.UI
{
    /// <summary>A base for bindable objects: raises PropertyChanged when a property's value changes.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// propertyName is filled in from the calling member, so a property setter needs no name
        /// argument.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise nothing and return false. The default comparer uses T's Equals,
            // so reference types compare by reference unless they override it.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
