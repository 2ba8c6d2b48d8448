/*
 * Wraps an IConsumer so it can be used as an IToggleConsumer. Consume and Fill are passed straight
 * to the wrapped consumer. Whether it is active comes from an optional predicate.
 */
using UnityEngine;
using System;

namespace input2.tools
{

    public class ConsumerWrapper : IToggleConsumer
    {
        private readonly IConsumer consumer;
        private readonly Func<bool> IsActive;

        public ConsumerWrapper(IConsumer consumer, Func<bool> isActive = null)
        {
            this.consumer = consumer;
            this.IsActive = isActive;

            // A null consumer is only logged here, and the wrapper is still built.
            if (consumer == null)
            {
                Debug.LogError("null consumer not supported");
            }
        }

        bool IToggleConsumer.IsActive
        {
            get
            {
                // Without a predicate the wrapper counts as always active.
                if (IsActive == null)
                {
                    return true;
                }
                return IsActive.Invoke();
            }
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            consumer.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            consumer.Fill(log);
        }
    }
}
