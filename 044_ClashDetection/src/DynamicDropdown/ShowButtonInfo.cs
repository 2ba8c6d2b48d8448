/*
 * Pairs a button's click action with an evented flag that decides whether the button is shown.
 */
using System;
using JetBrains.Annotations;

namespace DynamicDropdown
{
    public class ShowButtonInfo
    {
        public readonly Action ClickAction;
        public readonly EventedProperty<bool> NeedShowButton;

        public ShowButtonInfo(Action clickAction, EventedProperty<bool> needShowButton)
        {
            ClickAction = clickAction;
            NeedShowButton = needShowButton;
        }

        /// <summary>
        /// The button starts hidden, because the flag defaults to false until it is set.
        /// </summary>
        public ShowButtonInfo(Action clickAction) : this(clickAction, new EventedProperty<bool>(false)) { }
    }
}
