/*
 * Declares a wrapper around one web request: callers set the URL, connection settings, timeout,
 * content type and body, run it synchronously or with a callback, then read the response bytes or
 * exception message.
 */
using System;

namespace ralveto
{
	public interface IWebRequestSimpleWrap
	{
		string                 Url                { get; set; }
		bool                   KeepAlive          { get; set; }
		int                    Timeout               { get; set; }
		string                 UserAgent             { get; set; }
		string                 ContentType           { get; set; }
		byte[]                 ContentData           { get; set; }
		byte[]                 ResponceData          { get; }

		string                 ExceptionMessage      { get; }
		string                 CertificateFilePath   { get; }

		IWebRequestSimpleWrap RequestSync();
		void                  RequestAsync(Action<IWebRequestSimpleWrap> answer);
	}
}
