// Stand-in for the Aliyun OSS SDK (Aliyun.OSS, Aliyun.OSS.Common): the members 039 AliyunClient calls.
// OssClient keeps objects in process memory per endpoint and bucket (multipart upload and
// presigned addresses), so the client code runs without the service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aliyun.OSS.Common
{
	public class OssException : Exception
	{
		public OssException(string message) : base(message) { }
	}
}

namespace Aliyun.OSS.Common.Authentication
{
	public interface ICredentials
	{
		string AccessKeyId { get; }
		string AccessKeySecret { get; }
		string SecurityToken { get; }
	}

	public interface ICredentialsProvider
	{
		void SetCredentials(ICredentials creds);
		ICredentials GetCredentials();
	}

	public class DefaultCredentials : ICredentials
	{
		public DefaultCredentials(string accessKeyId, string accessKeySecret, string securityToken)
		{
			AccessKeyId = accessKeyId; AccessKeySecret = accessKeySecret; SecurityToken = securityToken;
		}
		public string AccessKeyId { get; }
		public string AccessKeySecret { get; }
		public string SecurityToken { get; }
	}
}

namespace Aliyun.OSS
{
	using Aliyun.OSS.Common;
	using Aliyun.OSS.Common.Authentication;

	public enum SignHttpMethod { Get, Put }
	public enum SignatureVersion { V1, V2, V4 }

	public class ClientConfiguration
	{
		public static int ConnectionLimit { get; set; } = 512;
		public int ConnectionTimeout { get; set; } = -1;
		public int MaxErrorRetry { get; set; } = 3;
		public string ProxyHost { get; set; }
		public int ProxyPort { get; set; }
		public string ProxyUserName { get; set; }
		public string ProxyPassword { get; set; }
		public bool UseNewServiceClient { get; set; }
		public SignatureVersion SignatureVersion { get; set; } = SignatureVersion.V1;
		public long TickOffset { get; private set; }
		/// <summary>Seconds since 1970 the signatures are dated with; kept as an offset from now.</summary>
		public void SetCustomEpochTicks(long epochTicks)
		{
			TickOffset = epochTicks - (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
		}
	}

	public class StreamTransferProgressArgs : EventArgs
	{
		public StreamTransferProgressArgs(long incrementTransferred, long transferredBytes, long totalBytes)
		{
			IncrementTransferred = incrementTransferred; TransferredBytes = transferredBytes; TotalBytes = totalBytes;
		}
		public long IncrementTransferred { get; }
		public long TransferredBytes { get; }
		public long TotalBytes { get; }
	}

	public class PartETag
	{
		public PartETag(int partNumber, string eTag) { PartNumber = partNumber; ETag = eTag; }
		public int PartNumber { get; set; }
		public string ETag { get; set; }
	}

	public class InitiateMultipartUploadRequest
	{
		public InitiateMultipartUploadRequest(string bucketName, string key) { BucketName = bucketName; Key = key; }
		public string BucketName { get; }
		public string Key { get; }
	}

	public class InitiateMultipartUploadResult
	{
		public string BucketName { get; internal set; }
		public string Key { get; internal set; }
		public string UploadId { get; internal set; }
	}

	public class UploadPartRequest
	{
		public UploadPartRequest(string bucketName, string key, string uploadId) { BucketName = bucketName; Key = key; UploadId = uploadId; }
		public string BucketName { get; }
		public string Key { get; }
		public string UploadId { get; }
		public Stream InputStream { get; set; }
		public long? PartSize { get; set; }
		public int? PartNumber { get; set; }
		public EventHandler<StreamTransferProgressArgs> StreamTransferProgress { get; set; }
	}

	public class UploadPartResult
	{
		public PartETag PartETag { get; internal set; }
	}

	public class CompleteMultipartUploadRequest
	{
		public CompleteMultipartUploadRequest(string bucketName, string key, string uploadId) { BucketName = bucketName; Key = key; UploadId = uploadId; }
		public string BucketName { get; }
		public string Key { get; }
		public string UploadId { get; }
		public IList<PartETag> PartETags { get; } = new List<PartETag>();
	}

	public class CompleteMultipartUploadResult
	{
		public string BucketName { get; internal set; }
		public string Key { get; internal set; }
		public string ETag { get; internal set; }
	}

	public class AbortMultipartUploadRequest
	{
		public AbortMultipartUploadRequest(string bucketName, string key, string uploadId) { UploadId = uploadId; }
		public string UploadId { get; }
	}

