/*
 * Turns a property's changes into old/new pairs: each source change becomes a HistoryEvent whose
 * old value is the previous event's new value, published through Value and OnChanged.
 */
using System;

namespace aux
{
    [Obsolete("Use ActionHistoryOperator")]
    public class HistoryEventedPropertyOperator<T>: EventedPropertyOperator, IGetEventedPropertyOperator<HistoryEvent<T>>
    {
        private readonly IGetEventedProperty<T> _source;
        private readonly bool _pushEventWhenNoDifference;
        
        private HistoryEvent<T> _value;
        public HistoryEvent<T> Value
        {
            get => _value;
            set
            {
                _value = value;
                OnChanged?.Invoke(_value);
            }
        }
        public event Action<HistoryEvent<T>> OnChanged;
        
        /// <summary>
        /// This overload passes the source to the base, so disposing the history also disposes its
        /// source operator.
        /// </summary>
        public HistoryEventedPropertyOperator(IGetEventedPropertyOperator<T> source, T initialOldValue = default(T), bool pushEventWhenNoDifference = false) : base(source)
        {
            _source = source;
            _source.OnChanged += OnSourceValueChanged;
            _value = new HistoryEvent<T>(initialOldValue, _source.Value);
            _pushEventWhenNoDifference = pushEventWhenNoDifference;
        }
        public HistoryEventedPropertyOperator(IGetEventedProperty<T> source, T initialOldValue = default(T), bool pushEventWhenNoDifference = false): base()
        {
            _source = source;
            _source.OnChanged += OnSourceValueChanged;
            _value = new HistoryEvent<T>(initialOldValue, _source.Value);
            _pushEventWhenNoDifference = pushEventWhenNoDifference;
        }

        private void OnSourceValueChanged(T newSourceValue)
        {
            // The old value comes from the last event, not from the source. From an initial event
            // (initialOldValue, 5), a change to 7 gives (5, 7); a repeated 7 is dropped unless
            // _pushEventWhenNoDifference, which gives (7, 7).
            T oldValue = Value.NewValue;
            if (_pushEventWhenNoDifference || !Equals(newSourceValue, oldValue))
                Value = new HistoryEvent<T>(oldValue, newSourceValue);
        }

        protected override void OnDispose()
        {
            _source.OnChanged -= OnSourceValueChanged;
        }
    }
}
