/*
 * Maps one evented property to another value through a function, and LinkedProps copies a source
 * property's values into a writable destination. Both can swap their source later; with no source,
 * the given fallback value is used.
 */
using System;
using UnityEngine;

namespace aux
{ 
    public class MapPropertyOperator<TSource, TResult> : EventedPropertyOperator, IGetEventedPropertyOperator<TResult>
    {
        private readonly TResult _noSourceValue;
        private readonly Func<TSource, TResult> _mapper;
        private IGetEventedProperty<TSource> _source;

        /// <summary>
        /// Computed at each read, so it follows the current source even though no value is stored.
        /// </summary>
        public TResult Value => _source == null ? _noSourceValue : _mapper(_source.Value);
        public event Action<TResult> OnChanged;

        /// <summary>
        /// This overload hands the source to the base, so disposing this also disposes it;
        /// SetSource in the constructor runs before anyone can subscribe to OnChanged.
        /// </summary>
        public MapPropertyOperator(IGetEventedPropertyOperator<TSource> source, TResult noSourceValue, Func<TSource, TResult> mapper) : base(source)
        {
            _mapper = mapper;
            _noSourceValue = noSourceValue;
            
            SetSource(source);
        }

        public MapPropertyOperator(IGetEventedProperty<TSource> source, TResult noSourceValue, Func<TSource, TResult> mapper)
        {
            _mapper = mapper;
            _noSourceValue = noSourceValue;
            
            SetSource(source);
        }
        
        /// <summary>
        /// Unhooks the old source first. A null source raises OnChanged with the fallback, and each
        /// source publication raises OnChanged, even when the mapped value repeats.
        /// </summary>
        public void SetSource(IGetEventedProperty<TSource> source)
        {
            if (_source != null)
                _source.OnChanged -= OnSourceValuePublished;
            
            _source = source;
            
            if (_source != null)
            {
                _source.SetHandlerAndCall(OnSourceValuePublished);
            }
            else
            {
                SetValue(_noSourceValue);
            }
        }

        private void SetValue(TResult value)
        {
            OnChanged?.Invoke(value);
        }

        private void OnSourceValuePublished(TSource value)
        {
            TResult result = _mapper(value);

            SetValue(result);
        }
        
        protected override void OnDispose()
        {
            if (_source != null)
                _source.OnChanged -= OnSourceValuePublished;
        }
    }

    public class LinkedProps<T>
    {
        private T noSourceValue;
        private IGetEventedProperty<T> source;
        private IEventedProperty<T> dest;

        public LinkedProps(IGetEventedProperty<T> source, IEventedProperty<T> dest, T noSourceValue = default)
        {
            this.noSourceValue = noSourceValue;
            this.source = source;
            this.dest = dest;
            Link();
        }

        public void ChangeSource(IGetEventedProperty<T> source)
        {
            if(this.source != null)
            {
                this.source.OnChanged -= Refresh;
            }
            this.source = source;
            Link();
        }

        private void Link()
        {
            if (source != null)
            {
                // Removing Refresh first keeps a Refresh added earlier to this source from staying
                // next to the one given to SetHandlerAndCall; a null source writes noSourceValue
                // to dest once instead.
                source.OnChanged -= Refresh;
                source.SetHandlerAndCall(Refresh);
            }
            else
                Refresh(noSourceValue);
        }

        private void Refresh(T obj)
        {
            if (dest != null) 
            {
                dest.Value = obj;
            }
        }
    }
}
