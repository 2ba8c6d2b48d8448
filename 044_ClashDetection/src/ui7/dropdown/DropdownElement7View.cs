/*
 * Dropdown element view that passes selection and style to an IDropdownStyleGetter found on the
 * same GameObject, and passes interactability to a serialized InteractableBehaviour. Each setter
 * returns this so calls can be chained.
 */
using AppProfiler;
using aux;
using ui7.styles;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.dropdown
{
    public class DropdownElement7View : DropdownElementBase
    {
        [SerializeField]
        private InteractableBehaviour interactableBehaviour;

        private IDropdownStyleGetter styleGetter;

        protected override void Awake()
        {
            // Fetched before base.Awake runs, so it is already set if the base setup calls these
            // overrides.
            styleGetter = GetComponent<IDropdownStyleGetter>();

            base.Awake();
        }

        public override DropdownElementBase SetSelected(bool value)
        {
            styleGetter.SetSelected(value);
            return this;
        }

        public override DropdownElementBase SetInteractable(bool value)
        {
            interactableBehaviour.SetInteractable(value);
            return this;
        }

        public override DropdownElementBase SetStyle(DropdownOptions.StyleEnum style)
        {
            // Does nothing when no style getter is on the GameObject.
            styleGetter?.SetDropdownStyle(style);
            return this;
        }
    }
}
