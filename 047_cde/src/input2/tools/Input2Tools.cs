/*
 * Composable IConsumer building blocks for input2. BrowserKeysConsumer turns browser back/forward
 * presses into events. ConsumersQueueAll passes input to every active registered consumer in
 * registration order, while ConsumersQueueFirstActive passes it to a single active consumer and
 * keeps that one until it becomes inactive. Fill writes each consumer into an Input2Log, with
 * children one tab deeper. VirtualKeyCodeChecker polls Windows virtual-key state through user32
 * and tracks pressed keys between calls to derive edges.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using System.Runtime.InteropServices;

namespace input2.tools
{
    public class BrowserKeysConsumer : IConsumer
    {
        public event Action HandleBack;

        public event Action HandleForward;

        public void Consume(IReusableData inputData)
        {
            // Both keys are consumed before either is checked, so no later consumer sees them this
            // frame. When both go down in the same frame, only back is raised.
            KeyPress back = inputData.ConsumeBrowserBack();
            KeyPress forward = inputData.ConsumeBrowserForward();

            if (back.isDown)
            {
                HandleBack?.Invoke();
            }
            else if (forward.isDown)
            {
                HandleForward?.Invoke();
            }
        }

        public void Fill(Input2Log log)
        {
            log.AddTab();
            {
                log.Add("Browser Keys Consumer");
            }
            log.RemoveTab();
        }
    }

    public class ConsumersQueueAll : IConsumer
    {
        private string logPrefix;
        private bool logTabs;

        public ConsumersQueueAll(string logPrefix, bool logTabs = true)
        {
            this.logPrefix = logPrefix;
            this.logTabs = logTabs;
        }

        private List<IToggleConsumer> consumers = new List<IToggleConsumer>();

        public void Register(IToggleConsumer consumer)
        {
            if (consumer == null)
            {
                return;
            }

            // Null is ignored. Registering the same consumer twice makes it consume twice per
            // call.
            consumers.Add(consumer);
        }

        private List<IToggleConsumer> currentUpdateList = new List<IToggleConsumer>();

        public void Consume(IReusableData inputData)
        {
            currentUpdateList.Clear();
            // Enumerates a snapshot of the list. A consumer registered during Consume does not
            // change this pass, and it takes part from the next call.
            currentUpdateList.AddRange(consumers);

            foreach (IToggleConsumer currentConsumer in currentUpdateList)
            {
                if (!currentConsumer.IsActive)
                {
                    continue;
                }

                currentConsumer.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
            log.Add(logPrefix);
            if (logTabs)
            {
                log.AddTab();
            }

            consumers.ForEach((x) => x.Fill(log));

            if (logTabs)
            {
                log.RemoveTab();
            }
        }
    }

    public class ConsumersQueueFirstActive : IToggleConsumer
    {
        private string logPrefix;
        private bool logTabs;

        public ConsumersQueueFirstActive(string logPrefix, bool logTabs = true)
        {
            this.logPrefix = logPrefix;
            this.logTabs = logTabs;
        }

        /// <summary>
        /// Always active, so it can be nested inside another queue and is never skipped.
        /// </summary>
        public bool IsActive => true;

        private List<IToggleConsumer> consumers = new List<IToggleConsumer>();

        public void Register(IToggleConsumer consumer)
        {
            if (consumer == null)
            {
                return;
            }

            consumers.Add(consumer);
        }

        private IToggleConsumer currentConsumer;

        public void Consume(IReusableData inputData)
        {
            // The current consumer is kept while it stays active, even if an earlier-registered
            // consumer becomes active. The search runs again only when the current one is null or
            // inactive.
            if (!IsCurrentConsumerValid())
            {
                // Find returns null when none is active, and then nothing consumes this call.
                currentConsumer = consumers.Find((c) => c.IsActive);
            }

            if (IsCurrentConsumerValid())
            {
                currentConsumer.Consume(inputData);
            }
        }

        private bool IsCurrentConsumerValid()
        {
            return currentConsumer != null && currentConsumer.IsActive;
        }

        public void Fill(Input2Log log)
        {
            log.Add(logPrefix);
            if (logTabs)
            {
                log.AddTab();
            }

            consumers.ForEach((x) => x.Fill(log));

            if (logTabs)
            {
                log.RemoveTab();
            }
        }
    }
}

namespace input2
{
    public class VirtualKeyCodeChecker
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern short GetAsyncKeyState(byte keyCode);
        
        /// <summary>
        /// Static, so the held state is shared by all callers. If the same key is polled twice in
        /// one frame, only the first call reports the down edge.
        /// </summary>
        private static HashSet<VKCode> keysCurrentlyPressed = new HashSet<VKCode>();

        public static KeyPress GetVirtualKeyPress(VKCode keyCode)
        {
            bool wasPressed = keysCurrentlyPressed.Contains(keyCode);
            bool isPressedNow = IsVirtualKeyPressed(keyCode);
            if (!wasPressed && isPressedNow)
            {
                keysCurrentlyPressed.Add(keyCode);
            }
            else if (wasPressed && !isPressedNow)
            {
                keysCurrentlyPressed.Remove(keyCode);
            }
            // The recorded previous state and the current poll give the edges, the same way
            // ReusableData does for the Xbox D-pad.
            return new KeyPress(isPressedNow, wasPressed);
        }

        public static bool IsVirtualKeyPressed(VKCode keyCode)
        {
            // In the Win32 GetAsyncKeyState result, the high-order bit 0x8000 is set while the key
            // is currently held down.
            return (GetAsyncKeyState((byte)keyCode) & 0x8000) != 0;
        }
    }
}
