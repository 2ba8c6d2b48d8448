/*
 * Provides extension methods that tie UI7 widgets to evented properties through disposable binding
 * objects. Each binding's constructor subscribes to the widget's change event and uses
 * SetHandlerAndCall, so the property's current value reaches the widget at once and later property
 * changes follow it. Widget changes are written to property.Value; the text binding is the one
 * exception and runs only from property to text. Dispose removes the handlers in both directions,
 * so a caller must keep the returned IDisposable to detach a widget. The slider bindings go
 * through a SliderPresenter fed by a Slider7Connection that carries the value type, limits and the
 * interactable and visible properties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace ui7
{
    public static class UI7Bindings
    {
        /// <summary>
        /// The option list is built once, when binding. The dropdown first starts at default and
        /// then moves to the property's current value.
        /// </summary>
        public static IDisposable Bind<T>(this Dropdown7<T, DropdownList7ItemPresenterWithPreferredWidth<T>> dropdown, IEventedProperty<T> property, IReadOnlyList<T> options, Func<T, string> captionGetter, ContextMenuDropdownListElement7 prefab)
        {
            return new Dropdown7Binding<T>(dropdown, property, options, captionGetter, prefab);
        }


        /// <summary>
        /// Several buttons bound to one property with different valueToSet values act as a group: a
        /// property change checks only the button whose value equals it.
        /// </summary>
        public static IDisposable Bind<T>(this RadioButton7 button, IEventedProperty<T> property, T valueToSet)
        {
            return new RadioButton7Binding<T>(button, property, valueToSet);
        }


        /// <summary>
        /// When isIntractable is null, the checkbox's interactable state is left as it is.
        /// </summary>
        public static IDisposable Bind(this Checkbox7 checkbox, IEventedProperty<bool> property, IGetEventedProperty<bool> isIntractable = null)
        {
            return new Checkbox7Binding(checkbox, property, isIntractable);
        }

        public static IDisposable Bind(this InputField7 inputField, IEventedProperty<int> property, InputField.ContentType contentType)
        {
            // An empty field maps to 0 rather than failing, and any other text that is not a
            // valid int (such as a lone minus sign or too many digits) keeps the current value.
            return Bind(inputField, property, contentType, (val)=> val.ToString(), text => string.IsNullOrEmpty(text) ? 0 : int.TryParse(text, out var parsed) ? parsed : property.Value);
        }

        public static IDisposable Bind(this InputField7 inputField, IEventedProperty<int> property, InputFieldCustomSettings settings)
        {
            // Same text-to-int rule as the content-type overload: empty text becomes 0, and text
            // that is not a valid int keeps the current value.
            return Bind(inputField, property, settings, (val) => val.ToString(), text => string.IsNullOrEmpty(text) ? 0 : int.TryParse(text, out var parsed) ? parsed : property.Value);
        }

        /// <summary>
        /// Whatever parseFromText returns is stored, and the field is then rewritten from the
        /// property, so the text the user typed is replaced by the text form of the stored value.
        /// </summary>
        public static IDisposable Bind<T>(this InputField7 inputField, IEventedProperty<T> property, InputField.ContentType contentType, Func<T, string> parseToText, Func<string, T> parseFromText)
        {
            return new InputField7Binding<T>(inputField, property, contentType, parseToText, parseFromText);
        }

        public static IDisposable Bind<T>(this InputField7 inputField, IEventedProperty<T> property, InputFieldCustomSettings settings, Func<T, string> parseToText, Func<string, T> parseFromText)
        {
            return new InputField7Binding<T>(inputField, property, settings, parseToText, parseFromText);
        }

        /// <summary>
        /// A distance setting (in feet) as the display units write it, following the setting; the
        /// rounded form drops the fraction of a foot first.
        /// </summary>
        public static IGetEventedProperty<string> GetFormattedDistanceString(this IGetEventedProperty<float> distance) =>
            distance.Map(feet => UnitsConverter.FormatLengthToString(feet));

        /// <summary>
        /// Mathf.Round rounds halves to the even number, so 12.5 feet formats as 12 feet and 12.6
        /// feet as 13 feet.
        /// </summary>
        public static IGetEventedProperty<string> GetFormattedRoundedDistanceString(this IGetEventedProperty<float> distance) =>
            distance.Map(feet => UnitsConverter.FormatLengthToString(Mathf.Round(feet)));

        public static IDisposable Bind(this Text text, IGetEventedProperty<string> property)
        {
            return new TextBinding(text, property);
        }

        /// <summary>
        /// An int property is adapted to the float slider through a two-way mapping; a null
        /// isIntractable or isVisible falls back to a property that stays true.
        /// </summary>
        public static IDisposable Bind(this Slider7 slider, IEventedProperty<int> property, int minValue, int maxValue, int sections = 0, IGetEventedProperty<bool> isIntractable = null,  IGetEventedProperty<bool> isVisible = null)
        {
            return new Slider7Binding(slider, property, minValue, maxValue, sections, isIntractable, isVisible);
        }
        
        /// <summary>
        /// The slider range comes from the property's own minValue and maxValue, and interactable
        /// and visible fall back to true.
        /// </summary>
        public static IDisposable Bind(this Slider7 slider, EventedPropertyWithLimits<float> property, Slider7.eValueType valueType)
        {
            return Bind(slider, property, valueType, property.minValue, property.maxValue, null, null);
        }
        
        public static IDisposable Bind(this Slider7 slider, IEventedProperty<float> property, Slider7.eValueType valueType, float minValue, float maxValue, IGetEventedProperty<bool> isIntractable = null, IGetEventedProperty<bool> isVisible = null)
        {
            return new Slider7Binding(property, slider, valueType, minValue, maxValue, isIntractable, isVisible);
        }

        public static IDisposable Bind(this ColorPicker7 colorPicker, IEventedProperty<Color32> property, IReadOnlyList<Color32> presets)
        {
            return new ColorPicker7Binding(colorPicker, property, presets);
        }

        public class Dropdown7Binding<T> : IDisposable
        {
            private readonly Dropdown7<T, DropdownList7ItemPresenterWithPreferredWidth<T>> _dropdown;
            private readonly IEventedProperty<T> _property;

            public Dropdown7Binding(Dropdown7<T, DropdownList7ItemPresenterWithPreferredWidth<T>> dropdown, IEventedProperty<T> property, IReadOnlyList<T> options, Func<T, string> captionGetter, ContextMenuDropdownListElement7 elementPrefab)
            {
                _dropdown = dropdown;
                _property = property;
                // default is only the starting selection; the SetHandlerAndCall call below moves
                // the dropdown to the property's value right away.
                _dropdown.Initialize(options, (val)=> new DropdownList7ItemPresenterWithPreferredWidth<T>(val, captionGetter,elementPrefab, HelperV5.UIElementHeight) , default);
                _dropdown.Submitted += OnDropdownSubmitted;
                _property.SetHandlerAndCall(OnPropertyChanged);
            }

            private void OnPropertyChanged(T val)
            {
                _dropdown.Toggle(val);
            }

            private void OnDropdownSubmitted(T val)
            {
                _property.Value = val;
            }

            /// <summary>
            /// The property handler is removed through OnChanged, the same event that
            /// SetHandlerAndCall attached it to.
            /// </summary>
            public void Dispose()
            {
                _dropdown.Submitted -= OnDropdownSubmitted;
                _property.OnChanged -= OnPropertyChanged;
            }
        }

        public class RadioButton7Binding<T> : IDisposable
        {
            private readonly RadioButton7 _radioButton;
            private readonly IEventedProperty<T> _property;
            private readonly T _valueToSet;

            public RadioButton7Binding(RadioButton7 radioButton, IEventedProperty<T> property, T valueToSet)
            {
                _radioButton = radioButton;
                _property = property;
                _valueToSet = valueToSet;
                _radioButton.CheckedChanged += OnRadioButtonStateChanged;
                _property.SetHandlerAndCall(OnPropertyValueChanged);
            }

            private void OnPropertyValueChanged(T value)
            {
                // The static Equals also copes with null values. For example, with the property at
                // MARKUPS, a button bound to PINS is unchecked.
                _radioButton.SetIsChecked(Equals(value, _valueToSet));
            }

            private void OnRadioButtonStateChanged(bool isChecked)
            {
                // Ignoring unchecks stops a sibling that is being unchecked from writing its own
                // value back over the new one.
                if (isChecked)
                {
                    _property.Value = _valueToSet;
                }
            }

            public void Dispose()
            {
                _property.OnChanged -= OnPropertyValueChanged;
                _radioButton.CheckedChanged -= OnRadioButtonStateChanged;
            }

        }

        public class Checkbox7Binding : IDisposable
        {
            private readonly Checkbox7 _checkbox;
            private readonly IEventedProperty<bool> _property;
            private readonly IGetEventedProperty<bool> _isIntractable;

            public Checkbox7Binding(Checkbox7 checkbox, IEventedProperty<bool> property, IGetEventedProperty<bool> isIntractable = null)
            {
                _property = property;
                _isIntractable = isIntractable;
                _checkbox = checkbox;
                
                _checkbox.CheckedChanged += OnCheckboxStateChanges;
                _property.SetHandlerAndCall(OnPropertyChanges);
                // Interactivity follows isIntractable; Dispose removes the same
                // checkbox.SetInteractable method group, which matches because its target and
                // method are equal.
                _isIntractable?.SetHandlerAndCall(checkbox.SetInteractable);
            }
            
            private void OnPropertyChanges(bool value)
            {
                _checkbox.SetIsChecked(value);
            }
            
            private void OnCheckboxStateChanges(bool state)
            {
                _property.Value = state;
            }

            public void Dispose()
            {
                _checkbox.CheckedChanged -= OnCheckboxStateChanges;
                _property.OnChanged -= OnPropertyChanges;
                if (_isIntractable != null)
                {
                    _isIntractable.OnChanged -= _checkbox.SetInteractable;
                }
            }
        }

        public class InputField7Binding<T> : IDisposable
        {
            private readonly InputField7 _inputField;
            private readonly IEventedProperty<T> _property;
            private readonly Func<T, string> _parseToText;
            private readonly Func<string, T> _parseFromText;

            public InputField7Binding(InputField7 inputField, IEventedProperty<T> property, InputFieldCustomSettings settings, Func<T, string> parseToText, Func<string, T> parseFromText)
            {
                _inputField = inputField;
                _property = property;
                _parseToText = parseToText;
                _parseFromText = parseFromText;
                // The field is configured before the handlers are attached and before the first
                // value is pushed, so the initial text is written under that configuration.
                settings.ApplyToInputField(_inputField.InputField);
                
                _inputField.ValueChanged += OnInputFieldValueChanged;
                _property.SetHandlerAndCall(OnPropertyValueChanged);
            }

            public InputField7Binding(InputField7 inputField, IEventedProperty<T> property, InputField.ContentType contentType, Func<T, string> parseToText, Func<string, T> parseFromText)
            {
                _inputField = inputField;
                _property = property;
                _parseToText = parseToText;
                _parseFromText = parseFromText;
                // The same ordering as the other constructor, with only the content type set
                // instead of the full settings.
                _inputField.InputField.contentType = contentType;
                
                _inputField.ValueChanged += OnInputFieldValueChanged;
                _property.SetHandlerAndCall(OnPropertyValueChanged);
            }
            
            private void OnPropertyValueChanged(T value)
            {
                var valueAsText = _parseToText(value);
                _inputField.SetValue(valueAsText);
            }
            
            private void OnInputFieldValueChanged(string value)
            {
                // For the int overloads, text "" becomes 0, and text "12a" yields the current
                // property value, which leaves the property unchanged and puts its old text back
                // in the field.
                var val = _parseFromText(value);
                _property.Value = val;
                // This reads the property back instead of using val, so if the property stores
                // something other than val, the field shows what was actually stored.
                var valueAsText = _parseToText(_property.Value);
                _inputField.SetValue(valueAsText);
            }

            public void Dispose()
            {
                _inputField.ValueChanged -= OnInputFieldValueChanged;
                _property.OnChanged -= OnPropertyValueChanged;
            }
        }

        public class TextBinding : IDisposable
        {
            private readonly Text _text;
            private readonly IGetEventedProperty<string> _property;

            public TextBinding(Text text, IGetEventedProperty<string> property)
            {
                _text = text;
                _property = property;
                _property.SetHandlerAndCall(OnPropertyChanged);
            }
            
            public void Dispose()
            {
                _property.OnChanged -= OnPropertyChanged;
            }

            /// <summary>
            /// One-way only: nothing flows from the Text back to the property.
            /// </summary>
            private void OnPropertyChanged(string value)
            {
                _text.text = value;
            }
        }

        public class Slider7Binding : IDisposable
        {
            private readonly IEventedProperty<float> _property;
            private readonly Slider7 _slider;
            private readonly SliderPresenter _presenter;
            /// <summary>
            /// Holds only the disposables this binding creates itself, which is the int-to-float
            /// mapping; the float constructor leaves it empty.
            /// </summary>
            private readonly List<IDisposable> _subscriptions;
            
            public Slider7Binding(Slider7 slider, IEventedProperty<int> property, int minValue, int maxValue, int sections = 0, IGetEventedProperty<bool> isIntractable = null, IGetEventedProperty<bool> isVisible = null)
            {
                _subscriptions = new List<IDisposable>();
                _slider = slider;
                // Int to float widens exactly; float to int uses a cast, which truncates toward
                // zero, so 3.9 stores 3 and -2.7 stores -2.
                var mapped = new TwoWayMapPropertyOperator<int, float>(property, (val)=> val , (val, _)=> (int)val);
                _subscriptions.Add(mapped);
                _property = mapped;
                
                _presenter = new SliderPresenter(_slider);
                // The int overload always uses eValueType.Int together with the caller's section
                // count.
                _presenter.Connect(new Slider7Connection(Slider7.eValueType.Int, minValue, maxValue, _property, isIntractable ?? TypeHelperShared.TRUE_PROP, isVisible ?? TypeHelperShared.TRUE_PROP, sections));
                _slider.OnValueChanged  += OnSliderValueChanges;
            }
            
            public Slider7Binding(IEventedProperty<float> property, Slider7 slider, Slider7.eValueType valueType, float minValue, float maxValue, IGetEventedProperty<bool> isIntractable, IGetEventedProperty<bool> isVisible)
            {
                _subscriptions = new List<IDisposable>();
                _slider = slider;
                _property = property;

                _presenter = new SliderPresenter(_slider);
                _presenter.Connect(new Slider7Connection(valueType, minValue, maxValue, property, isIntractable ?? TypeHelperShared.TRUE_PROP, isVisible ?? TypeHelperShared.TRUE_PROP, 0));
                _slider.OnValueChanged += OnSliderValueChanges;
            }

            public void Dispose()
            {
                _slider.OnValueChanged  -= OnSliderValueChanges;
                // The presenter is detached from its connection before the mapping it reads from
                // is disposed.
                _presenter.Connect(null);
                foreach (var subscription in _subscriptions)
                {
                    subscription.Dispose();
                }
                _subscriptions.Clear();
            }

            /// <summary>
            /// For the int constructor, _property is the mapped property, so slider values arrive
            /// already truncated to int.
            /// </summary>
            private void OnSliderValueChanges(float value)
            {
                _property.Value = value;
            }
        }

        /// <summary>
        /// Holds the values fixed at construction; Limits refers back to this object, so MinValue
        /// and MaxValue are the limits.
        /// </summary>
        public class Slider7Connection: ISliderConnection, IWithLimits<float>
        {
            public Slider7Connection(Slider7.eValueType valueType, float minValue, float maxValue, IGetEventedProperty<float> valueProperty, IGetEventedProperty<bool> interactbleProperty, IGetEventedProperty<bool> visibleProperty, int sections)
            {
                ValueType = valueType;
                MinValue = minValue;
                MaxValue = maxValue;
                Limits = this;
                ValueProperty = valueProperty;
                InteractbleProperty = interactbleProperty;
                VisibleProperty = visibleProperty;
                Sections = sections;
            }
    
            public Slider7.eValueType ValueType { get; }
            public IWithLimits<float> Limits { get; }
            public IGetEventedProperty<float> ValueProperty { get; }
            public IGetEventedProperty<bool> InteractbleProperty { get; }
            public IGetEventedProperty<bool> VisibleProperty { get; }
            public float MinValue { get; }
            public float MaxValue { get; }
            public int Sections { get; }
        }

        public class ColorPicker7Binding : IDisposable
        {
            private readonly IEventedProperty<Color32> _property;
            private readonly ColorPicker7 _colorPicker;

            public ColorPicker7Binding(ColorPicker7 colorPicker, IEventedProperty<Color32> property, IReadOnlyList<Color32> presets)
            {
                _colorPicker = colorPicker;
                _property = property;
                // The presets are set before the initial color is pushed to the picker.
                _colorPicker.SetPresets(presets);
                
                _colorPicker.OnChangeColor += OnColorPickerChangedColor;
                _property.SetHandlerAndCall(_colorPicker.SetCurrentColor);
            }


            private void OnColorPickerChangedColor(Color32 color)
            {
                _property.Value = color;
            }

            public void Dispose()
            {
                _colorPicker.OnChangeColor -= OnColorPickerChangedColor;
                // Removes the same SetCurrentColor method group that the constructor attached
                // through SetHandlerAndCall.
                _property.OnChanged -= _colorPicker.SetCurrentColor;
            }
        }
    }
}
