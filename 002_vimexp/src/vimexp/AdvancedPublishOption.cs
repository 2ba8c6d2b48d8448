/*
 * Represents one on/off advanced export option shown in the UI and bound by reflection to a
 * property on an object taken from ExportParams. Every read and write first calls
 * OptionsContainerGetter, so the option always acts on whatever object ExportParams holds at that
 * moment. GetValue reads the raw property value and can turn it into a bool through an optional
 * TypeConverter. SetValue runs the same converter the other way before writing. When the container
 * is null, reads give null and writes are logged and dropped.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using vim;

namespace vimexp
{
    public class AdvancedPublishOption
    {
        /// <summary>
        /// Must be a property of the type that OptionsContainerGetter returns; otherwise the
        /// reflection GetValue/SetValue calls throw.
        /// </summary>
        private PropertyInfo _property {get;}
        /// <summary>
        /// May be null. In that case the property must hold a bool, because GetValue unboxes the
        /// raw value directly.
        /// </summary>
        private TypeConverter _boolConverter {get;}

        public AdvancedPublishOption(string name, string tooltip, PropertyInfo property, Func<ExportParams, object> optionsContainerGetter, TypeConverter boolConverter = null, bool warning = false, bool schedulerOnly = false)
        {
            _property = property;
            _boolConverter = boolConverter;
            this.Name = name;
            this.Tooltip = tooltip;
            this.OptionsContainerGetter = optionsContainerGetter;
            this.Warning = warning;
            this.SchedulerOnly = schedulerOnly;
        }

        public string PropertyName => _property.Name;
        /// <summary>
        /// Is Desctiption Attribute value in UI (manual import/publish)
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Attribute Description value in UI (manual import/publish)
        /// </summary>
        public string Tooltip { get; }

        public object GetPropertyValue(ExportParams exportParams)
        {
            // Fetched again on every call rather than cached, so the value tracks the current
            // ExportParams contents.
            var container = OptionsContainerGetter(exportParams);
            if (container == null)
            {
                return null;
            }
            return _property.GetValue(container);
        }

        public bool GetValue(ExportParams exportParams)
        {
            var val = GetPropertyValue(exportParams);
            // Fallback chain: the converter result comes first, then the raw value, then false.
            // For example, with no converter and a null container, val is null and the result is
            // false.
            var converted = _boolConverter?.ConvertFrom(val) ?? val ?? false;
            return (bool) converted;
        }

        public void SetValue(ExportParams exportParams, bool? value)
        {
            var boolValue = value ?? false;
            // Maps the bool to the property's declared type, for options whose backing property is
            // not a bool.
            var convertedValue = _boolConverter?.ConvertTo(boolValue, _property.PropertyType);
            var container = OptionsContainerGetter(exportParams);
            if (container != null)
            {
                _property.SetValue(container, convertedValue ?? value);
            }
            else
            {
                // No exception is raised, so the caller is not told that the write was lost beyond
                // this log line.
                amazon.lib.Log.Write("AdvancedPublishOption.SetValue: Cannot change value since targetObject is null. Property: " + _property.Name);
            }
        }

        /// <summary>
        /// Examples from the option catalogue: ep =&gt; ep binds to ExportParams itself, while ep
        /// =&gt; ep.persistent_options binds to its nested options object.
        /// </summary>
        public Func<ExportParams, object> OptionsContainerGetter {get; }

        /// <summary>
        /// Show attribute in UI (just for cosmetics)
        /// </summary>
        public bool Warning { get; }

        /// <summary>
        /// Show attribute in UI only when running with scheduler
        /// </summary>
        public bool SchedulerOnly { get; }
    }
}
