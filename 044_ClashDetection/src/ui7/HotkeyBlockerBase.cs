/*
 * Base for input blockers that register with the Input2 singleton on Awake. While the subclass
 * reports IsActive, Consume passes the input to each of its consumers and then calls
 * ConsumeAllData on it; Fill logs an entry followed by each consumer's own entries.
 */
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;

namespace ui7
{
    public abstract class HotkeyBlockerBase : MonoBehaviour, IToggleConsumer
    {
        /// <summary>
        /// Subclasses that override Awake must call this base version, or the blocker is never
        /// registered.
        /// </summary>
        protected virtual void Awake()
        {
            LSingleton<Input2>.Instance.RegisterBlocker(this);
        }

        public virtual void Consume(IReusableData inputData)
        {
            if (!IsActive) return;

            foreach (var iConsumer in GetConsumers())
            {
                iConsumer.Consume(inputData);
            }

            inputData.ConsumeAllData();
        }

        public virtual void Fill(Input2Log log)
        {
            log.Add("HotkeyBlockerBase");
            foreach (var c in GetConsumers())
            {
                c.Fill(log);
            }
        }

        protected abstract IEnumerable<IConsumer> GetConsumers();
        public abstract bool IsActive { get; }
    }
}
