/*
 * Turns one key press on a top-row or keypad digit, comma, period, minus or plus into a character
 * event. Consume returns early when an input field has focus or no key went down this frame.
 * Otherwise it walks the key table in order and raises OnNumberPressed for the first key that
 * reports down, so each call reports at most one character. Fill only adds the consumer's name to
 * the input log.
 */
using UnityEngine;

namespace TestFit
{
    public sealed class NumberConsumer : input2.IConsumer
    {
        /// <summary>
        /// Table order sets priority: if two mapped keys are down in the same frame, the earlier
        /// entry is reported and the later ones are never checked. Top-row and keypad keys map to
        /// the same character, so either produces the same event.
        /// </summary>
        private readonly Pair[] keys =
        {
            new Pair(KeyCode.Alpha0, '0'),
            new Pair(KeyCode.Keypad0, '0'),

            new Pair(KeyCode.Alpha1, '1'),
            new Pair(KeyCode.Keypad1, '1'),

            new Pair(KeyCode.Alpha2, '2'),
            new Pair(KeyCode.Keypad2, '2'),

            new Pair(KeyCode.Alpha3, '3'),
            new Pair(KeyCode.Keypad3, '3'),

            new Pair(KeyCode.Alpha4, '4'),
            new Pair(KeyCode.Keypad4, '4'),

            new Pair(KeyCode.Alpha5, '5'),
            new Pair(KeyCode.Keypad5, '5'),

            new Pair(KeyCode.Alpha6, '6'),
            new Pair(KeyCode.Keypad6, '6'),

            new Pair(KeyCode.Alpha7, '7'),
            new Pair(KeyCode.Keypad7, '7'),

            new Pair(KeyCode.Alpha8, '8'),
            new Pair(KeyCode.Keypad8, '8'),

            new Pair(KeyCode.Alpha9, '9'),
            new Pair(KeyCode.Keypad9, '9'),

            new Pair(KeyCode.Comma, ','),
            
            new Pair(KeyCode.Period, '.'),
            new Pair(KeyCode.KeypadPeriod, '.'),

            new Pair(KeyCode.Minus, '-'),
            new Pair(KeyCode.KeypadMinus, '-'),

            new Pair(KeyCode.Plus, '+'),
            new Pair(KeyCode.KeypadPlus, '+'),
        };

        public event System.Action<char> OnNumberPressed;

        public void Consume(input2.IReusableData inputData)
        {
            // In both early-return cases ConsumeKey is never called, so no key in the table is
            // taken from the input data.
            if (inputData.anyInputFocused || !inputData.anyKeyDown)
                return;


            for (int i = 0; i < keys.Length; i++)
            {
                if (inputData.ConsumeKey(keys[i].Key).isDown)
                {
                    OnNumberPressed?.Invoke(keys[i].Character);
                    // Returning after the first match keeps the result to one event per call.
                    return;
                }
            }
        }

        public void Fill(input2.Input2Log log)
        {
            log.Add(nameof(NumberConsumer));
        }

        /// <summary>
        /// Immutable key-to-character entry used only by the table above.
        /// </summary>
        private readonly struct Pair
        {
            public readonly KeyCode Key;
            public readonly char Character;

            public Pair(KeyCode key, char character)
            {
                Key = key;
                Character = character;
            }
        }
    }
}
