/*
 * A StyleController for a MultistateButton that picks its colour set from the button's state:
 * state 0 uses the base style data and state n uses styleDataExtended[n-1]. Start copies the
 * button's state and then follows CurrentStateChanged. Each state change is pushed to the listed
 * dependant controllers and followed by RefreshStyle. Validate goes the other way and writes this
 * controller's serialized state into the button, so in the editor the inspector value drives the
 * button.
 */
namespace ui.common
{
    using System.Collections.Generic;
    using UnityEngine;

    [ExecuteInEditMode]
    [RequireComponent(typeof(MultistateButton))]
    public class MultistateStyleController : StyleController
    {
        [SerializeField]
        protected StyleData[] styleDataExtended;
        [SerializeField]
        private List<MultistateStyleController> _dependenses;
        [SerializeField]
        private int _currentState;

        private MultistateButton Button
        {
            get
            {
                return this.VisibleElement as MultistateButton;
            }
        }

        protected override void Start()
        {
            base.Start();
            this.CurrentState = Button.CurrentState;
            Button.CurrentStateChanged += this.OnButtonStateChanged;
        }
        private void OnDestroy()
        {
            Button.CurrentStateChanged -= this.OnButtonStateChanged;
        }

        public override void Reset()
        {
            this._currentState = 0;
            // The state is zeroed before base.Reset, so that reset already sees state 0;
            // dependants are then reset recursively.
            base.Reset();

            foreach (MultistateStyleController dependens in this._dependenses)
            {
                dependens.Reset();
            }
        }

        private void OnButtonStateChanged(int state)
        {
            this.CurrentState = state;
        }

        public override StyleData styleData
        {
            get
            {

                // States past the end of the extended array fall back to the base data; e.g. with
                // two extended sets, state 2 uses index 1 while state 3 uses the base.
                if (this._currentState != 0 && this.styleDataExtended.Length >= this._currentState)
                {
                    return this.styleDataExtended[this._currentState - 1];
                }
                return base._styleData;
            }
        }
        protected int CurrentState
        {
            get
            {
                return this._currentState;
            }
            set
            {
                // Unchanged values stop here, which also ends propagation when dependants refer
                // back to each other.
                if (this._currentState == value)
                {
                    return;
                }

                this._currentState = value;
                foreach (MultistateStyleController dependens in this._dependenses)
                {
                    dependens.CurrentState = this._currentState;
                }
                this.RefreshStyle();
            }
        }
        public override void Apply()
        {
            // Apply only re-runs Validate, which syncs the button, the dependants and the style
            // again.
            this.Validate();
        }
        public override void UpdateColors(ColorSet background, ColorSet text)
        {
            // Every extended state set is overwritten with the same normal, hover and passive
            // colours that are then passed to the base implementation.
            foreach (StyleData item in this.styleDataExtended)
            {
                item.normal.background = background.normalColor;
                item.hover.background = background.hoverColor;
                item.passive.background = background.passiveColor;

                item.normal.text = text.normalColor;
                item.hover.text = text.hoverColor;
                item.passive.text = text.passiveColor;
            }

            base.UpdateColors(background, text);
        }
        protected override void Validate()
        {
            if (this.styleDataExtended == null)
            {
                // A missing array is replaced with a one-element array before base validation
                // runs.
                this.styleDataExtended = new StyleData[1];
            }
            base.Validate();
            if (this.Button != null)
            {
                // Writing the state raises the button's CurrentStateChanged, which calls back into
                // OnButtonStateChanged once Start has subscribed; that call finds the same value
                // and returns.
                this.Button.CurrentState = this._currentState;
            }
            foreach (MultistateStyleController dependens in this._dependenses)
            {
                dependens.CurrentState = this.CurrentState;
            }
            this.RefreshStyle();
        }
    }
}
