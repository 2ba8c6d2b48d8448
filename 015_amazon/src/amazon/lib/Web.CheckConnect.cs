// Project code written from its caller, Web.StatEntryAndCheckConnect.cs checkConnect: the simple-request call it makes
// (MakeRequestAsyncInternal with WebRequestWrapParams), the check-connect address (API.CheckConnect)
// and the version it reports (AppVersion).
// Project code written from its callers: Web.DownloadAndRequestTry.cs SendRequestFileTry (SendRequestAsync, one raw send of
// a request whose answer is (exception, request, completedSynchronously), following redirects) and Web.SendUploadAndOnline.cs UploadFileTry /
// UploadFileTryAsync (SendUploadFileTry, the upload of args.contentFilePath with retries). Both go through
// the request queue (SendRequestInvoke -> WebRequestWrap.Async), which already does the HTTP work.
// It also holds amazon.lib.SNTP.SNTPClient:
// Project code written from its caller, Web.SendUploadAndOnline.cs TryUpdateClockOffset: the NTP server of the signed-in
// user (GetSNTPInfo), one SNTP (RFC 4330) query that yields the local clock offset (UpdateClockOffset),
// and the fallback that takes the offset from the product server's HTTP Date header (TryServerNowAsync).
// An offset is in seconds: true time = DateTime.UtcNow + offset (ralveto.Utils.LocalClockOffset).
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using ralveto;

namespace amazon.lib
{
	public partial class Web
	{
		public enum WebRequestType
		{
			Get,
			Post,
		}

		/// <summary>How MakeRequestAsyncInternal sends a request; Timeout is in seconds.</summary>
		public class WebRequestWrapParams
		{
			public WebRequestType RequestType { get; set; } = WebRequestType.Get;
			public int Timeout { get; set; }
			public string ContentType { get; set; }
			public byte[] ContentData { get; set; }
		}

		/// <summary>Addresses of the service calls made without the method table.</summary>
		static class API
		{
			/// <summary>Answers {"result":0,"data":{"environment":"production"},"message":"Success"} when the service is up.</summary>
			public static string CheckConnect => EvvirelDomain + methodPrefix + "check-connect";
		}

		/// <summary>The product version the service is told about.</summary>
		static string AppVersion => ralveto.Utils.ProductVerWeb;

		/// <summary>
		/// Sends one simple request (ralveto.WebRequestSimpleFactory, so a platform hook can take it
		/// over) and hands the finished request to answer; a POST carries ContentData.
		/// </summary>
		static void MakeRequestAsyncInternal(string url, WebRequestWrapParams prms, Action<IWebRequestSimpleWrap> answer)
		{
			var request = WebRequestSimpleFactory.New();
			request.Url = url;
			request.UserAgent = ralveto.Utils.UserAgent;
			if (prms.Timeout > 0)
				request.Timeout = prms.Timeout * 1000;
			if (prms.RequestType == WebRequestType.Post)
			{
				request.ContentType = prms.ContentType ?? "application/x-www-form-urlencoded";
				request.ContentData = prms.ContentData ?? Array.Empty<byte>();
			}
			request.RequestAsync(answer);
		}
	}
}

namespace amazon.lib
{
    public partial class Web
    {
        /// <summary>
        /// One send of the request described by args; the answer gets the exception (null on success),
        /// the finished request and whether it completed synchronously (never: it always runs queued).
        /// </summary>
        private static void SendRequestAsync(SendRequestAsyncArgs args, Action<Exception, IWebRequestWrap, bool> answer, Func<Uri, SendRequestAsyncArgs> onRedirectArgs = null)
        {
            SendRequestInvoke(args, (ex, r, completedSynchronously) =>
            {
                // A redirect the transport did not follow itself (its Location header in the response
                // metadata) is sent again with the arguments the caller builds for the new address.
                var code = r == null ? 0 : (int)r.ResponseStatusCode;
                var location = r?.ResponseMetadata?["Location"];
                if (onRedirectArgs != null && code >= 300 && code < 400 && !String.IsNullOrEmpty(location))
                {
                    var uri = new Uri(new Uri(args.requestString), location);
                    Log.Write("SendRequestAsync redirect {0} -> {1}", code, uri);
                    SendRequestAsync(onRedirectArgs(uri), answer, onRedirectArgs);
                    return;
                }
                answer?.Invoke(ex, r, completedSynchronously);
            });
        }

        /// <summary>
        /// Uploads args.contentFilePath to args.requestString. A failed pass is sent again until
        /// numAttemps sends were made (a negative numAttemps means the client-wide setting); the
        /// answer gets Ok or the translated error of the last pass, plus the last request.
        /// </summary>
        private static void SendUploadFileTry(SendRequestAsyncArgs args, Action<ResultInfo, IWebRequestWrap, bool> answer)
        {
            int nAttemps = args.numAttemps;
            if (nAttemps < 0)
                nAttemps = WebStorage.Client.settings.numAttemps;
            int attemp = 0;

            if (String.IsNullOrEmpty(args.contentFilePath) || !File.Exists(args.contentFilePath))
            {
                answer?.Invoke(new ResultInfo(Result.FileNotFound, args.contentFilePath), null, true);
                return;
            }

            Action sendRequest = null;
            sendRequest = () =>
            {
                attemp++;
                SendRequestAsync(args, (ex, r, completedSynchronously) =>
                {
                    if (ex != null)
                    {
                        Log.Write("SendUploadFileTry attempt {0}/{1} failed: {2}", attemp, nAttemps, ex.ToString());
                        // a user cancel is not retried
                        if (attemp < nAttemps && (r == null || r.Error != WebRequestWrapErrorEnum.UserCancel))
                        {
                            args.response_metadata?.Clear();
                            sendRequest.Invoke();
                            return;
                        }
                        answer?.Invoke(RevisionControl.ProcessAsyncExceptionInfo(ex), r, completedSynchronously);
                        return;
                    }
                    answer?.Invoke(ResultInfo.Ok, r, completedSynchronously);
                });
            };
            sendRequest.Invoke();
        }
    }
}

