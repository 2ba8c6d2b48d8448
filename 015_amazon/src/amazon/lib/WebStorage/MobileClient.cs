// Project contract written from its caller (ClientFactory.New): the storage client used when no
// platform factory (ClientFactory.External) is installed. A project with a local storage folder
// is served from that folder; for cloud storage it has no SDK and keeps the base answers
// (presigning not supported, upload "not implemented").
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib.WebStorage
{
    public class MobileClient : Client
    {
        readonly CredentialsProvider credentialsProvider;
        readonly LocalClient local;

        public MobileClient(ClientConfig config, CredentialsProvider credentialsProvider)
        {
            this.config = config;
            this.credentialsProvider = credentialsProvider;
        }

        public MobileClient(ClientConfig config, string localStoragePath)
        {
            this.config = config;
            local = new LocalClient(config, localStoragePath);
        }

        public override Task<string> GetPreSignedUrl(bool upload, string Key, int lifeTimeMinutes)
        {
            ThrowIfDisposed();
            return local != null ? local.GetPreSignedUrl(upload, Key, lifeTimeMinutes) : base.GetPreSignedUrl(upload, Key, lifeTimeMinutes);
        }

        public override Task<ResultInfo> UploadFileAsync(Context ctx, IProgressReporter pr, string keyOrPath, string inputFilePath)
        {
            ThrowIfDisposed();
            return local != null ? local.UploadFileAsync(ctx, pr, keyOrPath, inputFilePath) : base.UploadFileAsync(ctx, pr, keyOrPath, inputFilePath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) local?.Dispose();
            base.Dispose(disposing);
        }
    }
}
