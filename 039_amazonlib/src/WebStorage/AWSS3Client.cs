// Project contract written from its caller (Win.Configure): the storage client for S3-compatible
// endpoints, on the served AWS SDK (AWSSDK.S3). Keys are laid out like AliyunClient's:
// <BucketName>/<key> inside ProjectsBucket.
using System;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using vim.AppOp;

namespace amazon.lib.WebStorage
{
    internal class AWSS3Client : Client
    {
        readonly AmazonS3Client s3;

        /// <summary>Hands the project's temporary credentials to the SDK, asking again when they expire.</summary>
        class CredentialsWrap : AWSCredentials
        {
            readonly CredentialsProvider provider;
            public CredentialsWrap(CredentialsProvider provider) { this.provider = provider; }
            public override ImmutableCredentials GetCredentials()
            {
                var c = provider.GetCredentials();
                return new ImmutableCredentials(c.AccessKeyId, c.SecretAccessKey, c.SessionToken);
            }
        }

        public AWSS3Client(ClientConfig config, CredentialsProvider credentialsProvider)
        {
            this.config = config;
            var s3config = new AmazonS3Config
            {
                ServiceURL = config.ServiceURL,
                ForcePathStyle = true,
                MaxErrorRetry = config.MaxErrorRetry,
            };
            if (config.Timeout.HasValue) s3config.Timeout = config.Timeout;
            if (config.ReadWriteTimeout.HasValue) s3config.ReadWriteTimeout = config.ReadWriteTimeout;
            if (config.ConnectionLimit > 0) s3config.ConnectionLimit = config.ConnectionLimit;
            if (config.ClockOffset != TimeSpan.Zero) { Amazon.AWSConfigs.CorrectForClockSkew = true; }
            if (!string.IsNullOrWhiteSpace(config.ProxyHost))
            {
                s3config.ProxyHost = config.ProxyHost;
                s3config.ProxyPort = config.ProxyPort;
                if (!string.IsNullOrEmpty(config.ProxyUserName))
                    s3config.ProxyCredentials = new System.Net.NetworkCredential(config.ProxyUserName, config.ProxyPassword);
            }
            s3 = new AmazonS3Client(new CredentialsWrap(credentialsProvider), s3config);
        }

        string key(string k) => (config.BucketName + '/' + k).Replace('\\', '/');

        public override Task<string> GetPreSignedUrl(bool upload, string Key, int lifeTimeMinutes)
        {
            ThrowIfDisposed();
            var expires = DateTime.UtcNow.AddMinutes(lifeTimeMinutes);
            if (ralveto.Utils.LocalClockOffset != 0)
                expires = expires.Add(new TimeSpan((long)(ralveto.Utils.LocalClockOffset * 10000000)));
            var url = s3.GetPreSignedURL(new GetPreSignedUrlRequest
            {
                BucketName = config.ProjectsBucket,
                Key = key(Key),
                Verb = upload ? HttpVerb.PUT : HttpVerb.GET,
                Expires = expires,
            });
            return Task.FromResult(url);
        }

        public override async Task<ResultInfo> UploadFileAsync(Context ctx, IProgressReporter pr, string keyOrPath, string inputFilePath)
        {
            ThrowIfDisposed();
            if (pr != null) pr.ComputeProgressFromComplete();
            var request = new TransferUtilityUploadRequest
            {
                BucketName = config.ProjectsBucket,
                Key = key(keyOrPath),
                FilePath = inputFilePath,
            };
            if (config.MinSizeBeforePartUpload > 0)
                request.PartSize = config.MinSizeBeforePartUpload;
            long reported = 0;
            request.UploadProgressEvent += (s, e) =>
            {
                var inc = e.TransferredBytes - reported;
                reported = e.TransferredBytes;
                if (pr != null && inc > 0) pr.Report(new ProgressReporterCmd().IncComplete(inc));
            };
            try
            {
                using (var transfer = new TransferUtility(s3))
                    await transfer.UploadAsync(request, ctx.CancellationToken).ConfigureAwait(false);
                return ResultInfo.Ok;
            }
            catch (OperationCanceledException)
            {
                return new ResultInfo(Result.Abort);
            }
            catch (AmazonServiceException e)
            {
                var e2 = new WebStorageException(e.Message, e.ToString());
                return new ResultInfo(Result.AmazonError, e2.Message, e2);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) s3.Dispose();
            base.Dispose(disposing);
        }
    }
}