namespace amazon.lib.SNTP
{
    public static class SNTPClient
    {
        const int DefaultPort = 123;
        const int TimeoutMs = 5000;
        static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Host and port of the user's NTP server (vim.UserInfo.CurrentUser.ServerNtp); a port of 0
        /// means the standard 123. Null host when nobody is signed in or no NTP server is set.
        /// </summary>
        public static (string host, int port) GetSNTPInfo(bool log)
        {
            var ntp = vim.UserInfo.IsLogin ? vim.UserInfo.CurrentUser?.ServerNtp : null;
            var host = ntp?.host;
            var port = ntp == null || ntp.port <= 0 ? DefaultPort : ntp.port;
            if (log)
                Log.Write("SNTP server {0}:{1}", host, port);
            return (host, port);
        }

        /// <summary>
        /// Queries the user's NTP server in the background; the answer (success, offset in seconds)
        /// runs on the main thread.
        /// </summary>
        public static void UpdateClockOffset(Func<bool, double, Task> answer)
        {
            var (host, port) = GetSNTPInfo(true);
            Task.Run(() =>
            {
                bool res = false;
                double offset = 0;
                try
                {
                    if (!string.IsNullOrEmpty(host))
                    {
                        offset = Query(host, port);
                        res = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("SNTP query to {0}:{1} failed: {2}", host, port, ex.Message);
                }
                vim.MainThreadActions.Add(() => { answer?.Invoke(res, offset); });
            });
        }

        /// <summary>
        /// The clock offset taken from the Date header of the product server's ping reply
        /// (Web.EvvirelDomainPing); returns (success, server time UTC, offset in seconds).
        /// </summary>
        public static async Task<(bool, DateTime, double)> TryServerNowAsync()
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs * 2) })
                {
                    var sent = DateTime.UtcNow;
                    using (var resp = await client.GetAsync(Web.EvvirelDomainPing).ConfigureAwait(false))
                    {
                        var received = DateTime.UtcNow;
                        var date = resp.Headers.Date;
                        if (date == null)
                            return (false, DateTime.MinValue, 0);
                        var serverNow = date.Value.UtcDateTime;
                        // the header's time is taken as the middle of the round trip
                        var local = sent + TimeSpan.FromTicks((received - sent).Ticks / 2);
                        return (true, serverNow, (serverNow - local).TotalSeconds);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("ServerNow request failed: {0}", ex.Message);
                return (false, DateTime.MinValue, 0);
            }
        }

        /// <summary>One SNTP client request; returns ((T2 - T1) + (T3 - T4)) / 2 in seconds.</summary>
        static double Query(string host, int port)
        {
            var packet = new byte[48];
            packet[0] = 0x1B; // LI 0, version 3, mode 3 (client)
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = TimeoutMs;
                udp.Client.SendTimeout = TimeoutMs;
                udp.Connect(host, port);
                var t1 = DateTime.UtcNow;
                WriteTimestamp(packet, 40, t1);
                udp.Send(packet, packet.Length);
                System.Net.IPEndPoint remote = null;
                var reply = udp.Receive(ref remote);
                var t4 = DateTime.UtcNow;
                if (reply.Length < 48)
                    throw new Exception("SNTP reply too short: " + reply.Length);
                var t2 = ReadTimestamp(reply, 32);
                var t3 = ReadTimestamp(reply, 40);
                return ((t2 - t1).TotalSeconds + (t3 - t4).TotalSeconds) / 2.0;
            }
        }

        static DateTime ReadTimestamp(byte[] b, int at)
        {
            ulong sec = (ulong)b[at] << 24 | (ulong)b[at + 1] << 16 | (ulong)b[at + 2] << 8 | b[at + 3];
            ulong frac = (ulong)b[at + 4] << 24 | (ulong)b[at + 5] << 16 | (ulong)b[at + 6] << 8 | b[at + 7];
            return NtpEpoch.AddTicks((long)(sec * TimeSpan.TicksPerSecond + (frac * TimeSpan.TicksPerSecond >> 32)));
        }

        static void WriteTimestamp(byte[] b, int at, DateTime t)
        {
            var ticks = (ulong)(t - NtpEpoch).Ticks;
            ulong sec = ticks / TimeSpan.TicksPerSecond;
            ulong frac = ((ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            for (int i = 0; i < 4; i++)
            {
                b[at + 3 - i] = (byte)(sec >> (8 * i));
                b[at + 7 - i] = (byte)(frac >> (8 * i));
            }
        }
    }
}
