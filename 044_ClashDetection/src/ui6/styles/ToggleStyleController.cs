/*
 * Contract for a component that restyles itself from hover, interactable and toggled flags.
 */
using UnityEngine;

namespace ui6.styles
{
    public abstract class ToggleStyleController : MonoBehaviour
    {
        public abstract void Refresh(bool isHover, bool isInteractable, bool isToggled);
    }
}
