/*
 * Stores validation messages for each property name. Adding a message or removing a property's
 * messages raises ErrorsChanged, so bound controls can refresh their error display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SharedGui.ViewModels
{
    public class ErrorsViewModel : INotifyDataErrorInfo
    {
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private readonly string _ownerName;
        private readonly Dictionary<string, ICollection<string>> _propertyErrors = new();

        public ErrorsViewModel(INotifyDataErrorInfo owner)
        {
            _ownerName = owner.GetType().Name;
        }

        /// <summary>
        /// True while any property has an entry. ClearErrors removes whole entries, so an empty
        /// list never stays behind.
        /// </summary>
        public bool HasErrors => _propertyErrors.Any(); 

        /// <summary>
        /// With CallerMemberName, a call from inside a property setter files the message under that
        /// property. Repeated messages are all kept.
        /// </summary>
        public void AddError(string errorMessage, [CallerMemberName] string propertyName = null)
        {
            if (propertyName == null) return;

            if (!_propertyErrors.ContainsKey(propertyName))
            {
                _propertyErrors[propertyName] = new List<string>();
            }

            _propertyErrors[propertyName].Add(errorMessage);
            RaiseErrorsChangedEvent(propertyName);
        }

        /// <summary>
        /// Removes every entry but raises no ErrorsChanged event, so listeners are not told.
        /// </summary>
        public void Clear()
        {
            _propertyErrors.Clear();
        }

        public void ClearErrors([CallerMemberName] string propertyName = null)
        {
            if (propertyName == null) return;

            // The event is raised only if the property actually had errors.
            if (_propertyErrors.Remove(propertyName))
            {
                RaiseErrorsChangedEvent(propertyName);
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // A null, empty or unknown name gives an empty sequence, never null.
            return string.IsNullOrEmpty(propertyName) || !_propertyErrors.TryGetValue(propertyName, out var value) 
                ? Enumerable.Empty<string>() 
                : value;
        }

        private void RaiseErrorsChangedEvent(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
