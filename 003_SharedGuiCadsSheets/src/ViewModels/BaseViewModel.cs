using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SharedGui.Cads.Sheets.ViewModels
{
    /// <summary>
    /// Base INotifyPropertyChanged Implemantation
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires when any property value in this class instance got changed
        /// </summary>
        /// <param name="sender">notifier object</param>
        /// <param name="e">event argument contains PropertyName of changed property</param>
        public void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            if (e.PropertyName == null)
            {
                return;
            }

            var parentProperty = sender.GetType().GetProperty(e.PropertyName);
            var childProperty = GetType().GetProperty(e.PropertyName);

            if (parentProperty == null || !parentProperty.CanRead || childProperty == null || !childProperty.CanWrite)
            {
                return;
            }

            childProperty.SetValue(this, parentProperty.GetValue(sender));
        }

        /// <summary>
        /// Fires INotifyPropertyChanged.PropertyChanged event if it has any subscribers
        /// </summary>
        /// <param name="propertyName">property name to compose PropertyChangedEventArgs</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises no event when the value is equal under the default comparer,
        /// which also stops change loops such as the tree check cascade.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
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
