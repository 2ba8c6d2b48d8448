// Project code written from its callers: Web.StatEntryAndCheckConnect.cs (the Amp.StatEntry methods FillAmplitudeProps and
// AddEventProps), Web.RequestTypes.cs (JStatEntry, the JSON context of List<Stats.Amp.StatEntry>),
// RevisionControl.CallbacksIfcExportStats SendStats and v2.RevisionControl.StatsSessionStart2 (Web.Stats.TrackEvent).
// Usage events (the Statistic list: id, offset, event_properties) become Amplitude-style events and
// are posted through the product server, at the stats route of the current API.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ralveto;
using vim;

namespace amazon.lib
{
	public partial class Web
	{
		public static partial class Stats
		{
			/// <summary>Route of the usage events, after the API version prefix.</summary>
			public const string Route = "stats/events";

			internal partial class Amp
			{
				public partial struct StatEntry
				{
					public const string EventPropsId = "event_properties";
					public const string DurationKey = "duration";

					[JsonPropertyName("event_type")] public string EventType { get; set; }
					/// <summary>Milliseconds since 1970 (UTC).</summary>
					[JsonPropertyName("time")] public long Time { get; set; }
					[JsonPropertyName("user_id")] public string UserId { get; set; }
					[JsonPropertyName("device_id")] public string DeviceId { get; set; }
					[JsonPropertyName("session_id")] public string SessionId { get; set; }
					[JsonPropertyName("platform")] public string Platform { get; set; }
					[JsonPropertyName("app_version")] public string AppVersion { get; set; }
					[JsonPropertyName("ip")] public string IP { get; set; }
					[JsonPropertyName("os_version")] public string OsVersion { get; set; }
					[JsonPropertyName("event_properties")] public JsonNode EventProperties { get; set; }

					/// <summary>
					/// One event from the Statistic list: "id" is the event type, "offset" the seconds
					/// since the statistics started.
					/// </summary>
					public StatEntry(JsonNode jEventSource)
					{
						EventType = (string)jEventSource["id"];
						double offset = 0;
						var jOffset = jEventSource["offset"];
						if (jOffset != null)
							double.TryParse(jOffset.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offset);
						var at = v2.RevisionControl.StatStartTime.AddSeconds(offset);
						Time = (long)(at - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
						AddEventProps(jEventSource);
						FillAmplitudeProps();
					}
				}
			}

			/// <summary>
			/// Posts the events (an array, or one event object) and waits for the answer. A timeout of
			/// 0 keeps the request default.
			/// </summary>
			public static ResultInfo TrackEvent(JsonNode data, int timeoutMs = 0)
			{
				var events = new List<Amp.StatEntry>();
				if (data is JsonArray array)
				{
					foreach (var ev in array)
						if (ev != null) events.Add(new Amp.StatEntry(ev));
				}
				else if (data != null)
					events.Add(new Amp.StatEntry(data));
				if (events.Count == 0)
					return new ResultInfo(Result.WRONG_PARAMETERS, "no events");

				var content = JsonSerializer.Serialize(events, JStatEntry.Default.ListStatEntry);
				var requestString = EvvirelDomain + methodPrefix + Route;
				try
				{
					var wrap = WebRequestWrap.Sync(requestString, content, "application/json", timeout: timeoutMs);
					return ParseServerRespond(wrap, false).resInfo;
				}
				catch (WebRequestWrapException e)
				{
					Log.Write("Stats.TrackEvent: " + e.Message);
					return new ResultInfo(Result.NoConnections, e.Message, e);
				}
			}
		}
	}
}
