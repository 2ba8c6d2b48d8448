using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SharedGui.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Method used to set this overrided properties by base values. for exapmle used on Shot Params part for overrided properties.
        /// </summary>
        /// <param name="sender">Base Object</param>
        /// <param name="e">Notofy Property Changed object details</param>
        public void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copies the named property from sender onto this object only when sender can read it
            // and this can write it. Otherwise the call does nothing.
            if (sender == null) return;
            if (e.PropertyName == null) return;

            // Throws if the type has more than one property of that name. A value type that does
            // not match makes SetValue throw.
            var s = sender.GetType().GetProperty(e.PropertyName);
            var p = GetType().GetProperty(e.PropertyName);
            if (s != null && s.CanRead && p != null && p.CanWrite)
                p.SetValue(this, s.GetValue(sender));
        }


        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values, by the default comparer, raise no notification and return false.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
