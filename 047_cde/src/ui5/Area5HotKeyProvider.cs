/*
 * Lets a configured key combination act as a left click on the Area5 on the same object. Update
 * skips frames where the area is hidden or not interactable, no key went down, no hotkey is
 * assigned or an input field was focused recently. CheckHotKey then queues a wrapper with the
 * configured priority to HotkeysController. When that wrapper is invoked, it sends a synthetic
 * pointer click to the area.
 */
using aux;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ui5
{
    using ui.common;
    
    [RequireComponent(typeof(Area5))]
    public sealed class Area5HotkeyProvider : UIBehaviour
    {
        [SerializeField]
        private int priority = 0;
        [SerializeField]
        private HotKeyDescriptor hotKey;
        public Area5 Holder { get; private set; }

        private sealed class HotKeyWrapper : IHotKeyAction
        {
            private readonly Area5 holder;

            public int Priority { get; private set; }
            public KeyCode keyDown { get; private set; }

            public HotKeyWrapper(Area5 holder, KeyCode keyDown, int priority)
            {
                this.holder = holder;
                Priority = priority;
                this.keyDown = keyDown;
            }

            public void Invoke(EventWrapper e)
            {
                // Builds a single left-button click on the current EventSystem and passes it
                // straight to the holder's click handler, without any raycast.
                var eventData = new PointerEventData(EventSystem.current)
                {
                    button = PointerEventData.InputButton.Left,
                    clickCount = 1
                };
                holder.OnPointerClick(eventData);
            }

            public override string ToString() => $"name: {holder.FullName()}, priority: {Priority}";
        }

        protected override void Start()
        {
            base.Start();
            Holder = GetComponent<Area5>();
        }

        private void Update()
        {
            if (UIHelper.IsVisible(Holder) == false || hotKey.IsAssign == false) return;
            if (!Input.anyKeyDown) return;
            if (!Holder.IsInteractable()) return; // из существующих компонентов мало кто проверяет *.interactable
            // Skips while an input field was focused in either of the last two frames, so typed
            // keys do not trigger the click.
            if (UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames) return;

            CheckHotKey();
        }
        
        private void CheckHotKey()
        {
            if (HotKeyDescriptor.CheckIfIsActivated(hotKey) == false)
                return;
            
            HotkeysController.Instance.QueueAction(new HotKeyWrapper(Holder, hotKey.key, priority), null);
        }

        public string GetHotKeys()
        {
            if (!hotKey.IsAssign)
                return string.Empty;
            
            // The key name is followed directly by any modifier names, with no separator. For
            // example, key S with LeftControl gives "SLeftControl".
            var hotKeyString = hotKey.key.ToString();
            if (hotKey.modifier1 != KeyCode.None)
                hotKeyString += hotKey.modifier1.ToString();
            if (hotKey.modifier2 != KeyCode.None)
                hotKeyString += hotKey.modifier2.ToString();

            return hotKeyString;
        }
    }
}
