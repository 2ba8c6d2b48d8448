/*
 * Defines the data that input2 uses for interaction subscriptions and hotkeys. ConsumerInteracted
 * pairs a consumer with a priority and wires an OnInteracted callback. HotKeyConfig and
 * HotkeyOptions describe the key, the modifiers and the matching flags that Strategy checks before
 * firing a trigger. Each HotkeyOptions preset sets three flags: whether the held-key count must
 * equal the configured count, whether a fired hotkey consumes all remaining input data, and
 * whether the hotkey still fires while an input field has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;

namespace input2
{
    public struct ConsumerInteracted
    {
        public IInteractableConsumer consumer;
        public long priority;
        public Action<IInteractableConsumer> onInteracted;

        private readonly Action handler;

        public ConsumerInteracted(IInteractableConsumer consumer, long priority,
            Action<IInteractableConsumer> onInteracted)
        {
            this.consumer = consumer;
            this.priority = priority;
            this.onInteracted = onInteracted;
            // The lambda captures the constructor arguments. Reassigning the public consumer or
            // onInteracted fields later does not change what the handler invokes.
            handler = () => onInteracted?.Invoke(consumer);
        }

        /// <summary>
        /// The struct is copied by value, but every copy shares the one handler made by the
        /// constructor, so Unsubscribe on any copy removes it.
        /// </summary>
        public void Subscribe()
        {
            consumer.OnInteracted += handler;
        }

        public void Unsubscribe()
        {
            consumer.OnInteracted -= handler;
        }
    }

    public static class HotKeyConfigExtensions
    {
        /// <summary>The key alone, with no modifiers and the default options.</summary>
        public static HotKeyConfig PureHotKeyConfig(this KeyCode downKey) => new HotKeyConfig(downKey);
    }

    public class HotKeyConfig
    {
        public readonly KeyCode downKey;
        public readonly IReadOnlyList<KeyCode> pressedModifiers;
        public readonly HotkeyOptions config;
        public readonly int pressedKeysCount;

        /// <summary>
        /// Uses HotkeyOptions.Default: a full count match, consume all when triggered, and blocked
        /// while a field is focused.
        /// </summary>
        public HotKeyConfig(KeyCode downKey, params KeyCode[] modifiers)
            : this(downKey, HotkeyOptions.Default, modifiers)
        {
        }

        public HotKeyConfig(KeyCode downKey, HotkeyOptions config, params KeyCode[] modifiers)
        {
            this.downKey = downKey;
            this.config = config;
            // With params, passing no modifiers yields an empty array, not null, so the count
            // becomes 1.
            pressedModifiers = modifiers?.ToList();

            if (pressedModifiers != null)
            {
                // For example, S with modifiers LeftControl and LeftShift gives 1 + 2 = 3 keys
                // that must be held.
                pressedKeysCount = 1 + pressedModifiers.Count; //One key + N combination
            }
            else
            {
                pressedKeysCount = 1; //One key 
            }
        }
    }

    public struct HotkeyOptions
    {
        public bool onlyWhenPressedCountEqualsTotal { get; private set; }
        public bool consumeAllIfTriggered { get; private set; }
        public bool avaliableWhenFocusedField { get; private set; }
        /// <summary>
        /// When true, Strategy accepts a key that is held as well as one just pressed. This is the
        /// only option with a public setter.
        /// </summary>
        public bool continious { get; set; }

        public HotkeyOptions(bool onlyWhenPressedCountEqualsTotal, bool consumeAllIfTriggered,
            bool avaliableWhenFocusedField, bool continious = false)
        {
            this.onlyWhenPressedCountEqualsTotal = onlyWhenPressedCountEqualsTotal;
            this.consumeAllIfTriggered = consumeAllIfTriggered;
            this.avaliableWhenFocusedField = avaliableWhenFocusedField;
            this.continious = continious;
        }


        public static HotkeyOptions Default => new HotkeyOptions(true, true, false);

        public static HotkeyOptions FullMatch_Blocker_NotLetter => new HotkeyOptions(true, true, true);

        public static HotkeyOptions ArrowLike => new HotkeyOptions(false, false, true);

        public static HotkeyOptions ArrowLikeBlocker => new HotkeyOptions(false, true, true);

        public static HotkeyOptions PartialMatch_NotBlocker_Letter => new HotkeyOptions(false, false, false);

        public static HotkeyOptions PartialMatch_Blocker_Letter => new HotkeyOptions(false, true, false);
    }
}
