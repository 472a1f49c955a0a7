/*
 * Wraps one value and raises PropertyChanging before and PropertyChanged after each assignment
 * that actually changes it, so listeners can observe a single field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace WelleVia.Utils
{
    public class ObservableProperty<T> : INotifyPropertyChanged, INotifyPropertyChanging
    {
        public ObservableProperty(string? parameterName = null, T? value = default)
        {
            this.value = value;
            //Make sure all properties use the same event arguments object
            ValueChanging = new PropertyChangingEventArgs(parameterName);
            ValueChanged = new PropertyChangedEventArgs(parameterName);
        }

        protected PropertyChangingEventArgs ValueChanging;
        protected PropertyChangedEventArgs ValueChanged;

        private T? value;

        public T? Value
        {
            get { return value; }
            set
            {
                // Compares with EqualityComparer<T?>.Default, so assigning 5 when the value is
                // already 5 raises neither event.
                if (!EqualityComparer<T?>.Default.Equals(value, this.value))
                {
                    OnPropertyChanging(ValueChanging);
                    this.value = value;
                    OnPropertyChanged(ValueChanged);
                }
            }
        }

        /// <summary>
        /// A null wrapper converts to default(T), for example 0 for int, instead of throwing.
        /// </summary>
        public static implicit operator T?(ObservableProperty<T> property)
        {
            if (property == null)
                return default;

            return property.value;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        public event PropertyChangingEventHandler? PropertyChanging;
        protected virtual void OnPropertyChanging(PropertyChangingEventArgs eventArgs)
        {
            PropertyChanging?.Invoke(this, eventArgs);
        }
    }
}
