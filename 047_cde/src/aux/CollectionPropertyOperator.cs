/*
 * Combines a list of evented sources into one evented array property. At construction it copies
 * each source's current value into Value and hooks every source; on any source change it reads all
 * sources into a fresh array and raises OnChanged with it. Disposing unhooks the sources. A null
 * source list gives an empty array and no hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace aux
{ 
    public partial class CollectionPropertyOperator<TData> : EventedPropertyOperator,
        IGetEventedPropertyOperator<TData[]>
    {
        private readonly IGetEventedProperty<TData>[] _sources;

        public TData[] Value { get; private set; }
        public event Action<TData[]> OnChanged;

        public CollectionPropertyOperator(IEnumerable<IGetEventedProperty<TData>> sources) : base()
        {
            // ToArray takes a copy, so later changes to the passed enumerable do not reach this
            // operator; a null argument stays null.
            _sources = sources?.ToArray();
            SubscribeToSources();
        }

        public CollectionPropertyOperator(params IGetEventedProperty<TData>[] sources) : base()
        {
            _sources = sources;
            SubscribeToSources();
        }

        private void SubscribeToSources()
        {
            if (_sources == null)
            {
                Value = Array.Empty<TData>();
                return;
            }

            Value = new TData[_sources.Length];
            for (int i = 0; i < _sources.Length; i++)
            {
                var source = _sources[i];
                Value[i] = source.Value;
                source.OnChanged += OnSourceValueChanged;
            }
        }

        /// <summary>
        /// The changed value is ignored: every source is read again, so the array always reflects
        /// all sources at the moment of the event.
        /// </summary>
        private void OnSourceValueChanged(TData value)
        {
            UpdateValue();
        }

        // A new snapshot of the sources' values in source order, announced to the listeners.
        private void UpdateValue()
        {
            var value = new TData[_sources.Length];
            for (int i = 0; i < _sources.Length; i++)
                value[i] = _sources[i].Value;
            Value = value;
            OnChanged?.Invoke(Value);
        }
        
        protected override void OnDispose()
        {
            if(_sources == null) return;
            for (int i = 0; i < _sources.Length; i++)
            {
                _sources[i].OnChanged -= OnSourceValueChanged;
                _sources[i] = null;
            }
        }
    }
}
