/*
 * Builds Amplitude statistics entries and checks whether the web server is reachable. StatEntry
 * fills identity and platform fields, then copies the caller's event properties into a new JSON
 * object. checkConnect throttles itself, sends a check request and accepts only one exact success
 * body, then on the main thread records IsConnected and adjusts the wait before the next check.
 * The async wrappers fetch the server list or nearest region and pass the result to a callback on
 * the UI context; the server-list call needs the connection state that checkConnect sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ralveto;
using vim;
using vim.AppOp;

namespace amazon.lib
{
	public partial class Web
	{
		/// <summary> Поля для Amplitude</summary>
		public static partial class Stats
		{
			/// <summary> Класс для Amplitude</summary>
			internal partial class Amp
			{
				public partial struct StatEntry
				{
					void FillAmplitudeProps()
					{
						// With a session id only SessionId is set here; platform, version, IP and
						// OS fields are filled only when there is none.
						if (!string.IsNullOrEmpty(v2.RevisionControl.SessionId))
						{
							SessionId = v2.RevisionControl.SessionId;
						}
						else
						{
							Platform = ralveto.Utils.GetPlatformString(true);
							AppVersion = ralveto.Utils.ProductVerWeb;
							// Amplitude supports to set "$remote" constant to retrieve IP address from the request.
							IP = "$remote";
							// An OS version failure is ignored so the entry is still built.
							try
							{
								OsVersion = Environment.OSVersion.ToString();
							}
							catch
							{
							}
						}

						//Лучше пользуйтесь здесь методом  RevisionControl.GetAvatar()
						if (UserInfo.IsLogin && UserInfo.CurrentUser.Uuid == null)
						{
							// Fetches and caches the uuid when the logged-in user has none; if the
							// call fails, Uuid stays null and so does UserId below.
							var res = RevisionControl.GetAvatar(out _, out string uuid, UserInfo.CurrentUser.UserId);
							if (res.IsOk)
							{
								UserInfo.CurrentUser.UpdateUuid(uuid);
							}
						}

						UserId = UserInfo.IsLogin ? UserInfo.CurrentUser.Uuid : Web.DeviceId;
						DeviceId = Web.DeviceId;
					}


					void AddEventProps(JsonNode jEventSource)
					{
						// DeepClone is needed because a JsonNode that already has a parent cannot
						// be attached to another tree.
						EventProperties = jEventSource[EventPropsId]?.DeepClone() ?? new JsonObject();

						//Если длительность операции передалась, записываем ее в EventProperties
						if (jEventSource[DurationKey] is JsonNode durationValue)
						{
							EventProperties[DurationKey] = durationValue.DeepClone();
						}

						EventProperties["product"] = (JsonNode)ralveto.Utils.ProductName;
						// Project and license ids are sent only for non-local projects.
						if (UserInfo.Project is Project p && !p.IsLocal)
						{
							EventProperties["projectId"] = (JsonNode)p.Params.bucketName;
							EventProperties["licenseId"] = (JsonNode)p.Params.license_id;
						}
					}
				}
			}
		}

		public enum APIVer
		{
			v1,
			v2,
			v3,
			v4,
			v5,
		}




		struct DownloadFileItem
		{
			public string key;
			public string filename;
			public SendRequestAsyncArgs args;
			public List<Action<ResultInfo, NameValueCollection, bool>> list;
			public Func<Uri, SendRequestAsyncArgs> onRedirectArgs;
		}

		static void checkConnect(object _state)
		{
			// Example: timeout 30 and the last check 10 s ago gives n = 10, so the call is queued
			// again with 20.
			int n = (int)((DateTime.Now - checkConnectLastCheck).TotalSeconds);
			if (n < checkConnectTimeout)
			{
				MainThreadActions.Add(checkConnectTimeout - n, () => checkConnect(_state));
				return;
			}
			// A non-null state means a check is still running, so this call is dropped.
			if (checkConnectState != null)
			{
				return;
			}
			Action ended = _state as Action;
			// checkConnectState is null at this point, so it becomes the callback when _state is
			// an Action and stays null otherwise.
			checkConnectState = _state == null ? checkConnectState : ended;

			_state = checkConnectState;
			MakeRequestAsyncInternal(API.CheckConnect + "?product=Evvirel&hwid=" + DeviceId + "&version=" + AppVersion, new WebRequestWrapParams() { RequestType = WebRequestType.Get, Timeout = (int)checkConnectTimeout }, OnCheckConnectResponse);

			void OnCheckConnectResponse(IWebRequestSimpleWrap _req)
			{
				bool isOk = string.IsNullOrEmpty(_req.ExceptionMessage);
				if (isOk)
				{
					string str = null;
					if (_req.ResponceData != null)
					{
						try
						{
							str = Encoding.UTF8.GetString(_req.ResponceData, 0, _req.ResponceData.Length);
						}
						catch { } //Пришли не UTF 8 данные
					}
					// Any body other than this exact string, including non-UTF-8 data, counts as a
					// failed connection.
					isOk = "{\"result\":0,\"data\":{\"environment\":\"production\"},\"message\":\"Success\"}".Equals(str);

					if (!isOk)
					{
						Log.Write("CheckConnect: Unknown responce: " + str);
					}
				}
				else
				{
					Log.Write("CheckConnect: " + _req.ExceptionMessage);
				}
				ApplyCheckConnectResult(_state, isOk);
			}

			void ApplyCheckConnectResult(object _state, bool isConnected)
			{
				MainThreadActions.Add(() =>
				{
					// Results from a check that is no longer current are ignored.
					if (_state != checkConnectState)
					{
						return;
					}
					checkConnectState = null;
					checkConnectLastCheck = DateTime.Now;
					// The first known result leaves the interval as it is; after that, success
					// doubles it up to 120 s (30, 60, 120, 120) and failure resets it to the
					// default.
					if (IsConnected.HasValue)
					{
						if (isConnected)
						{
							checkConnectTimeout *= 2;
							if (checkConnectTimeout > 120)
							{
								checkConnectTimeout = 120;
							}
						}
						else
						{
							checkConnectTimeout = DefaultCheckConnectionTimeoutInSeconds;
						}
					}
					IsConnected = isConnected;
					ended?.Invoke();
				});
			}
		}


		/// <summary> Отправляем запрос на вебСервер после  успешного соединения к текущему, кнопка Web Services</summary>
		async public static Task GetServersListAsync(Action<ResultInfo, ServerNodes> answer = null)
		{
			if (!IsConnected.HasValue)
			{
				// IsConnected stays null until a connection result has been applied.
				throw new ApplicationException("Connection state is unknown");
			}

			(ResultInfo resultInfo, var retServerNodes) = await GetServersListAsync(ResourceGuard.App.NewContext("GetServersListAsync")).ConfigureAwait(false);

			if (answer != null)
			{
				// The request itself ran without the UI context; the callback is switched back to
				// it before being invoked.
				await AsyncUtil.SynchronizationContextUI;
				answer(resultInfo, retServerNodes);
			}
		}


		/// <summary> Асинхронно запрашивает у вебСервера ближайший регион</summary>
		async static public Task GetNearestRegionIdAsync(Action<ResultInfo, string> answer)
		{
			(ResultInfo result, string region) = await GetNearestRegionIdAsync(ResourceGuard.App.NewContext("GetNearestRegionIdAsync")).ConfigureAwait(false);    //запрос на веб сервер

			if (answer != null)
			{
				// The callback runs on the UI context even if the request failed.
				await AsyncUtil.SynchronizationContextUI;
				answer(result, region);
			}
		}
	}
}
