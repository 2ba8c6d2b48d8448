/*
 * Base for components that sit beside an Area and drive it; Holder is fetched in Awake and fetched
 * again in OnValidate whenever it is still null.
 */
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public abstract class AreaController : MonoBehaviour
    {
        public Area Holder { get; protected set; }

        protected virtual void Awake()
        {
            Initialize();
        }

        protected virtual void Initialize()
        {
            Holder = GetComponent<Area>();
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnValidate()
        {
            if (Holder == null)
            {
                Initialize();
            }
        }
    }
}
