/*
 * Base for components that fill a drop-down list: a subclass's BuildList clones the item prefab
 * once per entry and passes each item to a callback, and Dirty, false by default, lets a subclass
 * request a rebuild.
 */
using System.Collections;
using UnityEngine;

namespace DropDownList
{
    public abstract class ListBuilder : MonoBehaviour
    {
        public GameObject item;
        public virtual bool Dirty { get { return false; } set { } }

        public abstract System.Collections.IEnumerator BuildList<T>(System.Action<T> actionOnTheItem) where T : iGUIListItem;

        /// <summary>
        /// Returns null when cloning fails or the clone has no T component.
        /// </summary>
        protected T CreateItem<T>() where T : Component
        {
            GameObject instantiate = Instantiate(item);
            if (instantiate == null)
            {
                return null;
            }
            return instantiate.GetComponent<T>();
        }
    }
}
