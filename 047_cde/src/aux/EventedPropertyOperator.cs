/*
 * Base for derived properties: keeps the upstream operators given at construction and disposes
 * them before calling the subclass's OnDispose to unhook its own handlers.
 */
using System;
using System.Collections.Generic;

namespace aux
{
    public abstract class EventedPropertyOperator : IDisposable
    {
        private readonly List<IDisposable> _parentsSubscriptions;

        protected abstract void OnDispose();
        
        protected EventedPropertyOperator(params IDisposable[] parentSubscription)
        {
            // A null argument, as from base(null), leaves the list null; an empty params call
            // gives an empty list.
            if (parentSubscription != null)
                _parentsSubscriptions = new List<IDisposable>(parentSubscription);
        }
        
        public void Dispose()
        {
            if (_parentsSubscriptions != null)
            {
                foreach (IDisposable parentsSubscription in _parentsSubscriptions)
                {
                    parentsSubscription.Dispose();
                }
            }
            
            OnDispose();
        }
    }
}
