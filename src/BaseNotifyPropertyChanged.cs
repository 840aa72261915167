using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelveRio
{
    /// <summary>
    /// Base for a DTO
    /// </summary>
    public class BaseNotifyPropertyChanged : INotifyPropertyChanged
    {
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property change handler
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call means nothing is raised when there are no subscribers.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Updates a field with the new value and calls the related properties if app
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="property"></param>
        /// <param name="value"></param>
        /// <param name="propertyName"></param>
        /// <param name="changedProperties"></param>
        protected void SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = null, params string[] changedProperties)
        {
            // No event fires when both values are null or Equals reports them equal. Value types
            // go through object.Equals.
            if ((property == null && value == null) || (property != null && property.Equals(value)))
                return;
            property = value;
            OnPropertyChanged(propertyName);
            // Related names are raised after the property itself, so dependent values such as
            // computed properties refresh in that order.
            foreach (var relatedProperty in changedProperties)
                OnPropertyChanged(relatedProperty);
        }
    }
}
