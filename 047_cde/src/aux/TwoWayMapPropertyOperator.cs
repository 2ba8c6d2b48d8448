/*
 * Presents a writable property as a mapped view: reads apply the get mapper to the source value,
 * writes turn the new result and the current source value into a new source value, and source
 * events are raised again as mapped values.
 */
using System;

namespace aux
{ 
    public class TwoWayMapPropertyOperator<TSource, TResult> : EventedPropertyOperator, IEventedPropertyOperator<TResult>
    {
        private readonly IEventedProperty<TSource> _source;
        private readonly Func<TSource, TResult> _getMapper;
        private readonly Func<TResult, TSource, TSource> _setMapper;

        public TResult Value 
        {
            get => _getMapper(_source.Value);
            // The current source value is passed so that a result covering only part of the source
            // can be merged back into it.
            set => _source.Value = _setMapper(value, _source.Value);
        }

        public event Action<TResult> OnChanged;
        
        public TwoWayMapPropertyOperator(IEventedPropertyOperator<TSource> sourceOperator, 
            Func<TSource, TResult> getMapper, 
            Func<TResult, TSource, TSource> setMapper) : base(sourceOperator)
        {
            _source = sourceOperator;
            _getMapper = getMapper;
            _setMapper = setMapper;
            _source.OnChanged += OnSourceChanged;
        }

        /// <summary>
        /// base(null) leaves no parent list, so disposing this only unhooks it and never disposes
        /// the source.
        /// </summary>
        public TwoWayMapPropertyOperator(IEventedProperty<TSource> source, 
            Func<TSource, TResult> getMapper, 
            Func<TResult, TSource, TSource> setMapper) : base(null)
        {
            _source = source;
            _getMapper = getMapper;
            _setMapper = setMapper;
            _source.OnChanged += OnSourceChanged;
        }

        protected override void OnDispose()
        {
            _source.OnChanged -= OnSourceChanged;
        }

        private void OnSourceChanged(TSource val)
        {
            OnChanged?.Invoke(_getMapper(val));
        }
    }
}
