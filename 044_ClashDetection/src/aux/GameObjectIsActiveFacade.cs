/*
 * Mirrors a GameObject's own active flag as a property that raises OnChanged only when a set
 * actually flips it, so listeners see each real transition once.
 */
using System;
using UnityEngine;

namespace aux
{
    public class GameObjectIsActiveFacade
    {
        private readonly GameObject gameObject;
        
        public GameObjectIsActiveFacade(GameObject gameObject)
        {
            this.gameObject = gameObject;
        }
        
        public bool Value
        {
            get => gameObject.activeSelf;
            set
            {
                var oldValue = gameObject.activeSelf;
                // Setting the current value returns here, so an already active object assigned
                // true neither calls SetActive nor fires OnChanged.
                if (value == oldValue)
                    return;
                
                gameObject.SetActive(value);
                OnChanged?.Invoke(value);
            }
        }

        public event Action<bool> OnChanged; 
    }
}
