/*
 * Handles proxy setup, internet-connection probing and the building, signing and parsing of API
 * requests for the static Web class. A proxy change goes through setProxySettings, which installs
 * a WebProxy as the process default and in a new shared HttpClientHandler; checkConnectReset then
 * applies it and starts a new ping. checkConnectDo sends an async ping and queues its outcome on
 * vim.MainThreadActions, where it changes IsConnected, and the setter raises the connection
 * events. checkConnectState is a token shared by the ping, the ticker and the stop call, so
 * results from a stopped or superseded ping are dropped. Request builders fill path placeholders
 * from name/value pairs, sign the resolved URL with a fresh nonce, and add the rest as query or
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace amazon.lib
{
    public partial class Web
	{	
        /// <summary>
        /// Installs a new settings object instead of changing the current one. Host, port,
        /// credentials and BypassOnLocal are kept and only IsOn is cleared. When the shared
        /// delegate handles the answer, nothing is saved here. Otherwise the check is reset, which
        /// also takes the proxy out of use, and the settings are saved when the ping reports back.
        /// </summary>
        public static void TurnProxyOff(Action<Result> answer)
        {
            var current = ProxySettings;
            ProxySettings = new ralveto.Utils.ProxySetting()
            {
                host = current.host,
                port = current.port,
                UserName = current.UserName,
                Password = current.Password,
                BypassOnLocal = current.BypassOnLocal,
                IsOn = false
            };
            if (IsNotDorviLin && sharedOnlineProxyDelegate != null)
            {
                sharedOnlineProxyDelegate.Invoke(answer);
                return;
            }
            // The action reads LastConnected when it runs, so the answer reflects whatever
            // IsConnected holds at that moment. It is saved whatever that value is.
            checkConnectReset(() =>
            {
                saveProxySettings();
                answer?.Invoke(LastConnected ? Result.OK : Result.NO_INTERNET_CONNECTION);
            });
        }

        /// <summary>
        /// Validates, applies and checks the current proxy settings. Unlike TurnProxyOff, it saves
        /// them only when the connection is up afterwards.
        /// </summary>
        public static void ApplyChangesAndCheck(Action<Result> answer)
        {
            if (ProxySettings.IsValid && ProxySettings.IsOn)
            {
                try
                {
                    // The object is discarded. Only the constructor's exception matters here: it
                    // rejects a bad host or port before anything is applied.
                    new System.Net.WebProxy(ProxySettings.host, ProxySettings.port);
                }
                catch (Exception ex)
                {
                    Log.WriteError("ApplyChangesAndCheck", ex);
                    var res = Result.INVALID_PROXY_SETTINGS;
                    if (answer != null)
                    {
                        // The failure answer is queued rather than invoked directly. It has its
                        // own try/catch, so a throwing callback is logged instead of breaking the
                        // queue.
                        vim.MainThreadActions.Add(() =>
                        {
                            try
                            {
                                answer.Invoke(res);
                            }
                            catch (Exception answerEx)
                            {
                                Log.WriteError("ApplyChangesAndCheck.answer", answerEx);
                            }
                        });
                    }
                    return;
                }
            }
            if (IsNotDorviLin && sharedOnlineProxyDelegate != null)
            {
                sharedOnlineProxyDelegate.Invoke(answer);
                return;
            }
            checkConnectReset(() =>
            {
                if (LastConnected)
                {
                    saveProxySettings();
                }
                answer?.Invoke(LastConnected ? Result.OK : Result.NO_INTERNET_CONNECTION);
            });
        }

        /// <summary>
        /// The storage is chosen by vim.HostApp.IsRuntimePcOrUnity: either GlobalConfig or the
        /// injected WriteProxySettingFunc. Errors are logged and swallowed, so callers never see a
        /// failed save.
        /// </summary>
        private static void saveProxySettings()
        {
            try
            {
                if (vim.HostApp.IsRuntimePcOrUnity)
                {
                    ralveto.Utils.GlobalConfig.SaveProxySettings(proxySettings);
                }
                else
                {
                    WriteProxySettingFunc(proxySettings);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("saveProxySettings", ex);
            }
        }

        private static void readProxySettings()
        {
            // Uses the same backend choice as saveProxySettings, so settings are read from where
            // they were written.
            ProxySettings = vim.HostApp.IsRuntimePcOrUnity ? ralveto.Utils.GlobalConfig.GetProxySettings() : ReadProxySettingFunc();
        }

        /// <summary>
        /// Runs under proxyLock, so concurrent resets cannot interleave the default-proxy and
        /// handler swaps. It returns without changes in three cases: the resolved proxy URI equals
        /// the one already applied, building the proxy throws, or the proxy is off and none was
        /// applied (proxyUri null). The comparison covers only the resolved URI, not the
        /// credentials.
        /// </summary>
        private static void setProxySettings()
        {
            lock (proxyLock)
            {
                Uri newProxyUri = null;
                System.Net.WebProxy proxy = null;
                if (ProxySettings.IsValid && ProxySettings.IsOn)
                {
                    try
                    {
                        var pingUri = new Uri(EvvirelDomainPing);
                        proxy = new System.Net.WebProxy(ProxySettings.host, ProxySettings.port);
                        // An empty user name falls back to the process default credentials.
                        // Otherwise an explicit NetworkCredential is built from the stored name
                        // and password.
                        if (string.IsNullOrEmpty(ProxySettings.UserName))
                        {
                            proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        }
                        else
                        {
                            proxy.Credentials = new System.Net.NetworkCredential(ProxySettings.UserName, ProxySettings.Password);
                        }
                        // Resolves the address this proxy would use for the ping domain. This
                        // value is compared with the last applied one and logged.
                        newProxyUri = proxy.GetProxy(pingUri);
                        if (proxyUri != null && newProxyUri == proxyUri)
                            return;
                    }
                    catch (Exception ex)
                    {
                        // A failure to build the proxy is logged, and the previously installed
                        // proxy stays in place.
                        Log.Write(ex.ToString());
                        return;
                    }
                }
                else if (proxyUri == null)
                {
                    return;
                }

                try
                {
                    if (proxy != null)
                    {
                        // The same proxy goes both to the WebRequest default and into a new shared
                        // HttpClientHandler, so both request paths use it.
                        System.Net.WebRequest.DefaultWebProxy = proxy;
                        var handler = new System.Net.Http.HttpClientHandler();
                        handler.Proxy = proxy;
                        ralveto.Web.SharedHttpClientHandler = handler;
                        Log.Write("Web.proxy : {0}", (object)newProxyUri);
                    }
                    else
                    {
                        // Clearing installs a WebProxy with no address and a handler with no proxy
                        // set. proxyUri becomes null, so a later call with the proxy off returns
                        // early.
                        System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy();
                        ralveto.Web.SharedHttpClientHandler = new System.Net.Http.HttpClientHandler();
                        Log.Write("Web.no proxy");
                    }
                    // Records what is now applied. It is only updated when the swap above did not
                    // throw.
                    proxyUri = newProxyUri;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
        }

        /// <summary>
        /// OnConnectionLost, OnConnectionEstablished and OnConnectionChanged are raised from
        /// connectionLost and connectionEstablished. OnIsConnectedChanged fires on every change of
        /// IsConnected with the old and new value.
        /// </summary>
        public static event Action OnConnectionLost;
        public static event Action OnConnectionEstablished;
        public static event Action<bool> OnConnectionChanged;
        public static event Action<bool?, bool?> OnIsConnectedChanged;
        public static event Action OnNotifierRoomLost;
        public static event Action OnNotifierRoomEstablished;

        /// <summary>
        /// Invokes the multicast delegate inside a try/catch. If one subscriber throws, the
        /// subscribers after it are not called, and the exception is only logged.
        /// </summary>
        internal static void OpNotifierRoomLost()
        {
            if (OnNotifierRoomLost != null)
            {
                try
                {
                    OnNotifierRoomLost.Invoke();
                }
                catch (Exception ex)
                {
                    Log.WriteError("OpNotifierRoomLost", ex);
                }
            }
        }

        internal static void OpNotifierRoomEstablished()
        {
            if (OnNotifierRoomEstablished != null)
            {
                try
                {
                    OnNotifierRoomEstablished.Invoke();
                }
                catch (Exception ex)
                {
                    Log.WriteError("OpNotifierRoomEstablished", ex);
                }
            }
        }

        /// <summary>
        /// Treats the unknown state (null) as not connected.
        /// </summary>
        public static bool LastConnected => IsConnected ?? false;

        /// <summary>
        /// Holds three states: null is not yet known, true is online, false is offline. The setter
        /// is private; it changes only from within this class and ignores a repeated value.
        /// </summary>
        public static bool? IsConnected
        {
            get { return _IsConnected; }
            private set
            {
                if (_IsConnected == value)
                    return;

                // The first result after start, null to false, raises no connectionLost because
                // there was no connection to lose. OnIsConnectedChanged and the log still see it.
                var doEvent = true;
                if (value == false && _IsConnected == null)
                {
                    doEvent = false;
                }

                var prev = _IsConnected;
                _IsConnected = value;

                if (doEvent)
                {
                    // Any change to true calls connectionEstablished. Every other raised change
                    // calls connectionLost, including true to false and a change back to null.
                    if (_IsConnected == true)
                        connectionEstablished();
                    else
                        connectionLost();
                }
                Log.Write($"Web.OnIsConnectedChanged {prev} -> {value}");
                try
                {
                    OnIsConnectedChanged?.Invoke(prev, value);
                }
                catch (Exception ex)
                {
                    Log.WriteError("IsConnected.set", ex);
                }
            }
        }

        /// <summary>
        /// Returns at once when the state is known or the token is already cancelled. Otherwise it
        /// polls every 100 ms for up to 150 rounds, about 15 seconds. It returns null if no result
        /// arrives or cancellation ends the wait early.
        /// </summary>
        public static async ValueTask<bool?> IsConnectedAsync(CancellationToken token)
        {
            if (_IsConnected != null || token.IsCancellationRequested)
            {
                return _IsConnected;
            }

            for (int i = 0; i < 150; i++)
            {
                try
                {
                    // Task.Delay throws when the token is cancelled; the catch turns that into the
                    // end of the wait.
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
                if (_IsConnected != null)
                {
                    break;
                }
            }
            return _IsConnected;
        }

        /// <summary>
        /// Clears cached project info, updates the clock offset, asks for a ticket check when
        /// IsInsideDorviLin, and notifies AccountManager, all before raising events. Only the event
        /// invocations are inside the try, so an exception from the earlier calls reaches the
        /// IsConnected setter.
        /// </summary>
        static void connectionEstablished()
        {
            ClouderProject.ClearProjectInfoCache();
            TryUpdateClockOffset();
            if (IsInsideDorviLin)
            {
                RevisionControl.RequestCheckTicket();
            }
            AccountManager.OnConnectionEstablished();
            try
            {
                OnConnectionEstablished?.Invoke();
                OnConnectionChanged?.Invoke(true);
            }
            catch (Exception ex)
            {
                Log.WriteError("connectionEstablished", ex);
            }
        }

        static void connectionLost()
        {
            try
            {
                OnConnectionLost?.Invoke();
                OnConnectionChanged?.Invoke(false);
            }
            catch (Exception ex)
            {
                Log.WriteError("connectionLost", ex);
            }
        }

        //-------------------------------------------------------------------------

        public delegate bool CheckConnectUpdateDelegate();

        /// <summary>
        /// A fresh object matches no ping's captured token, so pending results are dropped. While
        /// it stays in checkConnectState, checkConnectUpdate returns early, until checkConnectReset
        /// or checkConnectDo replaces it.
        /// </summary>
        public static void CheckConnectUpdateStop()
        {
            // исключаем вызовы callback'ов сообщений об успехах/ошибках проверок
            checkConnectState = new object();
        }


        /// <summary>
        /// Ignored until CheckConnectStart has run. Calls in the same Environment.TickCount value
        /// are collapsed into one under checkConnectForceLock.
        /// </summary>
        public static void CheckConnectForceUpdate()
        {
            if (!checkConnectStarted) return;
            lock (checkConnectForceLock)
            {
                var ctime = System.Environment.TickCount;
                if (checkConnectForceTick == ctime)
                    return;
                checkConnectForceTick = ctime;
            }
            vim.MainThreadActions.Add(() =>
            {
                if (IsNotDorviLin)
                {
                    sharedOnlineForceUpdateDelegate?.Invoke();
                }
                else
                {
                    // DateTime.MinValue makes the elapsed time in checkConnectUpdate huge, so the
                    // next ticker pass pings unless a check is in flight. The timeout also goes
                    // back to its default.
                    checkConnectLastCheck = DateTime.MinValue;
                    checkConnectTimeout = DefaultCheckConnectionTimeoutInSeconds;
                }
            });
        }

        /// <summary>
        /// Called on each ticker pass. Returns while a ping is in flight or checks are stopped,
        /// since checkConnectState is then non-null.
        /// </summary>
        private static void checkConnectUpdate()
        {
            if (checkConnectState != null) return;
            var res = true;

            if (checkConnectUpdateDelegate != null)
            {
                res = checkConnectUpdateDelegate();
            }

            // A false from checkConnectUpdateDelegate skips this pass. Resetting the last-check
            // time makes the ping run on the first pass the delegate allows.
            if (res == false)
            {
                checkConnectLastCheck = DateTime.MinValue;
                return;
            }

            var nb = Notifier.NetworkBaseClient.Instance;
            // A connected notifier client counts as proof of connectivity, so no ping is sent. The
            // last-check reset makes a ping follow immediately once the notifier drops.
            if (nb != null && nb.IsConnected)
            {
                checkConnectLastCheck = DateTime.MinValue;
                return;
            }

            // если соединение установлено - обновляем не чаще 15 секунд
            // Сразу после обрыва интернета можно долго ждать, IsConnected == false поэтому все же проверяем подключение почти сразу
            var ctime = DateTime.Now;
            // Example: with checkConnectTimeout at 15 and the last failed check at 10:00:00, a
            // pass at 10:00:16 sees 16 > 15 and pings.
            if ((ctime - checkConnectLastCheck).TotalSeconds > checkConnectTimeout)
            {
                checkConnectDo();
            }
        }

        /// <summary>
        /// Marks a known state as offline, which raises connectionLost if it was true, but leaves
        /// null as null so startup stays unknown. The proxy is applied before the ping is sent, so
        /// the ping is sent after the new proxy is installed.
        /// </summary>
        private static void checkConnectReset(Action ended = null)
        {
            if (IsConnected != null)
            {
                IsConnected = false;
            }
            checkConnectTimeout = DefaultCheckConnectionTimeoutInSeconds;
            setProxySettings();
            checkConnectDo(ended);
        }

        private static void checkConnectDo(Action ended = null)
        {
            // The new token supersedes any earlier ping. Its result will fail the s ==
            // checkConnectState test in callback.
            var s = checkConnectState = new Object();
            var r = ralveto.WebRequestSimpleFactory.New();
            r.Url = EvvirelDomainPing;
            // A first check, with the state unknown, waits 20 s before timing out; later checks
            // wait 10 s.
            r.Timeout = IsConnected == null ? 20000 : 10000;
            r.KeepAlive = false;
            r.UserAgent = ralveto.Utils.UserAgent;
            r.RequestAsync(resp =>
            {
                // Runs act only if this ping is still current. Clearing the token to null lets
                // checkConnectUpdate run its ticker checks again.
                void callback(Action act)
                {
                    // gцелевой был вызван checkConnectReset
                    if (s != checkConnectState) return;
                    checkConnectState = null;
                    vim.MainThreadActions.Add(act);
                }

                // With an ended action, the response content is not examined. If IsConnected is
                // still null, the check restarts without ended. Otherwise ended is queued once
                // through callback.
                if (ended != null)
                {
                    if (IsConnected == null)
                    {
                        callback(() => checkConnectReset());
                        return;
                    }
                    // повторный вызов из завершения checkConnectDo(ended), когда IsConected != null
                    // в этот момент почему вызываем по второму кругу нажде не понятно, но перенос из async в main thread может меняет смысл мы этот нюанс сохраняем
                    var e = ended; ended = null;
                    callback(e);
                    return;
                }

                // The simple request records any failure, a non-2xx answer included, in ExceptionMessage; it keeps no code or type.
                var suc = string.IsNullOrEmpty(resp.ExceptionMessage);
                try
                {
                    // Turns the simple response into a Response with code 200 or 0 so
                    // ParseInternetCheckResponse can judge it. The raw response is disposed after
                    // its data has been copied.
                    Response respFwd = new Response()
                    {
                        HttpCode = suc ? 200 : 0,
                        ContentType = null,
                        Content = resp.ResponceData
                    };

                    (resp as IDisposable)?.Dispose();

                    // Any exception during wrapping or parsing is swallowed by dropIgnore, and the
                    // ping then counts as failed.
                    suc = ParseInternetCheckResponse(respFwd);

                    if (suc)
                    {
                        callback(() => { IsConnected = true; });
                        return;
                    }
                }
                catch(Exception exc)
                {
                    exc.dropIgnore();
                }

                // если IsConnected == null проверку повторяем, чтобы не тормозить стартовый GetProjects запрос
                // не понятно зачем такая задержка перед вторым вызовом, но мы делаем так чтобы отследить момент перехода в main thread
                // учитывая необходимость check'а IsConnected == null проверку делаем в этом же потоке
                var timeout = IsConnected == null ? 0 : checkConnectTimeout;
                vim.MainThreadActions.Add(() =>
                {
                    // This path does not go through callback: it neither tests nor clears the
                    // token, and the new checkConnectDo installs its own.
                    if (timeout == 0)
                    {
                        // при первом неудачном подключении увеличеваем таймаут для повтоных проверок
                        // в остальных случаях пробуем каждые 15 секунд
                        if (IsConnected == null)
                        {
                            // Example: 15 doubles to 30 and is then raised to 60. From 60 or more,
                            // doubling gives 120 and so on.
                            checkConnectTimeout *= 2;
                            checkConnectTimeout = Math.Max(checkConnectTimeout, 60);
                        }
                        else
                        {
                            checkConnectTimeout = 15;
                        }
                        // A null-to-false change raises no connectionLost. The ping is retried at
                        // once instead of waiting for the ticker.
                        IsConnected = false;
                        checkConnectDo();
                        return;
                    }
                    // Goes through callback so a stopped or superseded check does not change the
                    // state; the ticker pings again once the timeout has passed.
                    callback(() =>
                    {
                        IsConnected = false;
                        checkConnectLastCheck = DateTime.Now;
                    });
                });
            });
        }

        /// <summary>
        /// Runs once; later calls return immediately. The mirror flag is stored in every case. The
        /// ticker, the settings read and the first check happen only when IsInsideDorviLin.
        /// Settings are read before the reset, so setProxySettings applies the saved proxy.
        /// </summary>
        public static void CheckConnectStart(bool? shareOnlineMirror = null)
        {
            if (checkConnectStarted) return;
            checkConnectStarted = true;
            ShareOnlineMirror = shareOnlineMirror;
            if (IsInsideDorviLin)
            {
                vim.MainThreadActions.AddTicker(checkConnectUpdate);
                readProxySettings();
                checkConnectReset();
            }
        }
		
        //-------------------------------------------------------------------------
		
		public static string DeviceId
		{
			get
			{
				// Read from GlobalConfig on every access; nothing is cached here.
				return ralveto.Utils.GlobalConfig.DeviceId;
			}
		}

        //-------------------------------------------------------------------------
        /// <summary>
        /// convert some specific chars to url-like string 
        /// IndexOfAny used for search
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetMaskedString(string str)
		{
            // When null, empty or free of reserved characters, the input instance is returned
            // unchanged without building a new string.
            int i = 0;
			if (string.IsNullOrEmpty(str)) return str;
			if (str.IndexOfAny(reserverChars, 0) < 0) return str;
			
            var sb = new StringBuilder();
            int last_i = 0;
            int length = str.Length;
            // Each reserved character at index k of reserverChars is replaced with reserverStr[k],
            // so the two arrays must stay aligned. Example: for "aXb" with X reserved at k, the
            // output is "a", then reserverStr[k], then the tail "b".
            while (i < length)
            {
                // find char
                i = str.IndexOfAny(reserverChars, i);

                // no char found
                if (i < 0) 
                    break;

                //append chunk of string without special chars
                var chunkLength = i - last_i;
                if (chunkLength > 0) 
                    sb.Append(str, last_i, chunkLength);

                // append specific str
                var specific_ch = str[i];
                var specific_i = Array.IndexOf(reserverChars, specific_ch);
                sb.Append(reserverStr[specific_i]);
                i++;
                // last_i marks where the next plain chunk starts. If the last character is
                // reserved, i reaches length and the tail is empty.
                last_i = i;
            }

            // append tail - string without special chars
            var tailLength = length - last_i;
            if (tailLength > 0)
                sb.Append(str, last_i, tailLength);

            return sb.ToString();
		}

        /// <summary>
        /// Builds a per-request signature and returns the nonce used for it. The user part comes
        /// from the current ticket, or stays empty without one. The method part starts at the
        /// domain's last character, so that character is included.
        /// </summary>
        private static string getSignature(string str, string domain, out string nonce)
        {
            nonce = "";
            string user = "";
            if (vim.UserInfo.CurrentTicket != null)
            {
                ralveto.Utils.ExtractUserNameAndToken(vim.UserInfo.CurrentTicket.Value, out _, out user, out _);
            }           
            var method = str.Substring(domain.Length - 1);
            using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
            byte[] bytes = new byte[64];
            // Fills 64 random bytes at a time and keeps only ASCII letters and digits until 16 are
            // collected. The nonce is always 16 alphanumeric characters.
            while (nonce.Length < 16)
            {
                rng.GetBytes(bytes);
                foreach (var b in bytes)
                {
                    char ch = (char)b;
                    if (ch >= 128)
                        continue;
                    if (char.IsLetter(ch) || char.IsNumber(ch))
                    {
                        nonce += ch;
                        if (nonce.Length == 16)
                            break;
                    }
                }
            }

            // Hashes nonce + user + method + DeviceId with SHA-1 into 40 lowercase hex characters.
            // It appends the nonce, hashes again, and keeps the first 32 hex characters as the
            // signature.
            var str2 = nonce + user + method + DeviceId;
            var sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            try
            {
                var sb = new System.Text.StringBuilder();
                var m = sha1.ComputeHash(ralveto.Utils.EncodingUTF8.GetBytes(str2));
                foreach (var b in m)
                {
                    sb.Append(b.ToString("x2"));
                }
                sb.Append(nonce);
                m = sha1.ComputeHash(ralveto.Utils.EncodingUTF8.GetBytes(sb.ToString()));
                sb.Clear();
                foreach (var b in m)
                {
                    sb.Append(b.ToString("x2"));
                }
                str2 = sb.ToString().Substring(0, 32);
                return str2;
            }
            finally
            {
                sha1?.Dispose();
            }
        }
        
        /// <summary>
        /// prms holds flat name/value pairs; an odd count makes prms[i + 1] go out of range.
        /// "ticket" pairs are dropped except for userAuthByTicket and userAuthAndRedirect.
        /// </summary>
        private static void AppendParams(System.Text.StringBuilder sb, Methods method, bool bMaskChars = true, string firstChar = "", params string[] prms)
        {
            bool isUserAuthTicket = method == Methods.userAuthByTicket || method == Methods.userAuthAndRedirect;
            var first = true;
            for (int i = 0; i < prms.Length; i += 2)
            {
                if (!isUserAuthTicket && (prms[i] == "ticket"))
                    continue;

                // The first written pair gets firstChar and later ones get "&". Example: firstChar
                // "?" and pairs a,1,b,2 give "?a=1&b=2". A skipped first pair passes firstChar on
                // to the next one.
                sb.AppendFormat("{2}{0}={1}", prms[i], bMaskChars ? GetMaskedString(prms[i + 1]) : prms[i + 1], first ? firstChar : "&");
                first = false;
            }
        }

        /// <summary>
        /// Substitutes path placeholders found in the endpoint suffix with matching pair values.
        /// Consumed pairs are removed and the rest returned; null input returns null. Replace works
        /// on the whole builder, domain included.
        /// </summary>
        private static string[] convertParams(StringBuilder sb, string suffix, IReadOnlyList<string> prms)
        {
            if (prms != null)
            {
                var nparams = new List<string>(prms.Count); 
                bool has_pid = suffix.Contains("<pid>");
                bool has_puid = suffix.Contains("<puid>");
                bool has_mid = suffix.Contains("<mid>");
                bool has_sid = suffix.Contains("<sid>");
                bool has_uid = suffix.Contains("<uid>");
                bool has_vpid = suffix.Contains("<vpid>");
                bool has_lid = suffix.Contains("<lid>");
                bool has_platform = suffix.Contains("<platform>");
                bool has_secret = suffix.Contains("<secret>");
                // Example: suffix "x/<pid>" with PROJECT_ID_TAG,"42","a","b" turns the path into
                // "x/42" and returns ["a","b"].
                for (int i = 0; i < prms.Count; i += 2)
                {
                    if (prms[i] == PROJECT_ID_TAG && has_pid)
                    {
                        sb.Replace("<pid>", prms[i + 1]);
                    }
                    else if (prms[i] == PROJECT_UUID_TAG && has_puid)
                    {
                        sb.Replace("<puid>", prms[i + 1]);
                    }
                    else if (prms[i] == MARKER_ID_TAG && has_mid)
                    {
                        sb.Replace("<mid>", prms[i + 1]);
                    }
                    else if (prms[i] == SCREENSHOT_ID_TAG && has_sid)
                    {
                        sb.Replace("<sid>", prms[i + 1]);
                    }
                    else if (prms[i] == USER_ID_TAG && has_uid)
                    {
                        sb.Replace("<uid>", prms[i + 1]);
                    }
                    else if (prms[i] == VIEWPOINT_ID_TAG && has_vpid)
                    {
                        sb.Replace("<vpid>", prms[i + 1]);
                    }
                    else if (prms[i] == LICENSE_ID_TAG && has_lid)
                    {
                        sb.Replace("<lid>", prms[i + 1]);
                    }
                    else if (prms[i] == "platform" && has_platform)
                    {
                        sb.Replace("<platform>", prms[i + 1]);
                    }
                    else if (prms[i] == "ticket")
                    {
                        // A "ticket" pair is always consumed here, even without a <ticket>
                        // placeholder, in which case Replace changes nothing.
                        sb.Replace("<ticket>", prms[i + 1]);
                    }
                    else if (prms[i] == "secret" && has_secret)
                    {
                        sb.Replace("<secret>", prms[i + 1]);
                    }
                    else
                    {
                        nparams.Add(prms[i]);
                        nparams.Add(prms[i + 1]);
                    }
                }
                return nparams.ToArray();
            }
            return null;
        }

        private static string[] addIdParams(string[] prms, params string[] id_prms)
        {
            // A null array is treated as empty. The id pairs always go after the existing pairs.
            var list = prms == null ? new List<string>() : new List<string>(prms);
            list.AddRange(id_prms);
            return list.ToArray();
        }

        /// <summary>
        /// Placeholders are filled before signing, so the signature covers the resolved path but
        /// not the query. Signature, nonce and device id go into the query (device_id) or, when
        /// metadata is given, into its headers (device-id).
        /// </summary>
        internal static string MakeRequestString(Methods method, bool maskChars, NameValueCollection metadata = null, params string[] prms)
        {
            string domain = EvvirelDomain;
            string addr = MakeMethodString(method);
            StringBuilder sb = new StringBuilder(domain + addr);
            prms = convertParams(sb, addr, prms);
            var addr_signature = getSignature(sb.ToString(), domain, out var nonce);
            if (metadata == null)
            {
                prms = addIdParams(prms,
                    SIGNATURE_TAG, addr_signature,
                    "nonce", nonce,
                    "device_id", DeviceId);
            }
            else
            {
                metadata.Add(SIGNATURE_TAG, addr_signature);
                metadata.Add("nonce", nonce);
                metadata.Add("device-id", DeviceId);
            }
            AppendParams(sb, method, maskChars, "?", prms);
            // For methods ordered at or below login2fa, and for userAuth2faOneTime, only domain
            // and path are logged, leaving out the query. The full string is still returned.
            var request_str = method is <= Methods.login2fa or Methods.userAuth2faOneTime ? (domain + addr) : sb.ToString();
            Log.Write("Request {0}, url: {1}", method.ToString(), trimSignature(request_str));
            return sb.ToString();
        }

        /// <summary>
        /// Same signing as MakeRequestString, but pairs left after placeholder substitution are not
        /// put into the URL. Signature and nonce are added in the order shown; device_id only when
        /// DeviceId is non-empty.
        /// </summary>
        internal static string MakeRequestStringPOST(Methods method, NameValueCollection metadata, params string[] prms)
        {
            string domain = EvvirelDomain;
            string addr = MakeMethodString(method);
            var reqStr = domain + addr;
            StringBuilder sb = new StringBuilder(reqStr);
            prms = convertParams(sb, addr, prms);
            var addr_signature = getSignature(sb.ToString(), domain, out var nonce);
            if (metadata == null)
            {
                sb.AppendFormat("?signature={0}", addr_signature);
                if (!string.IsNullOrEmpty(nonce))
                    sb.AppendFormat("&nonce={0}", nonce);
                if (!string.IsNullOrEmpty(DeviceId))
                    sb.AppendFormat("&device_id={0}", DeviceId);
            }
            else
            {
                metadata.Add(SIGNATURE_TAG, addr_signature);
                metadata.Add("nonce", nonce);
                metadata.Add("device-id", DeviceId);
            }
            reqStr = sb.ToString();
            Log.Write("Request {0}, url: {1}", method.ToString(), trimSignature(reqStr));
            return reqStr;
        }

        /// <summary>
        /// Builds a body such as "a=1&amp;b=2", with no leading character and masked values.
        /// Project, marker and license ids and platform are left out. Null prms yields an empty
        /// string.
        /// </summary>
        internal static string MakeContentString(Methods method, params string[] prms)
        {
            StringBuilder sb = new StringBuilder();
            if (prms != null)
            {
                var nparams = new List<string>(prms.Length);
                for (int i = 0; i < prms.Length; i += 2)
                {
                    if (prms[i] != PROJECT_ID_TAG && prms[i] != MARKER_ID_TAG && 
                        prms[i] != LICENSE_ID_TAG && prms[i] != "platform")
                    {
                        nparams.Add(prms[i]);
                        nparams.Add(prms[i + 1]);
                    }
                }
                AppendParams(sb, method, true, "", nparams.ToArray());
            }
            else
            {
                AppendParams(sb, method);
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Cuts the URL at the first of these query markers, checked in the order shown. A marker
        /// at position 0 is not cut.
        /// </summary>
        public static string clampForShowRequest(string request)
        {
            if (string.IsNullOrEmpty(request)) return request;
            var pos0 = request.IndexOf("?X-Amz-");
            if (pos0 > 0)
                return request.Substring(0, pos0);
            pos0 = request.IndexOf("?AWSAccessKeyId=");
            if (pos0 > 0)
                return request.Substring(0, pos0);
            pos0 = request.IndexOf("?Expires=");
            if (pos0 > 0)
                return request.Substring(0, pos0);
            return request;
        }

        /// <summary>
        /// Drops everything from SIGNATURE_TAG on. Any result still containing "login" is replaced
        /// by just "login".
        /// </summary>
        public static string trimSignature(string requestString)
        {
            var result = requestString;
            var tagPos = requestString.IndexOf(SIGNATURE_TAG);
            if (tagPos > 0)
                result = requestString.Substring(0, tagPos);
            tagPos = result.IndexOf("login");
            if (tagPos >= 0)
                result = "login";
            return result;
        }

        /// <summary>
        /// With no content type, tries to unwrap an envelope holding contentType and response. If
        /// that fails, both keep their values, and a null or empty type ends in the default case.
        /// </summary>
        internal static LitJson.JsonData ParseServerRespond(string requestString, string contentType, string responseFromServer, out ResultInfo resInfo, bool checkTicket, bool muteErrorMessage = false)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                try
                {
                    LitJson.JsonData root = LitJson.JsonMapper.ToObject(responseFromServer);
                    contentType = (string)root["contentType"];
                    responseFromServer = (string)root["response"];
                }
                catch
                { }
            }
            try
            {
                switch (contentType)
                {
                    case "application/xml":
                        {
                            resInfo = new ResultInfo(Result.WRONG_RESPONSE_FROM_SERVER, "Server response '" + responseFromServer + "'");
                            return null;
                        }
                    case "application/json":
                        try
                        {
                            LitJson.JsonData root = LitJson.JsonMapper.ToObject(responseFromServer);
                            LitJson.JsonData data;
                            // data is null when the field is absent. A failed request still
                            // returns it, so any error payload reaches the caller.
                            bool getData = root.TryGetValue("data", out data);

                            resInfo = ResultInfo.Ok;
                            int apiResult = (int)root["result"];
                            resInfo.res = convertResult(apiResult, requestString, out var isTicketCheckRequired);
                            if (!resInfo.IsSucceeded)
                            {
                                try
                                {
                                    // The single & evaluates both sides. With a login, CheckTicket
                                    // may downgrade the result, and a ticket check is queued
                                    // whether or not isTicketCheckRequired.
                                    if (resInfo.res == Result.UserTicketIsInvalid & checkTicket && vim.UserInfo.IsLogin)
                                    {
                                        if (isTicketCheckRequired)
                                        {
                                            var checkTicketResult = CheckTicket(vim.UserInfo.CurrentTicket.Value);
                                            if (checkTicketResult != Result.OK)
                                                resInfo.res = checkTicketResult;
                                        }
                                        vim.MainThreadActions.Add(() => RevisionControl.RequestCheckTicket());
                                    }
                                    if (resInfo.res == Result.PROJECT_ACCESS_WAS_UPDATED)
                                    {
                                        vim.MainThreadActions.Add(() =>
                                        {
                                            if (vim.UserInfo.IsLogin && vim.UserInfo.Project != null && Notifier.NetworkBaseClient.Instance != null)
                                            {
                                                Notifier.NetworkBaseClient.Instance.PostOnProject_OperationUpdateAccess();
                                            }
                                        });
                                    }
                                    string message;
                                    if (root.TryGetValue("message", out message))
                                        resInfo.info = message;
                                    else
                                        resInfo.info = "Unknown error";
                                    // muteErrorMessage only silences this log line; the result
                                    // info is still filled in.
                                    if (!muteErrorMessage)
                                    {
                                        Log.Write($"FAILED request {trimSignature(requestString)} ApiResult: {apiResult}, Result: {resInfo}");
                                    }
                                }
                                catch { }
                                return data;
                            }

                            // root.Count == 1 means that respond with result and data, if root.Count > 1 then message in respond. (see how GetResponseStream() works)
                            if (root.Count == 1)
                            {
                                return null;
                            }
                            return data;
                        }
                        catch (LitJson.JsonException e0)
                        {
                            // A JsonException falls through to the break and the final return
                            // null. Other exceptions reach the outer catch with the same result
                            // code.
                            resInfo = new ResultInfo(Result.ERROR_PARSING_SERVER_RESPONSE,
                                                "Error while parsing server response '" +
                                                responseFromServer + "'. Message: " + e0.Message, e0);
                        }
                        break;
                    case "text/html":
                        {
                            resInfo = new ResultInfo(Result.WRONG_RESPONSE_FROM_SERVER, "Server response '" + responseFromServer + "'");
                            return null;
                        }
                    default:
                        {
                            resInfo = new ResultInfo(Result.WRONG_RESPONSE_FROM_SERVER, "unknown contentType : " + contentType);
                            return null;
                        }
                }
            }
            catch (Exception e)
            {
                resInfo = new ResultInfo(Result.ERROR_PARSING_SERVER_RESPONSE,
                                                        "Error while parsing server response '" +
                                                        responseFromServer + "'. Message: " + e.Message, e);
                return null;
            }
            return null;
        }
        
        /// <summary>
        /// Accepts a ticket only when it parses and gives a non-empty name. Everything else returns
        /// UserTicketIsInvalid.
        /// </summary>
        internal static Result CheckTicket(string ticketString)
        {
            if (!vim.UserInfo.ExtractUserNameAndToken(ticketString, out string login, out string name, out _, out _,
                out _, out _, out _, out _))
            {
                return Result.UserTicketIsInvalid;
            }

            return string.IsNullOrEmpty(name) ? Result.UserTicketIsInvalid : Result.OK;
        }

        internal static (ResultInfo resInfo, ResultJson? data) ParseServerRespond(IWebRequestWrap wrap, bool checkTicket)
        {            
            // Reads URL, response type and body from the wrapper and leaves checkDataType at its
            // default of true.
            return ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, checkTicket);
        }

        /// <summary>
        /// The System.Text.Json variant: the envelope is unwrapped the same way. It returns the
        /// result info and, when present, the data as ResultJson, which takes ownership of the
        /// parsed document.
        /// </summary>
        internal static (ResultInfo resInfo, ResultJson? data) ParseServerRespond(string requestString, string contentType, string responseFromServer, bool checkTicket, bool checkDataType = true)
        {
            ResultInfo resInfo = ResultInfo.Ok;

            if (string.IsNullOrEmpty(contentType))
            {
                try
                {
                    using var envelope = System.Text.Json.JsonDocument.Parse(responseFromServer);
                    var envelopeRoot = envelope.RootElement;
                    contentType = envelopeRoot.GetProperty("contentType").GetString();
                    responseFromServer = envelopeRoot.GetProperty("response").GetString();
                }
                catch
                { }
            }

            switch (contentType)
            {
                case "application/xml":
                    {
                        resInfo = new ResultInfo(Result.WRONG_RESPONSE_FROM_SERVER, "Server response '" + responseFromServer + "'");
                        return (resInfo, null);
                    }
                case "application/json":
                    try
                    {
                        var doc = System.Text.Json.JsonDocument.Parse(responseFromServer);
                        var root = doc.RootElement;

                        ResultJson? data = null;

                        // A missing or non-integer result field throws. The catch below reports
                        // that as ERROR_PARSING_SERVER_RESPONSE.
                        int apiResult = root.GetProperty("result").GetInt32();
                        resInfo.res = convertResult(apiResult, requestString, out var isTicketCheckRequired);

                        if (root.TryGetProperty("data", out var dataEl))
                        {
                            // With checkDataType, only object or array data is wrapped; a scalar
                            // data field yields null data. Unlike the LitJson overload, data is
                            // returned on success too.
                            if (!checkDataType || dataEl.ValueKind == System.Text.Json.JsonValueKind.Object || dataEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                            {
                                //данные в root остаются валидными, т.к. JsonDocument отдается как часть возвращаемого tuple
                                data = new ResultJson(doc);
                            }
                        }

                        if (!resInfo.IsSucceeded)
                        {
                            try
                            {
                                if (resInfo.res == Result.UserTicketIsInvalid & checkTicket && vim.UserInfo.IsLogin)
                                {
                                    if (isTicketCheckRequired)
                                    {
                                        var checkTicketResult = CheckTicket(vim.UserInfo.CurrentTicket.Value);
                                        if (checkTicketResult != Result.OK)
                                            resInfo.res = checkTicketResult;
                                    }
                                    vim.MainThreadActions.Add(() => RevisionControl.RequestCheckTicket());
                                }
                                if (resInfo.res == Result.PROJECT_ACCESS_WAS_UPDATED)
                                {
                                    vim.MainThreadActions.Add(() =>
                                    {
                                        if (vim.UserInfo.IsLogin && vim.UserInfo.Project != null && Notifier.NetworkBaseClient.Instance != null)
                                        {
                                            Notifier.NetworkBaseClient.Instance.PostOnProject_OperationUpdateAccess();
                                        }
                                    });
                                }

                                if (root.TryGetProperty("message", out var message) && message.ValueKind == System.Text.Json.JsonValueKind.String)
                                    resInfo.info = message.GetString();
                                else
                                    resInfo.info = "Unknown error";

                                // This overload has no mute flag, so every failed result is
                                // logged.
                                Log.Write($"FAILED request {trimSignature(requestString)} ApiResult: {apiResult}, Result: {resInfo}");
                            }
                            catch { }
                        }
                        return (resInfo, data);
                    }
                    catch (Exception e0)
                    {
                        resInfo = new ResultInfo(Result.ERROR_PARSING_SERVER_RESPONSE,
                                            "Error while parsing server response '" +
                                            responseFromServer + "'. Message: " + e0.Message, e0);

                        return (resInfo, null);
                    }                    
                case "text/html":
                    {
                        resInfo = new ResultInfo(Result.WRONG_RESPONSE_FROM_SERVER, "Server response '" + responseFromServer + "'");
                        return (resInfo, null);
                    }
                default:
                    {
                        resInfo = new ResultInfo(Result.WRONG_RESPONSE_FROM_SERVER, "unknown contentType : " + contentType);
                        return (resInfo, null);
                    }
            }            
        }
        
        /// <summary>
        /// A method missing from methodDict throws ArgumentException. Types other than Get and Post
        /// go to NotImplementedFeature.WithDefault with "GET" as the default.
        /// </summary>
        static string GetMethodRequestType(Methods method)
        {
            if (!methodDict.TryGetValue(method, out var webMethod))
            {
                throw new ArgumentException($"invalid method: {method}");
            }

            return webMethod.Type switch
            {
                WebMethodType.Get => "GET",
                WebMethodType.Post => "POST",
                _ => Scheduler.Library.Wrappers.NotImplementedFeature.WithDefault<string>("GET")
            };
        }


        /// <summary>
        /// Two failures are kept apart: no entry in methodDict throws NotImplementedException, and
        /// an entry with an empty endpoint throws NotSupportedException.
        /// </summary>
        internal static string MakeMethodString(Methods method, bool withPrefix = true)
        {
            //new approach to avoid huge switch().
            //it's not complete solution. Don't forget to do "TrySet(Methods.xxx, "endpoint/uri").
            if (!methodDict.TryGetValue(method, out var funcProvider))
            {
                throw new NotImplementedException($"Invalid method: '{method}'");
            }

            //check api variant. NotSupportedException
            var endpoint = funcProvider.Endpoint;
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new NotSupportedException($"Invalid method: '{method}' not supported for current API ({APIVer.v5})");
            }

            // methodPrefix is prepended unless withPrefix is false.
            return withPrefix ? methodPrefix + endpoint : endpoint;            
        }

        public static string GetProjectPage(string id, ProjectPage page)
        {
            // The host depends on the UseTest setting. The page value is written into the path
            // using its ToString text.
            var server = WebStorage.Client.settings.UseTest ? "http://ws-stage.example" : "http://ws.example";
            return $"{server}/project/{id}/{page}";
        }

        public static string GetProjectPageUrl(string id, ProjectPage page)
        {
            string pageURL = GetProjectPage(id, page);
            // maskChars is false, so the page URL goes into the query unmasked. The "ticket" pair
            // is consumed by convertParams and only lands in the URL through a <ticket>
            // placeholder.
            return MakeRequestString(Methods.userAuthAndRedirect, false, null, "ticket", "{0}", "url", pageURL);
        }

        [Obsolete("Use GetServersListAsync(Context)")]
        public static ResultInfo GetServersList(out vim.ServerNodes nodes)
        {
            // Blocks the calling thread until the async request finishes.
            var originalOperation = vim.AppOp.ResourceGuard.App.NewContext("GetServersList");

            (var res, nodes) = GetServersListAsync(originalOperation).GetAwaiter().GetResult();
            return res;
        }

        [Obsolete("Use GetServersListAsync(Context)")]
        public static void RequestServersList(Action<ResultInfo, vim.ServerNodes> answer)
        {
            // Runs on the thread pool, and answer is called on that thread, not queued on
            // vim.MainThreadActions.
            _ = Task.Run(async () => 
            {
                vim.AppOp.Context parentOperation = vim.AppOp.ResourceGuard.App.NewContext("RequestServersList");
                (var res, var servers) = await GetServersListAsync(parentOperation);
                answer(res, servers);
            });
        }

        [Obsolete("Use GetServersListAsync(Context)")]
        public static Task<(ResultInfo res, vim.ServerNodes nodes)> GetServersListAsync(CancellationToken cancellationToken)
        {
            vim.AppOp.Context parentOperation = vim.AppOp.ResourceGuard.App.NewContext("GetServersListAsync");
            // The token is attached to the new context, so cancelling it reaches the request made
            // with that context.
            parentOperation.CancellationToken = cancellationToken;

            return GetServersListAsync(parentOperation);
        }
    }
}
