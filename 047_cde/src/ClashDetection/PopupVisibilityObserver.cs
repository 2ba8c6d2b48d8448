/*
 * Exposes a popup's visible flag as an evented bool, linking to the singleton's VisibleProp at
 * construction if the singleton already exists, or else once it is instantiated, and forwarding
 * each later change to its own subscribers.
 */
using LitJson;
using System;
using UnityEngine;
using UnityEngine.Pool;
using vim;
using System.Runtime.CompilerServices;

namespace ClashDetection
{
    public class PopupVisibilityObserver<T> : IGetEventedProperty<bool> where T : MonoBehaviour, IPopupVisible
    {
        private IGetEventedProperty<bool> internalProp = null;

        public event Action<bool> OnChanged;

        /// <summary>
        /// Reads false until linked, because a null internalProp yields null, which does not equal
        /// true.
        /// </summary>
        public bool Value => internalProp?.Value == true;

        public PopupVisibilityObserver()
        {
            if (aux.Singleton<T>.IsInstantiated())
            {
                LinkInternalProp();
            }
            else
            {
                aux.Singleton<T>.OnInstantiated += Popup_OnInstantiated;
            }
        }

        private void Popup_OnInstantiated()
        {
            // Unsubscribes before linking, so a later raise of the instantiation event does not
            // link the property a second time.
            aux.Singleton<T>.OnInstantiated -= Popup_OnInstantiated;
            LinkInternalProp();
        }

        private void LinkInternalProp()
        {
            internalProp = aux.Singleton<T>.Instance.VisibleProp;
            internalProp.OnChanged += InternalProp_OnChanged;
            // Value read false before linking, so an event is raised only when the newly linked
            // value is true.
            if (internalProp.Value)
                OnChanged?.Invoke(internalProp.Value);
        }

        private void InternalProp_OnChanged(bool value)
        {
            OnChanged?.Invoke(value);
        }
    }
}
