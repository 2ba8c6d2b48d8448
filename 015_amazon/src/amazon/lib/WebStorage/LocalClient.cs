// Project contract written from its callers (ClientFactory.New, 039 Win.Configure): the storage
// client of a project kept in a local folder. Objects live at
// <localStoragePath>/<BucketName>/<key>, the layout the cloud clients use under their bucket;
// "presigned" addresses are file:// paths, which WebRequestWrapFactory hands to WebRequestWrapFile.
using System;
using System.IO;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib.WebStorage
{
    public class LocalClient : Client
    {
        public string LocalStoragePath { get; }

        public LocalClient(ClientConfig config, string localStoragePath)
        {
            this.config = config;
            LocalStoragePath = localStoragePath;
        }

        /// <summary>Full path of a key; backslashes and slashes both separate folders.</summary>
        public string GetPath(string key)
        {
            var rel = key.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return string.IsNullOrEmpty(config?.BucketName)
                ? Path.Combine(LocalStoragePath, rel)
                : Path.Combine(LocalStoragePath, config.BucketName, rel);
        }

        /// <summary>The lifetime does not apply to a folder: the address stays valid.</summary>
        public override Task<string> GetPreSignedUrl(bool upload, string Key, int lifeTimeMinutes)
        {
            ThrowIfDisposed();
            return Task.FromResult("file://" + GetPath(Key));
        }

        public override async Task<ResultInfo> UploadFileAsync(Context ctx, IProgressReporter pr, string keyOrPath, string inputFilePath)
        {
            ThrowIfDisposed();
            var target = GetPath(keyOrPath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var from = new FileStream(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var to = File.Create(target))
                    await from.CopyToAsync(to, 81920, ctx.CancellationToken).ConfigureAwait(false);
                return ResultInfo.Ok;
            }
            catch (OperationCanceledException)
            {
                return new ResultInfo(Result.UserCancel);
            }
            catch (IOException e)
            {
                return new ResultInfo(Result.IOError, e.Message, e);
            }
        }
    }
}
