// Project contract written from its callers (WebRequestWrap, WebRequestWrapFactory, WebRequestWrapSharp,
// WebRequestWrapFile, WebRequestWrapFileP2P, Web.*): the interface of one HTTP request and its result codes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace amazon.lib
{
	/// <summary>
	/// How a request ended; None is success, every other value makes WebRequestWrap.Sync throw.
	/// </summary>
	public enum WebRequestWrapErrorEnum
	{
		None = 0,
		UserCancel,
		TimeOut,
		WebException,
		ConnectFailure,
		ServerDown,
		ServerError,
		ClientError,
		IOException,
		DiskFull,
		OutOfMemoryException,
		Unexpected,
	}

	/// <summary>
	/// Request options; tested as flags ((Options &amp; FullResponseMetadata) != 0).
	/// </summary>
	[Flags]
	public enum WebRequestWrapOptionsEnum : ushort
	{
		None = 0,
		/// <summary>Copy every response header into ResponseMetadata, not only the x-amz-meta ones.</summary>
		FullResponseMetadata = 1,
	}

	/// <summary>
	/// One request: callers fill the request properties, run RequestSync or RequestAsync, then read
	/// the Response* and Error* properties.
	/// </summary>
	public interface IWebRequestWrap
	{
		string Url { get; set; }
		string ContentString { get; set; }
		string ContentType { get; set; }
		List<Web.MultipartFormDataItem> ContentData { get; set; }
		string ContentFilePath { get; set; }
		int Timeout { get; set; }
		string UserAgent { get; set; }
		NameValueCollection Metadata { get; set; }
		ralveto.ProgressAsyncInterface Progress { get; set; }
		WebRequestWrapOptionsEnum Options { get; set; }
		HttpStatusCode ResponseStatusCode { get; }
		string ResponseType { get; }
		Stream ResponseStream { get; set; }
		string ResponseFilePath { get; set; }
		string Response { get; }
		NameValueCollection ResponseMetadata { get; set; }
		WebRequestWrapErrorEnum Error { get; }
		string ErrorMessage { get; }
		string ErrorInfo { get; }
		string CertificateFilePath { get; set; }
		int RequestIndex { get; set; }

		IWebRequestWrap RequestSync();
		void RequestAsync(Action<IWebRequestWrap> answer);
	}
}
