/*
 * Holds a replaceable inner consumer set with Set and cleared with Release. When nothing is held
 * it reports inactive and ignores Consume and Fill.
 */
using UnityEngine;

namespace input2.tools
{
    public class ToggleConsumerWrapper : IToggleConsumer
    {
        private IToggleConsumer internalConsumer;

        public bool IsActive => internalConsumer?.IsActive ?? false;

        public void Set(IToggleConsumer internalConsumer)
        {
            this.internalConsumer = internalConsumer;
        }

        public void Release()
        {
            internalConsumer = null;
        }

        public void Consume(IReusableData inputData)
        {
            internalConsumer?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            internalConsumer?.Fill(log);
        }
    }
}
