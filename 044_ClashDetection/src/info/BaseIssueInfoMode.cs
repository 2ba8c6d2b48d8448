/*
 * Base component for an issue info mode. Init stores the shared InfoElements6 and builds an input
 * queue with that panel registered in it, and this component's Consume and Fill pass straight
 * through to that queue. Subclasses supply the activity flag and the refresh logic.
 */
using input2;
using input2.tools;
using info;

namespace info
{
    public abstract class BaseIssueInfoMode : UnityEngine.MonoBehaviour, IControllableInfo, IToggleConsumer, IConsumer
    {
        protected InfoElements6 ge;

        private ConsumersQueueAll queue;

        /// <summary>
        /// Init must run before Consume or Fill, because the queue stays null until InitHotkeys
        /// creates it.
        /// </summary>
        public virtual void Init(InfoElements6 ge)
        {
            this.ge = ge;
            InitHotkeys();
        }

        public virtual void ForceCloseAnyEditPanel()
        {
            ge.CloseEditInfo();
        }

        public virtual void Clear()
        {
            ForceCloseAnyEditPanel();
            ge.ClearPresenters();
        }

        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Issues Info 6", true);
            queue.Register((IToggleConsumer)ge);
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }

        public abstract bool IsActive { get; }
        public abstract void RefreshFieldsAccessibility();
        public abstract void Refresh();
    }
}