	public class OssClient
	{
		// endpoint/bucket/key -> bytes, shared by every client of the process
		static readonly ConcurrentDictionary<string, byte[]> objects = new ConcurrentDictionary<string, byte[]>();
		static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, byte[]>> uploads = new ConcurrentDictionary<string, ConcurrentDictionary<int, byte[]>>();

		readonly Uri endpoint;
		readonly ICredentialsProvider credentials;
		readonly ClientConfiguration configuration;
		public string Region { get; private set; }

		public OssClient(Uri endpoint, ICredentialsProvider credsProvider, ClientConfiguration configuration)
		{
			this.endpoint = endpoint; credentials = credsProvider; this.configuration = configuration;
		}

		public void SetRegion(string region) { Region = region; }

		string path(string bucket, string key) => endpoint.GetLeftPart(UriPartial.Authority) + "/" + bucket + "/" + key;

		/// <summary>The stored object's bytes, or null.</summary>
		public static byte[] GetStoredObject(string endpointBucketKey) => objects.TryGetValue(endpointBucketKey, out var b) ? b : null;

		public Uri GeneratePresignedUri(string bucketName, string key, DateTime expiration, SignHttpMethod method)
		{
			var creds = credentials.GetCredentials();
			var expires = (long)(expiration.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds + configuration.TickOffset;
			return new Uri(path(bucketName, key) + "?Expires=" + expires + "&OSSAccessKeyId=" + Uri.EscapeDataString(creds?.AccessKeyId ?? "")
				+ (method == SignHttpMethod.Put ? "&method=PUT" : ""));
		}

		public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request)
		{
			var id = Guid.NewGuid().ToString("N");
			uploads[id] = new ConcurrentDictionary<int, byte[]>();
			return new InitiateMultipartUploadResult { BucketName = request.BucketName, Key = request.Key, UploadId = id };
		}

		public UploadPartResult UploadPart(UploadPartRequest request)
		{
			if (!uploads.TryGetValue(request.UploadId, out var parts))
				throw new OssException("NoSuchUpload: " + request.UploadId);
			var size = request.PartSize ?? (request.InputStream.Length - request.InputStream.Position);
			var data = new byte[size];
			int read = 0;
			while (read < size)
			{
				var n = request.InputStream.Read(data, read, (int)Math.Min(size - read, 81920));
				if (n <= 0) break;
				read += n;
				request.StreamTransferProgress?.Invoke(this, new StreamTransferProgressArgs(n, read, size));
			}
			if (read != size)
				throw new OssException("IncompleteBody");
			var number = request.PartNumber ?? 1;
			parts[number] = data;
			return new UploadPartResult { PartETag = new PartETag(number, Convert.ToBase64String(System.Security.Cryptography.MD5.Create().ComputeHash(data))) };
		}

		public IAsyncResult BeginUploadPart(UploadPartRequest request, AsyncCallback callback, object state)
		{
			var task = System.Threading.Tasks.Task.Run(() => UploadPart(request));
			var tcs = new System.Threading.Tasks.TaskCompletionSource<UploadPartResult>(state);
			task.ContinueWith(t =>
			{
				if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
				else tcs.TrySetResult(t.Result);
				callback?.Invoke(tcs.Task);
			});
			return tcs.Task;
		}

		public UploadPartResult EndUploadPart(IAsyncResult asyncResult)
		{
			return ((System.Threading.Tasks.Task<UploadPartResult>)asyncResult).GetAwaiter().GetResult();
		}

		public void AbortMultipartUpload(AbortMultipartUploadRequest request)
		{
			if (!uploads.TryRemove(request.UploadId, out _))
				throw new OssException("NoSuchUpload: " + request.UploadId);
		}

		public CompleteMultipartUploadResult CompleteMultipartUpload(CompleteMultipartUploadRequest request)
		{
			if (!uploads.TryRemove(request.UploadId, out var parts))
				throw new OssException("NoSuchUpload: " + request.UploadId);
			using (var all = new MemoryStream())
			{
				foreach (var tag in request.PartETags.OrderBy(p => p.PartNumber))
				{
					if (!parts.TryGetValue(tag.PartNumber, out var data))
						throw new OssException("InvalidPart: " + tag.PartNumber);
					all.Write(data, 0, data.Length);
				}
				objects[path(request.BucketName, request.Key)] = all.ToArray();
			}
			return new CompleteMultipartUploadResult { BucketName = request.BucketName, Key = request.Key };
		}
	}
}
