/*
 * Loads and caches the existing values of a user property for an autocomplete picker, pushing the
 * values and a loading flag to an IAutoCompleteListener. The cache is tied to one value type.
 * Refresh reuses it when the property's type matches; otherwise it cancels any pending load,
 * clears the list and starts a new load. A load waits until DataUtil is not busy, then requests a
 * values accessor, and callbacks from superseded loads are dropped by comparing against the
 * current loader.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto.db;

namespace UserProps
{
    public class ValuePickerAutoCompleter
    {
        public interface IAutoCompleteListener
        {
            void SetExistingValues(List<ValueData> existingValues);
            void SetIsLoading(bool isLoading);
        }

        private readonly List<ValueData> existingValues = new List<ValueData>();
        private AttribBase.ValueType existingType;
        private loader.ICancelable currentLoader;
        private readonly IAutoCompleteListener valuePicker;
        private readonly bool skipBoolType;
        private PropertyData property;

        public ValuePickerAutoCompleter(IAutoCompleteListener valuePicker, bool skipBoolType = true)
        {
            this.valuePicker = valuePicker;
            this.skipBoolType = skipBoolType;
        }

        /// <summary>
        /// The copy shares the listener and takes the cached values and type but no loader, and its
        /// property stays null until Refresh.
        /// </summary>
        public ValuePickerAutoCompleter Copy()
        {
            var result = new ValuePickerAutoCompleter(valuePicker, skipBoolType);
            result.existingValues.AddRange(existingValues);
            result.existingType = existingType;
            return result;
        }

        public void Refresh(PropertyData property)
        {
            this.property = property;
            RefreshExistingValues();
        }

        public void Clear()
        {
            ClearExistingValues();
            TryStopLoaders();
        }

        private void RefreshExistingValues()
        {
            // Bool properties are skipped by default, leaving the listener's current values and
            // loading state untouched.
            if (skipBoolType && property.ValueType == AttribBase.ValueType.Bool)
                return;

            if (existingType == property.ValueType)
            {
                valuePicker.SetExistingValues(existingValues);
            }
            else
            {
                TryGetAllValuesAccess();
            }
        }

        private void TryGetAllValuesAccess()
        {
            TryStopLoaders();
            ClearExistingValues();
            valuePicker.SetIsLoading(true);

            currentLoader = new aux.DelayedCall().
                WaitUntilTrue(() => !DataUtil.IsBusy).
                Start(GetAllValuesAccess);
        }

        private void GetAllValuesAccess()
        {
            var cancellation = new TreeModelCancelation();
            // The cancellation object replaces the delayed call as the current loader, and
            // HandleValuesAccessGained checks against it to ignore results from a load that was
            // cancelled or replaced since.
            currentLoader = cancellation;
            DataUtil.TryGetAllValuesAccess(property, HandleValuesAccessGained, cancellation);
        }

        private void HandleValuesAccessGained(IValuesAccessor accessor, TreeModelCancelation cancellation)
        {
            if (currentLoader != cancellation)
                return;

            currentLoader = null;

            // More than 100 values only triggers a warning; all of them are still copied.
            if (accessor.ValuesCount > 100)
                UnityEngine.Debug.LogWarningFormat("A lot of User property values loaded for autocomplete: {0}", accessor.ValuesCount);

            existingValues.Clear();
            accessor.Get(existingValues, 0, accessor.ValuesCount);

            // The cached type comes from the first value, and an empty result leaves Unknown, so
            // the next Refresh reloads unless the property type itself is Unknown.
            existingType = existingValues.FirstOrDefault()?.Value.Type ?? AttribBase.ValueType.Unknown;
            valuePicker.SetIsLoading(false);
            valuePicker.SetExistingValues(existingValues);
        }

        private void TryStopLoaders()
        {
            if (currentLoader != null)
            {
                currentLoader.Cancel();
                currentLoader = null;
            }
        }

        private void ClearExistingValues()
        {
            existingValues.Clear();
            valuePicker.SetExistingValues(existingValues);
            existingType = AttribBase.ValueType.Unknown;
        }
    }
}
