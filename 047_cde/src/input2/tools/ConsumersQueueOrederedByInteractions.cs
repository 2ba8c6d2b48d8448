/*
 * Keeps the registered interactable consumers in one list, re-sorted with
 * InteractableConsumersCompaper over per-consumer priority numbers. Each registration and each
 * interaction stamps the consumer with a fresh value from an increasing counter, so its position
 * follows how recently it was registered or interacted with. Consume walks a copy of that order,
 * and Fill logs each consumer under the prefix.
 */
using System;
using System.Collections.Generic;

namespace input2.tools
{
    public class ConsumersQueueOrederedByInteractions : IConsumer
    {
        /// <summary>
        /// Counter behind GetNextPriority; it starts at 0, so the first value handed out is 1.
        /// </summary>
        private long priority = 0;
        private List<ConsumerInteracted> consumersData = new List<ConsumerInteracted>();
        private List<ConsumerInteracted> currentUpdateList = new List<ConsumerInteracted>();
        private string logPrefix;
        private InteractableConsumersCompaper comparer;

        public ConsumersQueueOrederedByInteractions(string logPrefix)
        {
            this.logPrefix = logPrefix;
            comparer = new InteractableConsumersCompaper();
        }

        /// <summary>
        /// Each read increments the counter. Three registrations get 1, 2 and 3, and a later
        /// interaction with the first one stamps it with 4.
        /// </summary>
        private long GetNextPriority
        {
            get
            {
                priority++;
                return priority;
            }
        }

        public void Register(IInteractableConsumer consumer)
        {
            if (consumer != null)
            {
                // Consumer_OnInteracted is passed as the callback, so interactions from this
                // consumer re-stamp and re-sort it.
                var cs = new ConsumerInteracted(consumer, GetNextPriority, Consumer_OnInteracted);
                cs.Subscribe();
                consumersData.Add(cs);
                Sort();
            }
        }

        public void Unregister(IInteractableConsumer consumer)
        {
            // Unregistering a consumer that is not in the list does nothing. Removing an entry
            // does not call Sort, because removal keeps the remaining order.
            var index = consumersData.FindIndex(c => c.consumer == consumer);
            if (index >= 0)
            {
                consumersData[index].Unsubscribe();
                consumersData.RemoveAt(index);
            }
        }

        public void Consume(IReusableData inputData)
        {
            // Works on a snapshot so that registrations, removals or re-sorts during a consumer's
            // Consume do not change the list being enumerated.
            currentUpdateList.Clear();
            currentUpdateList.AddRange(consumersData);

            foreach (var consumerData in currentUpdateList)
            {
                if (consumerData.consumer.IsActive)
                {
                    consumerData.consumer.Consume(inputData);
                }
            }
        }

        private void Consumer_OnInteracted(IInteractableConsumer consumer)
        {
            var index = consumersData.FindIndex(c => c.consumer == consumer);
            if (index >= 0)
            {
                var cs = consumersData[index];
                cs.priority = GetNextPriority;
                consumersData[index] = cs;
                Sort();
            }
        }

        private void Sort()
        {
            consumersData.Sort(comparer);
        }

        public void Fill(Input2Log log)
        {
            log.Add(logPrefix);
            // Indents the nested consumer entries under the prefix line, and RemoveTab restores
            // the indent afterwards.
            log.AddTab();

            consumersData.ForEach(x => x.consumer.Fill(log));

            log.RemoveTab();
        }
    }

}
