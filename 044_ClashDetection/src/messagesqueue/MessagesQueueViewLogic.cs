/*
 * Opens the message queue view singleton on request and mirrors that view's visibility into
 * IsViewVisibleProp for outside listeners.
 */
using aux;

namespace messagesqueue
{
    public class MessagesQueueViewLogic 
    {
        private EventedProperty<bool> isViewVisibleProp = new EventedProperty<bool>();
        public IGetEventedProperty<bool> IsViewVisibleProp => isViewVisibleProp;

        public void ShowView()
        {
            // Read before Instance is used, so the visibility handler is attached only on the call
            // where the view did not yet exist, never once per ShowView.
            var isInstantiated = Singleton<MessagesQueueView>.IsInstantiated();
            
            Singleton<MessagesQueueView>.Instance.Show();

            if (isInstantiated == false)
            {
                aux.TypeHelperShared.SetHandlerAndCall(Singleton<MessagesQueueView>.Instance.VisibleProp, View_OnVisibleChanged);
            }
        }

        private void View_OnVisibleChanged(bool visible)
        {
            isViewVisibleProp.Value = visible;
        }
    }
}
