/*
 * Supplies the Unity-side hooks for two base managers. ActivityLogManager positions the scene
 * camera for a screenshot through SceneBuilder.Instance and forwards state, screenshots and
 * comment changes to static TaskServerManager methods. HistoryWSManager supplies screenshot
 * cloning and viewpoint conversion. The base classes decide when each hook runs. Every override
 * here only delegates, except errorHandling, which logs the calling method and a stack dump and
 * then ends the process.
 */
#define UNITY

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

using amazon.lib;

using UnityEngine;
using static ralveto.Project.Props5;

public class ActivityLogManager : ActivityLogManagerBase {
    protected override void setCamera(Survey.Screenshot screenshot) {
        SceneBuilder.Instance.SetCamera(screenshot);
    }
    /// <summary>
    /// Left empty, so the base class does not wait before a history update.
    /// </summary>
    protected override void waitPreHistoryUpdate() {
    }
    protected override void errorHandling(string msg) {
        StackTrace st = new StackTrace(false); // без номеров
        // Frame 0 is errorHandling itself, so frame 1 is the method that reported the error.
        StackFrame sf = st.GetFrame(1); 
        MethodBase mb = sf.GetMethod();
        string source = "";
        // GetMethod may return null; the source then stays empty and the logged text reads " : :"
        // followed by the message.
        if (mb != null)
            source = mb.ReflectedType + "::" + mb.Name;
        Log.Write("error in -ActivityLogManager- : " + source + ":" + msg);
        Log.Write("----- Stop ActivityLogManager thread caused by error, dump follows:\n" + st.ToString());

        // Exit code 1 ends the whole process, not just the manager's thread, so nothing after an
        // errorHandling call in the caller ever runs.
        Environment.Exit(1);
    }
    protected override void sendState(string state, UInt64 hash, long screenshot_time) {
        // A newline is appended to the state text before it is sent.
        TaskServerManager.sendStateToServer(state + "\n", hash, screenshot_time);
    }
    protected override void sendScreenshot(long screenshot_updateTime, MemoryStream imageMemoryStream) {
        TaskServerManager.sendScreenshotInMemory(screenshot_updateTime, imageMemoryStream);
    }
    protected override void sendScreenshotError(long screenshot_updateTime) {
        TaskServerManager.sendScreenshotFailAsync(screenshot_updateTime);
    }
    protected override void sendComment(string id, string user, string text, DateTime time, string answer, long screenshotTime) {
        TaskServerManager.SendComment(id, user, text, time, answer, screenshotTime);
    }
    protected override void sendCommentsAdd(List<StructCommentPack> list) {
        TaskServerManager.SendCommentsAdd(list);
    }
    protected override void sendCommentsReplace(string prev_comment_id, string comment_id, string text, string user, long time, long screenshot_time) {
        TaskServerManager.SendCommentsReplace(prev_comment_id, comment_id, text, user, time, screenshot_time);
    }
    protected override void sendCommentsReplaceRange(List<StructCommentPack> list_remove, List<StructCommentPack> list_add) {
        TaskServerManager.SendCommentsReplaceRange(list_remove, list_add);
    }
    protected override void sendCommentsRemove(string prev_comment_id) {
        TaskServerManager.SendCommentsRemove(prev_comment_id);
    }
    protected override void sendCommentsRemoveRange(List<string> prev_comment_id_list) {
        TaskServerManager.SendCommentsRemoveRange(prev_comment_id_list);
    }
}


public class HistoryWSManager : HistoryWSManagerBase {

    protected override Survey.Screenshot screenshotClone(Survey.Screenshot from) {
        return from.Clone();
    }
    protected override BcfViewpoint bcfViewpointFromQts(BcfViewpointQts from) {
        return BcfViewpoint.FromQts(from);
    }
}
