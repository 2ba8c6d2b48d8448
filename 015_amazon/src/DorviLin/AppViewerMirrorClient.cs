/*
 * Mirror-side view of a viewer app. It keeps the viewer's window handle, open project, positioning
 * and GUI-ready flag current from incoming messages and RPC actions. Project and positioning
 * changes are passed on to the master editor, but only when that editor implements ICadViewerLink
 * and is linked to this viewer.
 */
using System;
using System.Linq;
using vim;

namespace DorviLin
{
    // Represents app on mirror side
    public class AppViewerMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// Updated only by an HWND message.
        /// </summary>
        public UInt64 hwnd;
        public ProjectRef projectRef;
        public string projectTitle;
        public Int32 projectPositioning;  //0-default, 1-point cloud, 2-third party file storage
        public bool isGuiReady = false;
        public Action<bool> OnGuiReadyChaged;
        /// <summary>
        /// Fires for both project open and project close, after the linked editor has been told.
        /// </summary>
        public Action OnProjectOpenned;

        public AppViewerMirrorClient(Int32 peer_id, AppConfig config) : base(peer_id, config)
        {
        }

        protected virtual void onProjectRef(ProjectRef projectRef, string projectTitle, Int32 projectPositioning)
        {
            this.projectRef = projectRef;
            this.projectTitle = projectTitle;
            this.projectPositioning = projectPositioning;
            ICadViewerLink ed = ServiceClient.Singleton.appMaster as ICadViewerLink;
            // Only the editor whose linked viewer is this instance is notified, so other viewers'
            // changes are not passed on.
            if (ed != null && ed.linkedViewer == this) ed.onViewerChangeProject(this, projectRef, projectPositioning);
            if (OnProjectOpenned != null) OnProjectOpenned();
        }

        protected virtual void onInputMsg(MsgViewer m)
        {
        }

        /// <summary>
        /// Updates only the positioning. The project fields and OnProjectOpenned are left alone.
        /// </summary>
        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            projectPositioning = MsgArg.Deserialize(data).asInt.val;
            ICadViewerLink ed = ServiceClient.Singleton.appMaster as ICadViewerLink;
            if (ed != null && ed.linkedViewer == this) ed.ProjectPositioning = projectPositioning;
        }

        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            isGuiReady = MsgArg.Deserialize(data).asBool.val;
            if (OnGuiReadyChaged != null) OnGuiReadyChaged(isGuiReady);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            // Only messages whose low six type bits are zero are parsed as MsgViewer.
            if ((msg.type & 0x3f) == 0) //Сlient to Master
            {
                try
                {
                    MsgViewer v = MsgViewer.Deserialize(msg.buf);
                    switch (v.code)
                    {
                        case MsgViewer.Code.ProjectOpened:
                            onProjectRef(v.projectRef, v.projectTitle, v.projectPositioning);
                            break;
                        case MsgViewer.Code.ProjectClosed:
                            // A close goes through the same path as an open, with a null project
                            // and positioning 0.
                            onProjectRef(null, null, 0);
                            break;
                        case MsgViewer.Code.HWND:
                            hwnd = v.hwnd;
                            break;
                    }
                    // Subclasses see every parsed message after the built-in handling, including
                    // codes the switch ignores.
                    onInputMsg(v);
                }
                catch (Exception x)
                {
                    // Parse and handler errors are logged and not rethrown, so one bad message
                    // does not escape OnInputMsg.
                    SLog.Write("{0}", x.ToString());
                }
            }
        }
    }
}
