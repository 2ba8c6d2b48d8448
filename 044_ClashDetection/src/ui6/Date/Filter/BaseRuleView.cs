/*
 * Base for one selectable date filter rule row. A click on its toggle button asks listeners to
 * select the rule, and the toggle state is read and set through ITogglable. Each subclass builds
 * its own rule in TryGetRule, and HasValidData stays true unless a subclass overrides it.
 */
using System;
using Date.Filter;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public abstract class BaseRuleView : MonoBehaviour, ITogglable
    {
        [SerializeField] private ToggleButton6 toggleButton;

        public event Action OnShouldBecomeSelected;


        protected virtual void Awake()
        {
            toggleButton.OnClick.AddListener(OnClick);
        }


        public abstract IDateFilterRule TryGetRule();


        protected void DispatchShouldBecomeSelected()
        {
            OnShouldBecomeSelected?.Invoke();
        }

        protected virtual void OnClick()
        {
            DispatchShouldBecomeSelected();
        }


        public virtual bool HasValidData => true;

        public bool IsToggled => toggleButton.IsOn.Value;

        public virtual void Toggle(bool state)
        {
            toggleButton.SetState(state);
        }
    }
}
