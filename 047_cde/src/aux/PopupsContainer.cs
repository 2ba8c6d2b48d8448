/*
 * Gathers registered popup consumers behind one IToggleConsumer. CloseAll, Consume and Fill
 * forward, in registration order, to each popup whose consumer currently reports active. IsActive
 * is a cached value, recomputed by a handler attached to each popup's visibility property, so it
 * reflects consumer state as of the last change of any registered property. The shown code never
 * removes a popup from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using input2;
using JetBrains.Annotations;
using vim;

namespace aux
{
    public class PopupsContainer : IToggleConsumer
    {
        List<Item> popups = new List<Item>(4);
        public bool IsActive { get; private set; }

        /// <summary>
        /// Registering the same consumer twice adds two entries, so that consumer receives every
        /// forwarded call twice.
        /// </summary>
        public void Register([NotNull] IToggleConsumer keyConsumer, [NotNull] IGetEventedProperty<bool> visibleProp,
            Action closeAction)
        {
            popups.Add(new Item(keyConsumer, closeAction));
            TypeHelperShared.SetHandlerAndCall(visibleProp, _ => RefreshIsActive());
        }

        public void CloseAll()
        {
            foreach (var item in popups)
            {
                if (item.IsActive)
                {
                    item.Close();
                }
            }
        }

        /// <summary>
        /// Every active popup receives the same input data, and forwarding never stops early.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            foreach (var item in popups)
            {
                if (item.IsActive)
                {
                    item.ConsumeKeys(inputData);
                }
            }
        }

        public void Fill(Input2Log log)
        {
            foreach (var item in popups)
            {
                if (item.IsActive)
                {
                    item.ConsumerLog(log);
                }
            }
        }

        private void RefreshIsActive()
        {
            IsActive = popups.Any(p => p.IsActive);
        }

        /// <summary>
        /// Stored by value in the list; copies share the same consumer and close-action references,
        /// so calls made through a foreach copy still reach them.
        /// </summary>
        private struct Item
        {
            Action closeAction;
            IToggleConsumer consumer;

            /// <summary>
            /// A missing consumer counts as inactive.
            /// </summary>
            public bool IsActive => consumer?.IsActive ?? false;

            public Item(IToggleConsumer consumer, Action closeAction)
            {
                this.consumer = consumer;
                this.closeAction = closeAction;
            }

            public void Close()
            {
                closeAction?.Invoke();
            }

            public void ConsumerLog(Input2Log log)
            {
                consumer?.Fill(log);
            }

            public void ConsumeKeys(IReusableData data)
            {
                consumer?.Consume(data);
            }
        }
    }
}
