// Project contracts written from their callers (Web.cs WebMethod and WebPaginatedRequestHandler,
// Web.RequestTypes.cs methodDict, Web.ProxyConnectionRequestStrings.cs GetMethodRequestType, PaginatedRequestHelper).
using System;
using System.Threading.Tasks;

namespace amazon.lib
{
	/// <summary>HTTP verb of a web API route.</summary>
	public enum WebMethodType
	{
		Get,
		Post,
	}

	/// <summary>How one page task of PaginatedRequestHelper ended.</summary>
	public enum PageRequestTaskResult
	{
		Ok,
		Failed,
		Cancelled,
		/// <summary>The page was split into smaller requests, which were run instead.</summary>
		Retried,
	}

	/// <summary>
	/// Runs one page request for PaginatedRequestHelper: returns the page's result and the total page
	/// count the service reports, handing each page's data to callbackOnSuccess.
	/// </summary>
	public interface IPaginatedRequestHandler<T>
	{
		Task<(ResultInfo, int)> RequestSinglePageImpl(vim.AppOp.Context ctx, PageRequest request, Func<T, ResultInfo> callbackOnSuccess);
	}
}

namespace amazon.lib
{
	/// <summary>Storage client results that are cast to Result (AliyunClient).</summary>
	public enum CkavResult
	{
		RemoteError = Result.RemoteError,
	}
}

namespace amazon.lib
{
	/// <summary>Helpers Web.DownloadAndRequestTry.cs calls on paths and on download failures.</summary>
	internal static class WebExtensions
	{
		/// <summary>The path with its extension replaced (Path.ChangeExtension).</summary>
		public static string ChangeExtension(this string path, string extension) => System.IO.Path.ChangeExtension(path, extension);

		/// <summary>
		/// True for the Windows file errors that pass when retried: a sharing or lock violation
		/// (the file is briefly held by another process, e.g. an antivirus scan).
		/// </summary>
		public static bool WinIOExceptionCanRetry(this System.Exception ex)
		{
			const int ERROR_SHARING_VIOLATION = 32, ERROR_LOCK_VIOLATION = 33;
			if (!(ex is System.IO.IOException)) return false;
			int code = ex.HResult & 0xFFFF;
			return code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION;
		}
	}
}
