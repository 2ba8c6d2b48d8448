/*
 * Builds and configures storage clients for a project. A single static Settings instance is
 * created once with bucket name, retry count and token lifetime for release or stage mode.
 * ApplyEndpoint later points it at the project's storage host. ClientFactory turns those shared
 * settings, plus proxy and clock data, into a ClientConfig and lets the External hook or
 * MobileClient build the client. CommitProcessAsync keeps such a client on the project for the
 * span of one operation.
 */
using System;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using vim;
using vim.AppOp;
using static ralveto.Utils;

namespace amazon.lib.WebStorage
{
    public abstract class Client : IDisposable
    {
        /// <summary>
        /// The value is in milliseconds: 125 * 60 * 1000 = 7,500,000.
        /// </summary>
        public const int HUNDRED_TWENTY_FIVE_MINUTES = 125 * 60 * 1000; // 2 hours 5 minutes

        /// <summary>
        /// Shared by every client and by ClientFactory; ApplyEndpoint changes it in place, so each
        /// config built afterwards sees the new endpoint.
        /// </summary>
        public static readonly Settings settings;

        static Client()
        {
            settings = new Settings();
        }


        #region 

        private bool _disposed;
        public bool IsDisposed { get { return _disposed; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Marks the object disposed only when called with disposing true; later calls return at
        /// once.
        /// </summary>
        protected virtual void Dispose ( bool disposing )
        {
            if ( IsDisposed ) return;


            if ( disposing )
            {
                _disposed = true;
            }

        }

        /// <summary>
        /// Throws ObjectDisposedException, naming the runtime type, once Dispose(true) has run.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if ( IsDisposed )
                throw new ObjectDisposedException ( GetType().FullName );
        }
        #endregion


        public ClientConfig config { get; protected set; }

        /// <summary>
        /// The base version always throws NotSupportedException; a URL comes only from an override.
        /// </summary>
        public virtual Task<string> GetPreSignedUrl(bool upload, string Key, int lifeTimeMinutes)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The base version does not throw; it completes with a mtd_not_implemented result that
        /// callers can test.
        /// </summary>
        public virtual Task<ResultInfo> UploadFileAsync(Context ctx, IProgressReporter pr, string keyOrPath, string inputFilePath)
        {
            return Task.FromResult(new ResultInfo(Result.mtd_not_implemented, "Method UploadFileAsync not implemented"));
        }


        #region nested types
        public class Settings
        {
            private int tokenLifeTimeMinutes;
            // Test storage server settings
            public bool UseTest { get; private set; }

            public string ProjectsBucket {get; private set;}

            public bool useStage { get; private set; }

            public bool UseSSL { get; private set; }

            public int numAttemps { get; private set; } = 3;

            public string S3ServiceURL { get; private set; }

            /// <summary>
            /// The result is two minutes short of the stored value, so the constructor's 120 gives
            /// 118, while stored values of 2 or less come back unchanged. When S3ServiceURL starts
            /// with "oss" the getter returns a fixed 58, whatever was stored.
            /// </summary>
            public int TokenLifeTimeMinutes
            {
                get
                {
                    if (!string.IsNullOrEmpty(S3ServiceURL) && S3ServiceURL.StartsWith("oss", StringComparison.InvariantCultureIgnoreCase))
                        return 60 - 2;

                    if (tokenLifeTimeMinutes <= 2) return tokenLifeTimeMinutes;
                    return tokenLifeTimeMinutes - 2;
                }
                private set
                {
                    tokenLifeTimeMinutes = value;
                }
            }

            private void set(string service_url, string project_bucket)
            {
                try
                {
                    if (!service_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                      !service_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        service_url = "http://" + service_url;

                    UriBuilder u = new UriBuilder(service_url);

                    S3ServiceURL = u.Host;
                    if (u.Port != 80 && u.Port != 443)
                        S3ServiceURL += ":" + u.Port;

                    UseSSL = "https://".Equals(u.Uri.GetLeftPart(UriPartial.Scheme), StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception x)
                {
                    Log.Write(x.ToString());
                }

                ProjectsBucket = project_bucket;
            }

            /// <summary>
            /// Uses the current user's storage server. When the user's region differs from the
            /// project's, the server must come from the "storage" object in data, or an
            /// ApplicationException is thrown. The port is appended unless it is 80 or 443. If the
            /// host does not already start with the protocol, UriBuilder adds it before set stores
            /// the host and the "projects" bucket.
            /// </summary>
            public void ApplyEndpoint(string region, JsonElement data = default)
            {
                UserInfo user = UserInfo.CurrentUser;
                ServerInfo serverInfo = user.ServerStorage;
                if (user.ServerRegion != null && user.ServerRegion.id != region)
                {
                    Log.Write("ApplyEndpoint: User region [{0}] differs form project region [{1}]", user.ServerRegion.id, region);
                    if (data.TryGetValue("storage", out System.Text.Json.JsonElement js) && js.ValueKind == System.Text.Json.JsonValueKind.Object)
                        serverInfo = System.Text.Json.JsonSerializer.Deserialize<ServerInfo>(js, JServerInfoContext.Default.ServerInfo);
                    else
                        throw new ApplicationException("No credential data");
                }

                string url = serverInfo.host;
                if (serverInfo.port != 80 && serverInfo.port != 443)
                    url += ":" + serverInfo.port;
                if (!url.StartsWith(serverInfo.protocol))
                {
                    UriBuilder u = new UriBuilder(serverInfo.protocol, url);
                    url = u.ToString();
                }

                set(url, serverInfo.GetBucketName("projects"));
            }

            #region constructor

            /// <summary>
            /// Release mode uses the production bucket. Any other mode uses the stage bucket and
            /// sets both the stage and test flags. UseSSL starts true and keeps that value until
            /// ApplyEndpoint runs.
            /// </summary>
            internal Settings()
            {
                GlobalConfig.Mode mode = GlobalConfig.GetSettingsMode();
                // The property initializer's 3 is passed into GetNumAttemps.
                numAttemps = GlobalConfig.GetNumAttemps(numAttemps);
                UseSSL = true;

                if (mode == GlobalConfig.Mode.release)
                {
                    ProjectsBucket = "vimprojects";
                    UseTest = false;
                }
                else
                {
                    ProjectsBucket = "vimprojects_stage";
                    useStage = true;
                    UseTest = true;
                    Log.Write("==== SettingsMode : Stage");
                }

 
                TokenLifeTimeMinutes = 2 * 60; // 2 hours

            }

 
            #endregion

        }

        #endregion
    }

    #region nested types

    /// <summary>
    /// Plain settings bag that ClientFactory.getConfig fills and hands to the client; it does no
    /// validation of its own.
    /// </summary>
    public class ClientConfig
    {
        public string ServiceURL {get;set;}

        public string ProjectsBucket { get; set; }

        // Current project bucket
        public string BucketName { get; set; }

        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserName { get; set;}
        public string ProxyPassword { get; set;}
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? ReadWriteTimeout { get; set; }

        public long MinSizeBeforePartUpload { get; set; }
        public int MaxErrorRetry { get; set; }
        public int ConnectionLimit { get; set; }

        public TimeSpan ClockOffset { get; set; }
    }


    public static class ClientFactory
    {
        /// <summary>
        /// Tried before the built-in client; if it returns null, New falls back to MobileClient.
        /// </summary>
        public static Func<ClientConfig,CredentialsProvider, string, Client> External;
        /// <summary>
        /// The scheme follows UseSSL. Proxy fields are copied only when the proxy is on. The
        /// connection limit is half the global one by integer division, so 9 gives 4. Both timeouts
        /// equal the 125-minute constant.
        /// </summary>
        private static ClientConfig getConfig(ClouderProject project)
        {
            ClientConfig conf = new ClientConfig();
            if (Client.settings.UseSSL)
                conf.ServiceURL = "https://" + Client.settings.S3ServiceURL;
            else
                conf.ServiceURL = "http://" + Client.settings.S3ServiceURL;
            conf.ProjectsBucket = Client.settings.ProjectsBucket;
            conf.BucketName = project.Params.bucketName;            

            // proxy
            var prox = Web.ProxySettings;
            if (prox.IsOn)
            {
                conf.ProxyHost = prox.host;
                conf.ProxyPort = prox.port;
                conf.ProxyUserName = prox.UserName;
                conf.ProxyPassword = prox.Password;
            }

            conf.MaxErrorRetry = Client.settings.numAttemps;
            conf.ConnectionLimit = GlobalConfig.GetConnectionLimit() / 2;
            conf.Timeout = conf.ReadWriteTimeout = new TimeSpan(0, 125, 0);
            // LocalClockOffset is treated as seconds and converted to 100-nanosecond ticks, so 1.5
            // gives 15,000,000 ticks.
            if (LocalClockOffset != 0)
                conf.ClockOffset = new TimeSpan((long)(LocalClockOffset * 10000000));

            return conf;
        }

        /// <summary>
        /// With no local storage path the client is built on the credentials provider; otherwise it
        /// is built on the path.
        /// </summary>
        internal static Client New(ClouderProject project, CredentialsProvider cp)
        {
            ClientConfig conf = getConfig(project);
            string localStoragePath = project.Params.GetLocalStoragePath();
            Client rv = null;
            if (External != null)
                rv = External(conf, cp, localStoragePath);
            if (rv == null)
            {
                if (string.IsNullOrEmpty(localStoragePath))
                    rv = new MobileClient(conf, cp);
                else
                    rv = new MobileClient(conf, localStoragePath);
            }
            // 10 * 2^20 = 10,485,760 bytes.
            conf.MinSizeBeforePartUpload = 10 * (long)Math.Pow(2, 20);
            return rv;
        }

        /// <summary>
        /// Keeps the new client in project.commitClient while func runs, so func can reach it
        /// through the project. The using block disposes the client, and the finally clears the
        /// field even if creation or func throws. The stopwatch logs elapsed time under funcName,
        /// or under the delegate's method name when funcName is empty, with the result text
        /// attached.
        /// </summary>
        internal static async Task<ResultInfo> CommitProcessAsync(ClouderProject project, CredentialsProvider cp, Func<Task<ResultInfo>> func, string funcName)
        {
            try
            {
                Log.Write("Connect to the server...");
                using (project.commitClient = ClientFactory.New(project, cp))
                {
                    if (String.IsNullOrEmpty(funcName))
                        funcName = func.Method.Name;
                    using (LogStopwatch sw = new LogStopwatch($"processing {funcName}"))
                    {
                        ResultInfo ri = await func();
                        sw.ExtInfo = ri.ToString();
                        return ri;
                    }
                }
            }
            finally
            {
                project.commitClient = null;
            }
        }
    }
    #endregion
}
