/*
 * Adapts event sources that are not IGetEventedProperty into evented properties. Each class takes
 * a value getter plus a subscribe and an unsubscribe method; the constructor subscribes an
 * OnSourceChanged overload at once and keeps a closure that removes the same handler in OnDispose.
 * The first class always re-reads the getter, so the source event type may differ from the result
 * type; the second forwards the event's own value when it has one; the third also takes a setter.
 * LinkedProps copies a mapped source value into a writable destination and can switch sources.
 */
using System;
using UnityEngine;

namespace aux
{
    public class GetEventedPropertyFromEventOperator<TSource, TResult> : EventedPropertyOperator,
        IGetEventedPropertyOperator<TResult>
    {
        private readonly Func<TResult> _valueGetter;
        private readonly Action _unsubscribeMethod;

        /// <summary>
        /// Read through the getter on every access; nothing is cached.
        /// </summary>
        public TResult Value => _valueGetter();
        public event Action<TResult> OnChanged;

        /// <summary>
        /// With no explicit base call the params array is empty, so Dispose has no parent operators
        /// to dispose and only unsubscribes.
        /// </summary>
        public GetEventedPropertyFromEventOperator(
            Func<TResult> valueGetter,
            SubscriptionOnChangedMethod<TSource> subscribeToSourceEvent, 
            SubscriptionOnChangedMethod<TSource> unsubscribeToSourceEvent)
        {
            _valueGetter = valueGetter;
            // The compiler picks the OnSourceChanged overload whose parameters fit the delegate
            // type, so each constructor hooks a different form of the handler.
            subscribeToSourceEvent(OnSourceChanged);
            // A new delegate for the same method on the same instance compares equal to the one
            // passed at subscription, so removal through this closure finds it.
            _unsubscribeMethod = () => unsubscribeToSourceEvent(OnSourceChanged);
        }
        
        public GetEventedPropertyFromEventOperator(
            Func<TResult> valueGetter, 
            SubscriptionMethod subscribeToSourceEvent, 
            SubscriptionMethod unsubscribeToSourceEvent)
        {
            _valueGetter = valueGetter;
            subscribeToSourceEvent(OnSourceChanged);
            _unsubscribeMethod = () => unsubscribeToSourceEvent(OnSourceChanged);
        }
        
        public GetEventedPropertyFromEventOperator(
            Func<TResult> valueGetter,
            SubscriptionMethod<TSource> subscribeToSourceEvent, 
            SubscriptionMethod<TSource> unsubscribeToSourceEvent)
        {
            _valueGetter = valueGetter;
            subscribeToSourceEvent(OnSourceChanged);
            _unsubscribeMethod = () => unsubscribeToSourceEvent(OnSourceChanged);
        }

        protected override void OnDispose()
        {
            _unsubscribeMethod();
        }

        /// <summary>
        /// The event's values are ignored; OnChanged always carries the getter's result, which may
        /// differ from newValue.
        /// </summary>
        private void OnSourceChanged(TSource oldValue, TSource newValue)
        {
            OnChanged?.Invoke(_valueGetter());
        }
        
        private void OnSourceChanged(TSource val)
        {
            OnChanged?.Invoke(_valueGetter());
        }

        private void OnSourceChanged()
        {
            OnChanged?.Invoke(_valueGetter());
        }
    }
    
    public class GetEventedPropertyFromEventOperator<T> : EventedPropertyOperator, IGetEventedPropertyOperator<T>
    {
        private readonly Func<T> _valueGetter;
        private readonly Action _unsubscribeMethod;

        public T Value => _valueGetter();
        public event Action<T> OnChanged;
        
        public GetEventedPropertyFromEventOperator(
            Func<T> valueGetter,
            SubscriptionOnChangedMethod<T> subscribeToSourceEvent, 
            SubscriptionOnChangedMethod<T> unsubscribeToSourceEvent)
        {
            _valueGetter = valueGetter;
            subscribeToSourceEvent(OnSourceChanged);
            _unsubscribeMethod = () => unsubscribeToSourceEvent(OnSourceChanged);
        }
        
        public GetEventedPropertyFromEventOperator(
            Func<T> valueGetter, 
            SubscriptionMethod subscribeToSourceEvent, 
            SubscriptionMethod unsubscribeToSourceEvent)
        {
            _valueGetter = valueGetter;
            subscribeToSourceEvent(OnSourceChanged);
            _unsubscribeMethod = () => unsubscribeToSourceEvent(OnSourceChanged);
        }
        
        public GetEventedPropertyFromEventOperator(
            Func<T> valueGetter,
            SubscriptionMethod<T> subscribeToSourceEvent, 
            SubscriptionMethod<T> unsubscribeToSourceEvent)
        {
            _valueGetter = valueGetter;
            subscribeToSourceEvent(OnSourceChanged);
            _unsubscribeMethod = () => unsubscribeToSourceEvent(OnSourceChanged);
        }

