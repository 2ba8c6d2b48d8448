/*
 * Gets temporary access keys for a project's bucket through the projectGetAccess web method.
 * Responses are cached for one minute in static fields behind a static semaphore, keyed by bucket
 * and current user, so providers share one request. Each provider keeps its own Credentials and
 * expiry and refreshes them under its own semaphore. GetAsync and CreateAsync store the provider
 * on the project, and GetAsync reuses it only while the login ticket is unchanged and most of the
 * token lifetime is left.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using vim;
using vim.AppOp;

namespace amazon.lib.WebStorage
{

    #region types

    public class CredentialsProvider
    {
        Context ctx;
        ITicket ticket;
        ClouderProject prj;
 
        Credentials creds;
        SemaphoreSlim semaphoreSlim;
        /// <summary>
        /// The default MinValue counts as expired until UpdateAsync or a refresh sets it.
        /// </summary>
        DateTime expiration;

        /// <summary>
        /// A cancelled wait returns a canceled result instead of throwing. A cache hit needs an
        /// unexpired entry for the same bucket and the same UserInfo instance. Callers get a Clone
        /// of the element, so disposing the cached ResultJson on a later miss cannot invalidate
        /// what they hold. Only successful, non-null responses are cached.
        /// </summary>
        static private async ValueTask<(ResultInfo, JsonElement)> projectGetAccess(Context ctx, string bucketName)
        {
            try
            {
                await semaphoreSlimCache.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
            }
            catch
            {
                return (new ResultInfo(Result.canceled, default), default);
            }
            try
            {
                if (DateTime.UtcNow <= expirationCache &&
                    bucketNameCache == bucketName &&
                    ReferenceEquals(userInfoCache, UserInfo.CurrentUser) &&
                    resultJsonCache != null)
                {
                    return (ResultInfo.Ok, resultJsonCache.Data.Clone());
                }
                // The stale entry is disposed before the request, so a failed request leaves the
                // cache empty.
                resultJsonCache?.Dispose();
                resultJsonCache = null;
                (ResultInfo ri, Web.ResultJson data) = await Web.RequestTryAsync(ctx, Web.Methods.projectGetAccess, Web.PROJECT_ID_TAG, bucketName, "secret", string.Empty).ConfigureAwait(false);
                JsonElement e = default;
                if (ri.IsOk && data != null)
                {
                    expirationCache = DateTime.UtcNow.AddMinutes(1);
                    bucketNameCache = bucketName;
                    userInfoCache = UserInfo.CurrentUser;
                    resultJsonCache = data;
                    e = data.Data.Clone();
                }
                return (ri, e);
            }
            finally
            {
                semaphoreSlimCache.Release();
            }

        }

        static SemaphoreSlim semaphoreSlimCache = new SemaphoreSlim(1);
        static DateTime expirationCache = DateTime.MinValue;
        static string bucketNameCache = null;
        static UserInfo userInfoCache = null;
        static Web.ResultJson resultJsonCache = null;

        /// <summary>
        /// Blocks the calling thread until the asynchronous refresh ends.
        /// </summary>
        public Credentials GetCredentials()
        {
            return GetCredentialsAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks expiration before and after taking the semaphore, so concurrent callers cause one
        /// refresh. On a failed request or parse, expiration stays as it was, the next call
        /// retries, and the previous creds (possibly null) are returned. A cancelled wait throws
        /// OperationCanceledException.
        /// </summary>
        public async ValueTask<Credentials> GetCredentialsAsync()
        {
            if (DateTime.UtcNow > expiration)
            {
                await semaphoreSlim.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
                try
                {
                    if (DateTime.UtcNow > expiration)
                    {
                        (ResultInfo ri, JsonElement dataproj) = await projectGetAccess(ctx, prj.Params.bucketName).ConfigureAwait(false);
                        if (ri.IsOk && dataproj.Exist())
                        {
                            try
                            {
                                creds = new Credentials((string)((JsonElementExt)dataproj)["AccessKeyId"], (string)((JsonElementExt)dataproj)["SecretAccessKey"], (string)((JsonElementExt)dataproj)["SessionToken"]);
                                expiration = DateTime.UtcNow.AddMinutes(Client.settings.TokenLifeTimeMinutes);
                            }
                            catch (Exception x)
                            {
                                Log.Write($"Update Credentials error: {x}");
                            }
                        }
                    }
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            }
            return creds;
        }

        /// <summary>
        /// Without data it requests access and rejects local-storage projects with foreign_project;
        /// with data it reads the "credentials" sub-object. A "Region" value repoints the shared
        /// Client.settings before the keys are parsed. ProcessAsyncExceptionInfo turns any
        /// exception there or in Credentials into a result.
        /// </summary>
        async private ValueTask<ResultInfo> UpdateAsync(JsonElement data = default)
        {
            string region;
 
            if (!data.Exist())
            {
                ResultInfo ri;
                (ri, data) = await projectGetAccess(ctx, prj.Params.bucketName).ConfigureAwait(false);
                if (!ri.IsOk)
                {
                    // For example, info "timeout" becomes "Request 'amazon.getAccess' failed :
                    // timeout".
                    string info = "Request 'amazon.getAccess' failed" + (string.IsNullOrEmpty(ri.info) ? "" : " : " + ri.info);
                    ri.info = info;
                    return ri;
                }
                else if ((bool)((JsonElementDefault)data)["isLocal"])
                {
                    return new ResultInfo(Result.foreign_project, $"GetAccess: Project IsLocalStorage");
                }
            }
            else
            {
                data = ((JsonElementDefault)data)["credentials"].Element;
            }
            if (data.TryGetValue("Region", out region))
            {
                try
                {

                    Client.settings.ApplyEndpoint(region, data);
                }
                catch (Exception x)
                {
                    Log.Write(x.ToString());
                    return RevisionControl.ProcessAsyncExceptionInfo(x);
                }

            }

            try
            {
                creds = new Credentials((string)((JsonElementExt)data)["AccessKeyId"], (string)((JsonElementExt)data)["SecretAccessKey"], (string)((JsonElementExt)data)["SessionToken"]);
                expiration = DateTime.UtcNow.AddMinutes(Client.settings.TokenLifeTimeMinutes);
            }
            catch (Exception x)
            {
                Log.Write($"Get Credentials error: {x}");
                return RevisionControl.ProcessAsyncExceptionInfo(x);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Builds a provider from data already at hand and caches it on the project only on
        /// success.
        /// </summary>
        internal static async ValueTask<(ResultInfo,CredentialsProvider)> CreateAsync(Context ctx, ClouderProject prj, JsonElement data)
        {
            CredentialsProvider cp = new CredentialsProvider(ctx, prj);
            ResultInfo ri = await cp.UpdateAsync(data).ConfigureAwait(false);
            if (!ri.IsOk)
                return (ri, null);
            prj.credentialsProviderCache = cp;
            return (ri, cp);
        }

        /// <summary>
        /// With TokenLifeTimeMinutes at 118, a cached provider is reused only while more than 98
        /// minutes remain, about 20 minutes after its last fetch. Otherwise the cache is cleared
        /// first, so a failed refresh leaves the project with no provider.
        /// </summary>
        internal static async Task<(ResultInfo, CredentialsProvider)> GetAsync(Context ctx, ClouderProject prj)
        {
            if (!UserInfo.IsLogin)
            {
                prj.credentialsProviderCache = null;
                return (new ResultInfo(Result.login, "no ticket"), null);
            }

            int TokenLifeTimeMinutes = Client.settings.TokenLifeTimeMinutes;
            CredentialsProvider cp = prj.credentialsProviderCache;
            if (cp != null &&
                String.Equals(cp.ticket.Value, UserInfo.CurrentTicket.Value))
            {
                //allow 20 minute for network upload operation
                if ((cp.expiration - DateTime.UtcNow).TotalMinutes > (TokenLifeTimeMinutes - 20))
                    return (ResultInfo.Ok, cp);
            }
            prj.credentialsProviderCache = null;
            cp = new CredentialsProvider(ctx, prj);
            ResultInfo ri = await cp.UpdateAsync().ConfigureAwait(false);
            if ( !ri.IsOk)
                return (ri, null);
            prj.credentialsProviderCache = cp;
            return (ri, cp);

        }

        /// <summary>
        /// GetAsync compares the captured ticket with the current one to decide whether this
        /// provider still fits the session.
        /// </summary>
        private CredentialsProvider(Context ctx, ClouderProject prj)
        {
            this.ctx = ctx; 
            this.ticket = UserInfo.CurrentTicket;
            this.prj = prj;
            semaphoreSlim = new SemaphoreSlim(1);
        }

    }
    #endregion
}
