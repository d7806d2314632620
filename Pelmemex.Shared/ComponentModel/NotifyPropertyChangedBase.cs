using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelmemex.Shared.ComponentModel
{
    /// <summary>
    /// Raises PropertyChanged for the properties set through SetProperty and remembers whether a
    /// value changed since the last AcceptChanges. The event is not serialized.
    /// </summary>
    [Serializable]
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        private bool hasChanges;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void AcceptChanges()
        {
            this.hasChanges = false;
        }

        public bool HasChanges()
        {
            return this.hasChanges;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field and raises the event only when the value differs; returns whether it did.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            return this.ForceSetProperty(ref field, value, propertyName);
        }

        /// <summary>
        /// Sets the field and raises the event even when the value is unchanged; always returns true.
        /// </summary>
        protected bool ForceSetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                this.hasChanges = true;
            }

            field = value;
            this.RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
