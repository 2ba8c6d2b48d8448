/*
 * Builds a consumer from three delegates. A null activity check means always active, and a null
 * consume or fill action makes that call do nothing.
 */
using System;

namespace input2.tools
{
    public class CustomConsumer : IToggleConsumer
    {
        private readonly Func<bool> isActive;
        private readonly Action<IReusableData> consumeAction;
        private readonly Action<Input2Log> fillAction;

        public CustomConsumer(Func<bool> isActive, Action<IReusableData> consumeAction, Action<Input2Log> fillAction)
        {
            this.isActive = isActive;
            this.consumeAction = consumeAction;
            this.fillAction = fillAction;
        }

        public bool IsActive => isActive == null || isActive.Invoke();

        public void Consume(IReusableData inputData)
        {
            consumeAction?.Invoke(inputData);
        }

        public void Fill(Input2Log log)
        {
            fillAction?.Invoke(log);
        }
    }
}
