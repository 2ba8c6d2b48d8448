/*
 * Starts a statistics session by sending one "Start Session" event through Web.Stats.TrackEvent
 * under a shared lock, and records a session id taken from the Unix timestamp of the start time
 * only when sending succeeds.
 */
using System;

namespace amazon.lib.v2;

public static class RevisionControl {
  internal static readonly object sessionStartLock = new();
  private static DateTime? statStartTime;
  public static readonly string API_VerV2 = "v2/";

  public static DateTime StatStartTime {
    // The first read fixes this to the current UTC time, so later reads and the session id share
    // one instant.
    get => statStartTime ??= DateTime.Now.ToUniversalTime();
    private set => statStartTime = value;
  }
  public static string? SessionId { get; private set; }
  public static Result StatsSessionStart(string? t = null) {
    return StatsSessionStart2(t).res;
  }
  public static ResultInfo StatsSessionStart2(string? t = null) {
    lock (sessionStartLock) {
      return amazon.lib.RevisionControl.Try(() => {
        var sessionId = amazon.lib.RevisionControl.ConvertToUnixTimestamp(StatStartTime).ToString();
        ResultInfo r;
        try {
          var data = new System.Text.Json.Nodes.JsonArray();
          data.Add(new System.Text.Json.Nodes.JsonObject {
            ["id"] = "Start Session",
          });
          r = Web.Stats.TrackEvent(data);
        } catch (Exception ex) { Log.Write("FAILED [Amplitude] Start Session : '{0}'", ex.Message); r = new ResultInfo(Result.x_tryCatch, ex.Message, null); }
        if (r.IsSucceeded)
          SessionId = sessionId;
        return r;
      }, "StatsSessionStart", 1, true, null);
    }
  }
}
