/*
 * Keeps a back/forward list of visited places and raises OnOpenElementRequested when the user
 * moves through it, leaving the actual navigation to subscribers. A new entry goes after the
 * current one and drops any forward entries. Alt+Left and Alt+Right hotkeys reach GoBack and
 * GoForward through the consumer interface.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;

namespace cde.navhistory {
    public class NavigationHistory : INavHistory, IToggleConsumer, IConsumer {
        public INavHistoryElement CurrentElement => currentElementNode?.Value;

        public bool CanGoBack => currentElementNode != null && currentElementNode != elements.First;

        public bool CanGoForward => currentElementNode != null && currentElementNode != elements.Last;

        public event Action<INavHistoryElement> OnOpenElementRequested;

        private LinkedList<INavHistoryElement> elements = new LinkedList<INavHistoryElement>();

        private LinkedListNode<INavHistoryElement> currentElementNode;

        private List<TriggerData> triggers;

        public NavigationHistory() {
            InitHotkeys();
        }

        public void GoBack() {
            if (!CanGoBack) {
                return;
            }
            TryOpenNode(currentElementNode.Previous);
        }

        public void GoForward() {
            if (!CanGoForward) {
                return;
            }
            TryOpenNode(currentElementNode.Next);
        }

        /// <summary>
        /// Does nothing if the element is the same as the current element
        /// </summary>
        /// <param name="element"></param>
        public void AddElement(INavHistoryElement element) {
            if (element.IsSame(currentElementNode?.Value)) {

                return;
            }
            // Discards forward history: with nodes A, B, C and A current, C and then B are removed
            // before the new element is appended. On an empty list both the current node and Last
            // are null, so the loop does not run.
            while (currentElementNode != elements.Last && elements.First != null) {
                elements.RemoveLast();
            }
            elements.AddLast(element);
            currentElementNode = elements.Last;
        }

        public void Clear() {
            elements.Clear();
            currentElementNode = null;
        }

        /// <summary>
        /// The current node moves before the event fires, so handlers already see the target as
        /// CurrentElement, and an AddElement with an equal element is ignored instead of cutting
        /// off the forward entries.
        /// </summary>
        private void TryOpenNode(LinkedListNode<INavHistoryElement> node) {
            if (node != null) {
                currentElementNode = node;
                OnOpenElementRequested?.Invoke(currentElementNode.Value);
            }
        }

        bool IToggleConsumer.IsActive => true;

        void IConsumer.Consume(IReusableData inputData) {
            Strategy.Consume(inputData, triggers);
        }

        void IConsumer.Fill(Input2Log log) {
            log.Add("Navigation History");
            UIHelperShared.Fill(log, triggers, true);
        }

        private void InitHotkeys() {
            triggers = new List<TriggerData> {
                new TriggerData("Back-AltLeft", GoBack, new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.PartialMatch_Blocker_Letter, new[] { KeyCode.LeftAlt })),
                new TriggerData("Forward-AltRight", GoForward, new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.PartialMatch_Blocker_Letter, new[] { KeyCode.LeftAlt })),
            };
        }
    }
}