        protected override void OnDispose()
        {
            _unsubscribeMethod();
        }

        /// <summary>
        /// Forwards newValue as it is, without calling the getter, so listeners get what the source
        /// reported.
        /// </summary>
        private void OnSourceChanged(T oldValue, T newValue)
        {
            OnChanged?.Invoke(newValue);
        }
        
        private void OnSourceChanged(T val)
        {
            OnChanged?.Invoke(val);
        }

        /// <summary>
        /// A parameterless source event carries no value, so the getter supplies it.
        /// </summary>
        private void OnSourceChanged()
        {
            OnChanged?.Invoke(_valueGetter());
        }
    }

    public class EventedPropertyFromEventOperator<T> : EventedPropertyOperator, IEventedPropertyOperator<T>
    {
        private readonly Func<T> _valueGetter;
        private readonly Action<T> _valueSetter;
        private readonly Action _unsubscribeMethod;

        public T Value
        {
            get => _valueGetter();
            // Writes go straight to the setter and raise nothing here; OnChanged fires only if the
            // source then raises its event.
            set => _valueSetter(value);
        }

        public event Action<T> OnChanged;
        
        public EventedPropertyFromEventOperator(
            Func<T> getterFunction, 
            Action<T> setterAction,
            SubscriptionOnChangedMethod<T> onChangedSubscription, 
            SubscriptionOnChangedMethod<T> onChangedUnsubscription)
        {
            _valueGetter = getterFunction;
            _valueSetter = setterAction;
            onChangedSubscription(OnSourceChanged);
            _unsubscribeMethod = () => onChangedUnsubscription(OnSourceChanged);
        }
        
        public EventedPropertyFromEventOperator(
            Func<T> getterFunction,
            Action<T> setterAction, 
            SubscriptionMethod onChangedSubscription, 
            SubscriptionMethod onChangedUnsubscription)
        {
            _valueGetter = getterFunction;
            _valueSetter = setterAction;
            onChangedSubscription(OnSourceChanged);
            _unsubscribeMethod = () => onChangedUnsubscription(OnSourceChanged);
        }
        
        public EventedPropertyFromEventOperator(
            Func<T> getterFunction,
            Action<T> setterAction,
            SubscriptionMethod<T> onChangedSubscription, 
            SubscriptionMethod<T> onChangedUnsubscription)
        {
            _valueGetter = getterFunction;
            _valueSetter = setterAction;
            onChangedSubscription(OnSourceChanged);
            _unsubscribeMethod = () => onChangedUnsubscription(OnSourceChanged);
        }

        protected override void OnDispose()
        {
            _unsubscribeMethod();
        }

        private void OnSourceChanged(T oldValue, T newValue)
        {
            OnChanged?.Invoke(newValue);
        }
        
        private void OnSourceChanged(T val)
        {
            OnChanged?.Invoke(val);
        }

        private void OnSourceChanged()
        {
            OnChanged?.Invoke(_valueGetter());
        }
    }

    public class LinkedProps<SRC, DEST>
    {
        private Func<SRC, DEST> map;
        private DEST noSourceValue;
        private IGetEventedProperty<SRC> source;
        private IEventedProperty<DEST> dest;

        /// <summary>
        /// Link runs in the constructor, so with a null source dest is written straight away.
        /// </summary>
        public LinkedProps(IGetEventedProperty<SRC> source, IEventedProperty<DEST> dest, DEST noSourceValue, Func<SRC, DEST> map)
        {
            this.map = map;
            this.noSourceValue = noSourceValue;
            this.source = source;
            this.dest = dest;
            Link();
        }

        public void ChangeSource(IGetEventedProperty<SRC> source)
        {
            if(this.source != null)
            {
                // The Refresh removed here resolves to the SRC overload, the one matching the
                // source's event type.
                this.source.OnChanged -= Refresh;
            }
            this.source = source;
            Link();
        }

        /// <summary>
        /// With no source, noSourceValue goes to dest directly, without passing through map.
        /// </summary>
        private void Link()
        {
            if (source != null)
            {
                // Refresh is removed before being handed to SetHandlerAndCall, so a Refresh added
                // to this source earlier does not remain beside it.
                source.OnChanged -= Refresh;
                source.SetHandlerAndCall(Refresh);
            }
            else
                Refresh(noSourceValue);
        }

        private void Refresh(SRC obj)
        {
            // A null map also writes noSourceValue, whatever the source gave.
            DEST res = map != null ? map(obj) : noSourceValue;
            Refresh(res);
        }
        private void Refresh(DEST obj)
        {
            if (dest != null)
            {
                // A null dest makes every refresh do nothing.
                dest.Value = obj;
            }
        }
    }
}
