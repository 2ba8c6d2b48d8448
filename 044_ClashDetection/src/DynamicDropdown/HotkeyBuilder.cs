/*
 * Builds a HotkeyModel made of a list of key triggers plus a queue of input consumers. Triggers
 * and consumers can be registered in any order. Build appends the Esc trigger after the registered
 * ones unless Esc was disabled. That trigger uses the custom Esc logic if one was set, or
 * otherwise fires the shared CloseEventProvider.
 */
using System;
using System.Collections.Generic;
using input2;

namespace DynamicDropdown
{
    public class HotkeyBuilder
    {
        public HotkeyModel Model { get; }
        public bool hasEscLogic => escLogic != null;
        
        private readonly CloseEventProvider closeEventProvider;

        /// <summary>
        /// The last AddCustomEscLogic call wins, and null here means no custom logic has been set.
        /// </summary>
        private Action escLogic;
        private bool skipEscLogic;
        
        public HotkeyBuilder(string logPrefix, CloseEventProvider closeEventProvider)
        {
            this.closeEventProvider = closeEventProvider;
            
            Model = new HotkeyModel(logPrefix);
        }
        
        public HotkeyBuilder AddCustomEscLogic(Action customEscLogic)
        {
            escLogic = customEscLogic;
            return this;
        }
        
        public HotkeyBuilder DisableEscLogic()
        {
            skipEscLogic = true;
            return this;
        }
        
        public HotkeyBuilder RegisterTriggerData(TriggerData data)
        {
            Model.Triggers.Add(data);
            return this;
        }
        
        public HotkeyBuilder RegisterConsumer(IToggleConsumer consumer)
        {
            Model.Consumers.Register(consumer);
            return this;
        }

        public HotkeyModel Build()
        {
            // DisableEscLogic overrides any custom Esc logic, and no Esc trigger is added.
            if (skipEscLogic == false)
            {
                if (hasEscLogic == false)
                {
                    escLogic = closeEventProvider.FireCloseFromHotKeysEvent;
                }
                // Model is the same instance on every call, so calling Build twice appends a
                // second Esc trigger to it.
                Model.Triggers.Add(new TriggerData("Esc", escLogic, 
                    new HotKeyConfig(UnityEngine.KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            }
            
            return Model;
        }
    }
    
    /// <summary>
    /// Holds the triggers and consumers, both created empty in the constructor. The consumer queue
    /// is labelled with the log prefix.
    /// </summary>
    public class HotkeyModel
    {
        public List<TriggerData> Triggers { get; }
        public input2.tools.ConsumersQueueAll Consumers { get; }

        public HotkeyModel(string logPrefix)
        {
            Consumers = new input2.tools.ConsumersQueueAll(logPrefix, true);
            Triggers = new List<TriggerData>();
        }
    }
}
