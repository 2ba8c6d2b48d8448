/*
 * Contract for a component that restyles itself from hover and interactable flags.
 */
using UnityEngine;

namespace ui6.styles
{
    public abstract class StyleController : MonoBehaviour
    {
        public abstract void Refresh(bool isHover, bool isInteractable);
    }
}
