/*
 * Master-side client whose connection state follows the router of ServiceClient.Singleton.
 * OnConnected and OnDisconnected keep appShare pointing at the connected share mirror, if there is
 * one, and then pass the peer on to the optional callbacks.
 */
using System;

namespace DorviLin
{
    public class AppMasterClient : AppClient
    {
        public override bool IsConnected => ServiceClient.Singleton.router.IsConnected;

        // обратный вызов, уведомляющий о подключении mirror-клиента
        public AppShareMirrorClient appShare = null;
        public Action<AppClient> ActionOnConnected = null;
        public virtual void OnConnected(AppClient app)
        {
            {
                AppShareMirrorClient appShare = app as AppShareMirrorClient;
                if (appShare != null) this.appShare = appShare;
            }
            ActionOnConnected?.Invoke(app);
        }

        // обратный вызов, уведомляющий об отключении mirror-клиента
        public Action<AppClient> ActionOnDisconnected = null;
        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            // Any share mirror that disconnects clears the reference, even one other than the
            // stored instance.
            if (app is AppShareMirrorClient)
            {
                appShare = null;
            }

            ActionOnDisconnected?.Invoke(app);
        }

        /// <summary>
        /// Masters use peer id -1, and the config type's name is passed to the exception reporting
        /// setup.
        /// </summary>
        public AppMasterClient(AppConfig config) : base(-1, config)
        {
            string exeName = config.type.ToString();
            ralveto.ExceptionSubmit.InitSentry(exeName);
        }
    }
}
