// Written from ActivityLogManager.cs, the only file naming these types: the activity log's bases (the hooks
// ActivityLogManager and HistoryWSManager override), the survey screenshot, the BCF viewpoint and the comment
// pack they pass, and TaskServerManager, which keeps what the log sends to the task server.
using System;
using System.Collections.Generic;
using System.IO;

public abstract class ActivityLogManagerBase {
    protected abstract void setCamera(Survey.Screenshot screenshot);
    protected abstract void waitPreHistoryUpdate();
    protected abstract void errorHandling(string msg);
    protected abstract void sendState(string state, UInt64 hash, long screenshot_time);
    protected abstract void sendScreenshot(long screenshot_updateTime, MemoryStream imageMemoryStream);
    protected abstract void sendScreenshotError(long screenshot_updateTime);
    protected abstract void sendComment(string id, string user, string text, DateTime time, string answer, long screenshotTime);
    protected abstract void sendCommentsAdd(List<StructCommentPack> list);
    protected abstract void sendCommentsReplace(string prev_comment_id, string comment_id, string text, string user, long time, long screenshot_time);
    protected abstract void sendCommentsReplaceRange(List<StructCommentPack> list_remove, List<StructCommentPack> list_add);
    protected abstract void sendCommentsRemove(string prev_comment_id);
    protected abstract void sendCommentsRemoveRange(List<string> prev_comment_id_list);
}

public abstract class HistoryWSManagerBase {
    protected abstract Survey.Screenshot screenshotClone(Survey.Screenshot from);
    protected abstract BcfViewpoint bcfViewpointFromQts(BcfViewpointQts from);
}

public class Survey {
    public class Screenshot {
        public vim.CameraTransform Camera;
        public Screenshot Clone() {
            return (Screenshot)MemberwiseClone();
        }
    }
}

public class BcfViewpointQts {
}

public class BcfViewpoint {
    public BcfViewpointQts Qts;

    public static BcfViewpoint FromQts(BcfViewpointQts from) {
        return new BcfViewpoint { Qts = from };
    }
}

public struct StructCommentPack {
    public string id, user, text, answer;
    public long time, screenshot_time;
}

/// <summary>
/// The task server's side of the activity log: the last state, the screenshots by their update time
/// (a failed one has none) and the comments by id.
/// </summary>
public static class TaskServerManager {
    public static string State;
    public static UInt64 Hash;
    public static long ScreenshotTime;
    public static readonly Dictionary<long, byte[]> Screenshots = new Dictionary<long, byte[]>();
    public static readonly Dictionary<string, StructCommentPack> Comments = new Dictionary<string, StructCommentPack>();

    public static void sendStateToServer(string state, UInt64 hash, long screenshot_time) {
        State = state;
        Hash = hash;
        ScreenshotTime = screenshot_time;
    }
    public static void sendScreenshotInMemory(long screenshot_updateTime, MemoryStream imageMemoryStream) {
        Screenshots[screenshot_updateTime] = imageMemoryStream.ToArray();
    }
    public static void sendScreenshotFailAsync(long screenshot_updateTime) {
        Screenshots[screenshot_updateTime] = null;
    }
    public static void SendComment(string id, string user, string text, DateTime time, string answer, long screenshotTime) {
        Comments[id] = new StructCommentPack { id = id, user = user, text = text, answer = answer, time = time.Ticks, screenshot_time = screenshotTime };
    }
    public static void SendCommentsAdd(List<StructCommentPack> list) {
        foreach (var c in list)
            Comments[c.id] = c;
    }
    public static void SendCommentsReplace(string prev_comment_id, string comment_id, string text, string user, long time, long screenshot_time) {
        Comments.TryGetValue(prev_comment_id, out var prev);
        Comments.Remove(prev_comment_id);
        Comments[comment_id] = new StructCommentPack { id = comment_id, user = user, text = text, answer = prev.answer, time = time, screenshot_time = screenshot_time };
    }
    public static void SendCommentsReplaceRange(List<StructCommentPack> list_remove, List<StructCommentPack> list_add) {
        foreach (var c in list_remove)
            Comments.Remove(c.id);
        SendCommentsAdd(list_add);
    }
    public static void SendCommentsRemove(string prev_comment_id) {
        Comments.Remove(prev_comment_id);
    }
    public static void SendCommentsRemoveRange(List<string> prev_comment_id_list) {
        foreach (var id in prev_comment_id_list)
            Comments.Remove(id);
    }
}
