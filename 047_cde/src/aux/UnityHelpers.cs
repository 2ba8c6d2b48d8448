/*
 * Button connection objects that pair visibility and interactability properties with a click
 * action. IconButtonConnection and IconToggleButtonConnection hold values fixed at construction.
 * IconButtonConnectionWrapper follows whichever connection an EventedProperty holds, and
 * IconButtonConnectionWrapper2 combines one connection with extra restrictions. Each forwards
 * Click to its action or connection and does nothing when that is null.
 */
using UnityEngine.UI;
using System;
using UnityEngine;

namespace aux
{
    public class IconButtonConnection : IIconButtonConnection
    {
        public IGetEventedProperty<bool> visible { get; private set; }
        public IGetEventedProperty<bool> interactable { get; private set; }

        private event Action clickAction;

        public IconButtonConnection(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable,
            Action clickAction)
        {
            this.visible = visible;
            this.interactable = interactable;
            this.clickAction = clickAction;
        }

        /// <summary>
        /// Uses TypeHelperShared.CreateTrueProp() for both visible and interactable, so only the
        /// action is supplied.
        /// </summary>
        public IconButtonConnection(Action clickAction)
            : this(TypeHelperShared.CreateTrueProp(), TypeHelperShared.CreateTrueProp(), clickAction)
        {
        }

        public void Click()
        {
            clickAction?.Invoke();
        }
    }

    public class IconToggleButtonConnection : IIconToggleButtonConnection
    {
        public IGetEventedProperty<bool> visible { get; private set; }
        public IGetEventedProperty<bool> interactable { get; private set; }
        public IGetEventedProperty<bool> state { get; private set; }
        public Action clickAction { get; private set; }

        public IconToggleButtonConnection(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable,
            IGetEventedProperty<bool> state, Action clickAction)
        {
            this.visible = visible;
            this.interactable = interactable;
            this.state = state;
            this.clickAction = clickAction;
        }

        /// <summary>
        /// Only interactable comes from TypeHelperShared.CreateTrueProp(); visible and state are
        /// passed in.
        /// </summary>
        public IconToggleButtonConnection(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> state,
            Action clickAction) : this(visible, TypeHelperShared.CreateTrueProp(), state, clickAction)
        {
        }


        public void Click()
        {
            clickAction?.Invoke();
        }
    }


    public class IconButtonConnectionWrapper : IIconButtonConnection
    {
        IIconButtonConnection last;
        IEventedProperty<bool> interactable;
        LinkedProps<bool> interactableLink;

        IGetEventedProperty<bool> IIconButtonConnection.interactable => interactable;

        IEventedProperty<bool> visible;
        LinkedProps<bool> visibleLink;

        IGetEventedProperty<bool> IIconButtonConnection.visible => visible;

        /// <summary>
        /// visible and interactable are created once and never replaced, so code holding them keeps
        /// the same objects while the LinkedProps switch their sources. With a null prop no handler
        /// is set, last stays null and Click does nothing.
        /// </summary>
        public IconButtonConnectionWrapper(EventedProperty<IIconButtonConnection> prop)
        {
            visible = new EventedProperty<bool>();
            visibleLink = new LinkedProps<bool>(null, visible);
            interactable = new EventedProperty<bool>();
            interactableLink = new LinkedProps<bool>(null, interactable);
            if (prop != null)
                TypeHelperShared.SetHandlerAndCall<IIconButtonConnection>(prop, Prop_OnChanged);
        }

        /// <summary>
        /// This is the handler passed to SetHandlerAndCall. It stores the connection and repoints
        /// both links to its properties. A null connection passes null sources and makes Click do
        /// nothing.
        /// </summary>
        private void Prop_OnChanged(IIconButtonConnection newProp)
        {
            last = newProp;
            visibleLink.ChangeSource(last?.visible);
            interactableLink.ChangeSource(last?.interactable);
        }

        void IIconButtonConnection.Click()
        {
            last?.Click();
        }
    }

    public class IconButtonConnectionWrapper2 : IIconButtonConnection
    {
        IIconButtonConnection last;
        AllTrueProps visible;
        AllTrueProps interactable;

        /// <summary>
        /// The connection is captured once. Each property becomes an AllTrueProps of the
        /// connection's property and its extra restriction, and a null connection gives null as the
        /// first argument.
        /// </summary>
        public IconButtonConnectionWrapper2(IIconButtonConnection prop, IGetEventedProperty<bool> extraVisiblityRestriction, 
            IGetEventedProperty<bool> extraInteractableRestriction)
        {
            last = prop;
            visible = new AllTrueProps(prop?.visible, extraVisiblityRestriction);
            interactable = new AllTrueProps(prop?.interactable, extraInteractableRestriction);
        }

        /// <summary>
        /// Clears both combined properties but keeps last, so Click still reaches the connection
        /// afterwards.
        /// </summary>
        public void Clear()
        {
            visible.UnsubscribeAndClear();
            interactable.UnsubscribeAndClear();
        }

        IGetEventedProperty<bool> IIconButtonConnection.interactable => interactable;
        IGetEventedProperty<bool> IIconButtonConnection.visible => visible;


        void IIconButtonConnection.Click()
        {
            last?.Click();
        }
    }
}
