/*
 * Mirrors what a viewer peer reports: its window handle, open project, positioning and GUI
 * readiness. Non-master router messages are decoded as MsgViewer, handled by code and then passed
 * whole to the onInputMsg hook. Positioning and GUI readiness arrive separately as RPC actions.
 * Project and positioning changes are forwarded to the app's AppCadMasterClient only when that
 * master has this viewer as its linkedViewer.
 */
using amazon.lib;
using System;

namespace DorviLin
{
    public class AppViewerMirrorClient : AppMirrorClient
    {
        public ulong hwnd = 0;

        // текущий открытый проект, присылается перед openProject
        public ProjectRef projectRef = null;
        public string projectTitle = null;
        public int projectPositioning = 0;
        /// <summary>
        /// Also called with null, null and 0 on close, so the CAD master and OnProjectOpenned
        /// listeners are told about closes as well as opens.
        /// </summary>
        protected virtual void onProjectRef(ProjectRef projectRef, string projectTitle, int projectPositioning)
        {
            this.projectRef = projectRef;
            this.projectTitle = projectTitle;
            this.projectPositioning = projectPositioning;
            if (ServiceClient.Singleton.appMaster is AppCadMasterClient m) // ext-CAD
            {
                if (m.linkedViewer == this)
                    m.onViewerChangeProject(this, projectRef, projectPositioning);
            }
            OnProjectOpenned?.Invoke();
        }
        public Action OnProjectOpenned = null;

        protected virtual void onInputMsg(MsgViewer m) { }

        // прислано позиционирование проекта, при открытии вторым неважно
        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            // Unlike onProjectRef, this only sets the master's ProjectPositioning property and
            // raises no event.
            projectPositioning = MsgArg.Deserialize(data).asInt.val;

            if (ServiceClient.Singleton.appMaster is AppCadMasterClient m) // ext-CAD
            {
                if (m.linkedViewer == this)
                    m.ProjectPositioning = projectPositioning;
            }
        }

        // onGuiLoad: прислан флаг viewer.isGUIReady()
        // флаг существует в переменной viewer
        public bool isGuiReady = false;
        public Action<bool> OnGuiReadyChaged = null;
        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            isGuiReady = MsgArg.Deserialize(data).asBool.val;
            OnGuiReadyChaged?.Invoke(isGuiReady);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            if ((msg.type & Router.MASK_MASTER) == 0)
            {
                try
                {
                    MsgViewer m = MsgViewer.Deserialize(msg.buf);
                    // Codes other than these three only reach the onInputMsg hook.
                    switch (m.code)
                    {
                        case MsgViewer.Code.ProjectOpened:
                            onProjectRef(m.projectRef, m.projectTitle, m.projectPositioning);
                            break;

                        case MsgViewer.Code.ProjectClosed:
                            onProjectRef(null, null, 0);
                            break;

                        case MsgViewer.Code.HWND:
                            hwnd = m.hwnd;
                            break;
                    }

                    onInputMsg(m);
                }
                catch (Exception ex)
                {
                    // A failed decode or handler is logged and dropped, so one bad message does
                    // not block the ones after it.
                    SLog.Write("{0}", ex.ToString());
                }
            }
        }

        public AppViewerMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }
    }
}
