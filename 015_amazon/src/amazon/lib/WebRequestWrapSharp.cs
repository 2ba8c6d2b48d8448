/*
 * Performs one HTTP call with HttpClient. The caller fills in the request properties (URL, a
 * string body, multipart items or a file to upload, headers, timeout) and calls RequestAsync or
 * its blocking or callback form. Afterwards the caller reads the status, body text, streamed
 * output, selected headers and an error class from the same object. The method uses GET when no
 * body is set, PUT when a file path is given, and POST otherwise. Upload and streamed download
 * byte counts go to a progress reporter. One linked token carries both user cancel and timeout,
 * and the catch block tells them apart.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using vim.AppOp;
using ralveto;
using static amazon.lib.Web;
using static amazon.lib.RevisionControl;


namespace amazon.lib {
	internal class WebRequestWrapSharp : IWebRequestWrap {
		/// <summary>
		/// Passes every member through to the wrapped stream, and reports the bytes moved on each
		/// Read and Write so that HttpClient pulling upload content advances the progress.
		/// </summary>
		private class ProgressStream : Stream {
			private IProgressReporter pr;
			private Stream BaseStream;

			public ProgressStream( IProgressReporter pr, Stream baseStream ) {
				this.pr = pr;
				this.BaseStream = baseStream;
			}

			public override bool CanRead {
				get {
					return BaseStream.CanRead; }}
			public override bool CanSeek {
				get {
					return BaseStream.CanSeek; }}
			public override bool CanWrite {
				get {
					return BaseStream.CanWrite; }}

			/// <summary>
			/// Disposing the wrapper also disposes the wrapped stream, so whoever disposes the
			/// wrapper releases the underlying file too.
			/// </summary>
			protected override void Dispose( bool disposing ) {
				base.Dispose( disposing );
				BaseStream.Dispose();
			}
			public override long Length {
				get {
					return BaseStream.Length; }}
			public override long Position {
				get {
					return BaseStream.Position; }
				set {
					BaseStream.Position = value; }}
			public override int ReadTimeout {
				get {
					return BaseStream.ReadTimeout; }
				set {
					BaseStream.ReadTimeout = value; }}
			public override int WriteTimeout {
				get {
					return BaseStream.WriteTimeout; }
				set {
					BaseStream.WriteTimeout = value; }}

			public override void Flush() {
				BaseStream.Flush();
			}
			public override int Read( byte []buffer, int offset, int count ) {
				int ret = BaseStream.Read( buffer, offset, count );
				// Reports the count actually returned, which can be less than count and is 0 at
				// end of stream.
				pr.Report( new ProgressReporterCmd().IncComplete( ret ) );
				return ret;
			}
			public override long Seek( long offset, SeekOrigin origin ) {
				return BaseStream.Seek( offset, origin ); }
			public override void SetLength( long value ) {
				BaseStream.SetLength( value ); }
			public override void Write( byte []buffer, int offset, int count ) {
				BaseStream.Write( buffer, offset, count );
				// Base Write returns no count, so the requested count is reported.
				pr.Report( new ProgressReporterCmd().IncComplete( count ) );
			}

			/// <summary>
			/// Runs the read synchronously and returns an already completed result with a signalled
			/// wait handle. A thrown exception is stored in Return instead of propagating, and the
			/// callback runs before this method returns.
			/// </summary>
			public override IAsyncResult BeginRead( byte[] buffer, int offset, int count, AsyncCallback callback, object state ) {
				var ret = new AsyncResult { 
					AsyncState = state, 
					CompletedSynchronously = true, 
					IsCompleted = true, 
					AsyncWaitHandle = new ManualResetEvent( true ) };
				try {
					int read = this.Read( buffer, offset, count );
					ret.Return = read;
				} catch( Exception exc ) {
					ret.Return = exc;
				}

				if( callback != null ) {
					callback( ret );
				}

				return ret;
			}
			/// <summary>
			/// Accepts only the AsyncResult made by BeginRead. A stored exception is rethrown here;
			/// otherwise the boxed read count is converted back to int.
			/// </summary>
			public override int EndRead( IAsyncResult asyncResult ) {
				var ret = asyncResult as AsyncResult;
				if( ret == null ) {
					throw new ArgumentException( "Parameter asyncResult was not of type WebRequestWrapSharp.ProgressStream.AsyncResult", "asyncResult" ); }
				if( ret.Return is Exception ) {
					throw (Exception)ret.Return; }
				return Convert.ToInt32( ret.Return, System.Globalization.CultureInfo.InvariantCulture );
			}

			/// <summary>
			/// Return holds either the boxed int read count or the caught Exception.
			/// </summary>
			private class AsyncResult : IAsyncResult {
				public object AsyncState { get; internal set; }
				public WaitHandle AsyncWaitHandle { get; internal set; }
				public bool CompletedSynchronously { get; internal set; }
				public bool IsCompleted { get; internal set; }
				internal object Return { get; set; }
			}
		}

		public string Url {
			get; set; }
		public string ContentString {
			get; set; }
		public string ContentType {
			get; set; }
		public List<MultipartFormDataItem> ContentData {
			get; set; }
		public string ContentFilePath {
			get; set; }
		public int Timeout {
			get; set; }
		public string UserAgent {
			get; set; }
		public NameValueCollection Metadata {
			get; set; }
		public ProgressAsyncInterface Progress {
			get; set; }
		public WebRequestWrapOptionsEnum Options {
			get; set; }
		public HttpStatusCode ResponseStatusCode {
			get; private set; }
		public string ResponseType {
			get; private set; }
		public Stream ResponseStream {
			get; set; }
		public string ResponseFilePath {
			get; set; }
		public string Response {
			get; private set; }
		public NameValueCollection ResponseMetadata {
			get; set; }
		public WebRequestWrapErrorEnum Error {
			get; private set; }
		public string ErrorMessage {
			get; private set; }
		public string ErrorInfo {
			get; private set; }
		public WebExceptionStatus webExceptionStatus {
			get; private set; }
		public string CertificateFilePath {
			get; set; }
		public int RequestIndex {
			get; set; }

		/// <summary>
		/// Blocks the calling thread until the request finishes, then returns this same object.
		/// </summary>
		public IWebRequestWrap RequestSync() {
			return RequestAsync().GetAwaiter().GetResult();
		}
		/// <summary>
		/// Runs the request on the thread pool without exposing the task. The callback receives
		/// this object, and an exception it throws is logged rather than propagated.
		/// </summary>
		public void RequestAsync( Action<IWebRequestWrap> answer ) {
			var tmp = Task.Run( async () => {
				var _ = await RequestAsync();
				if( answer != null ) {
					try {
						answer( this );
					} catch( Exception e ) {
						Log.Write( e.ToString() );
					}
				}
			} );
		}

		/// <summary>
		/// Removing first makes this replace an existing header instead of adding a second value.
		/// TryAddWithoutValidation skips format checks on the value.
		/// </summary>
		private void AddHeader( HttpHeaders httpHeaders, string key, string value ) {
			httpHeaders.Remove( key );
			httpHeaders.TryAddWithoutValidation( key, value );
		}

		private void PrintCurl( HttpClient client, HttpRequestMessage req, bool toFile ) {
		}
		public async Task<IWebRequestWrap> RequestAsync() {
			// Error and status are reset so a reused object does not keep an earlier failure.
			// Response, ErrorMessage and ErrorInfo are not cleared here.
			Error = WebRequestWrapErrorEnum.None;
			ResponseStatusCode = HttpStatusCode.OK;
			HttpStatusCode? httpStatusCode = null;
			using var pb = new ProgressMiddleBridge( nameof( WebRequestWrapSharp ), Progress );
			var pr = pb.CreateReporter();

			// Timeout is in milliseconds, and zero or negative falls back to 1,000,000 ms, about
			// 16.7 minutes.
			int timeout = Timeout > 0 ? Timeout : 1000 * 1000;
			// Linking the progress context's token with the timer puts user cancel and timeout on
			// one token; the catch checks which source fired.
			var cts = CancellationTokenSource.CreateLinkedTokenSource( pb.ctx.CancellationToken );
			try {
				cts.CancelAfter( timeout );

				try {
					// The client's own timeout is disabled so only cts limits the time. Passing
					// false keeps the shared handler alive when this client is disposed.
					using var client = new HttpClient( ralveto.Web.GetSharedHttpClientHandler( CertificateFilePath ), false ) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

					AddHeader( client.DefaultRequestHeaders, "User-Agent", UserAgent );

					if( Metadata != null && Metadata.HasKeys() ) {
						int count = Metadata.Count;
						for( int i = 0; i < count; i++ ) {
							AddHeader( client.DefaultRequestHeaders, Metadata.GetKey( i ), Metadata.Get( i ) );
						}
					}
					// With no output stream or file, SendAsync buffers the whole body before
					// returning. Otherwise it returns after the headers so the body can be
					// streamed with progress.
					var completionOption = ResponseStream == null && string.IsNullOrEmpty( ResponseFilePath ) ?
						HttpCompletionOption.ResponseContentRead :
						HttpCompletionOption.ResponseHeadersRead;

					HttpResponseMessage response = null;
					// A set ContentFilePath wins over ContentString and ContentData. Example: only
					// ContentFilePath set gives PUT, only ContentString "a=1" gives a form POST,
					// and nothing set gives GET.
					if( ContentString == null && ContentData == null && string.IsNullOrEmpty( ContentFilePath ) ) {
						using var req = new HttpRequestMessage( HttpMethod.Get, Url );

						PrintCurl( client, req, false );
						response = await client.SendAsync( req, completionOption, cts.Token ).ConfigureAwait( false );
					} else if( !string.IsNullOrEmpty( ContentFilePath ) ) {
						using var req = new HttpRequestMessage( HttpMethod.Put, Url );
						{
							var _content = new FileStream( ContentFilePath, FileMode.Open, FileAccess.Read, FileShare.Read );
							// The total is the file length, so progress is computed from bytes
							// completed against it.
							pr.ComputeProgressFromComplete().Report( new ProgressReporterCmd().SetTotal( _content.Length ) );
							req.Content = new StreamContent( new ProgressStream( pr, _content ) );

							PrintCurl( client, req, true );
							response = await client.SendAsync( req, completionOption, cts.Token ).ConfigureAwait( false );
						}
					} else {
						using var req = new HttpRequestMessage( HttpMethod.Post, Url );

						if( ContentData == null ) {
							// Reached with ContentData null only when ContentString is non-null;
							// the media type defaults to form-urlencoded.
							req.Content = new StringContent( ContentString, Encoding.UTF8, ContentType ?? "application/x-www-form-urlencoded" );
						} else {
							var _content = new MultipartFormDataContent();
							req.Content = _content;
							if( !string.IsNullOrEmpty( ContentString ) ) {
								// Example: "a=1&b=x%20y" splits into [a, 1, b, x%20y], giving form
								// parts a="1" and b="x y".
								var pairs = ContentString.Split( new char[] { '=', '&' } );
								if( pairs.Length > 1 ) {
									for( int i = 0; i < pairs.Length; i += 2 ) {
										_content.Add( new StringContent( Uri.UnescapeDataString( pairs[i + 1] ), Encoding.UTF8 ), pairs[i] );
									}
								}
							}

							foreach( var item in ContentData ) {
								// Uses the item's own stream when it has no file path; otherwise
								// opens the file read-only.
								var content = new StreamContent( string.IsNullOrEmpty( item.content_file_path ) ?
										item.content as Stream :// Stream
										new FileStream( item.content_file_path, FileMode.Open, FileAccess.Read, FileShare.Read ) );// file	
								var disposition = "form-data; name=\"" + item.name + "\"; filename=\"" + item.filename + "\"";
								// Each UTF-8 byte is widened to one char, so a non-ASCII name such
								// as "é" (bytes C3 A9) becomes two chars that pass header checks
								// as raw bytes.
								content.Headers.Add( "Content-Disposition", new string( Encoding.UTF8.GetBytes( disposition ).Select( b => (char)b ).ToArray() ) );
								// The part gets a content type only if the given string parses;
								// otherwise none is set.
								if( !string.IsNullOrEmpty( item.content_type ) && MediaTypeHeaderValue.TryParse( item.content_type, out var contentType ) ) {
									content.Headers.ContentType = contentType;
								}
								_content.Add( content );
							}
						}

						PrintCurl( client, req, ContentData != null );
						response = await client.SendAsync( req, completionOption, cts.Token ).ConfigureAwait( false );
					}
					// httpStatusCode stays null when no response arrived, which parseException
					// uses to tell a connection failure from an HTTP error status.
					httpStatusCode = ResponseStatusCode = response.StatusCode;

					using( response ) {
						if( ResponseMetadata != null ) {
							// Without FullResponseMetadata, only x-amz-meta-* headers, ETag and
							// Location are kept. Only the first value of each header is added.
							var allMetadata = ( Options & WebRequestWrapOptionsEnum.FullResponseMetadata ) != 0;
							foreach( var header in response.Headers ) {
								string key = header.Key;
								if( allMetadata || key.StartsWith( "x-amz-meta-" ) || key.StartsWith( "ETag" ) || key == "Location" ) {
									foreach( var value in header.Value ) {
										ResponseMetadata.Add( key, value );
										break;
									}
								}
							}
						}

						var content = response.Content;
						if( content != null ) {
							ResponseType = content.Headers.ContentType?.MediaType;

							if( ResponseStream != null || !string.IsNullOrEmpty( ResponseFilePath ) ) {
								if( response.IsSuccessStatusCode ) {
									// A missing Content-Length counts as 0. Then no total is set
									// up front, and after copying the total becomes the bytes
									// received.
									long contentLength = content.Headers.ContentLength ?? 0;
									if( contentLength != 0 ) {
										pr.ComputeProgressFromComplete();
										pr.Report( new ProgressReporterCmd().SetTotal( contentLength ) );
									}

									using var responseStream = await content.ReadAsStreamAsync().ConfigureAwait( false );
									// Disposing the stream on cancel or timeout breaks out of a
									// pending read.
									using var timeoutRegistration = cts.Token.Register( () => responseStream.Dispose() );
									if( ResponseStream != null ) {
										// cts is passed as the stall source, so each received
										// chunk pushes the deadline back.
										await CopyAsync( pb.ctx, pr, responseStream, ResponseStream, cts, timeout ).ConfigureAwait( false );
									} else if( !string.IsNullOrEmpty( ResponseFilePath ) ) {
										using var file = File.Create( ResponseFilePath );
										await CopyAsync( pb.ctx, pr, responseStream, file, cts, timeout ).ConfigureAwait( false );
									}
									if( contentLength == 0 ) {
										pr.Report( new ProgressReporterCmd().SetTotal( pr.CompleteBytes ) );
									}
									// A streamed success leaves Response empty. An error status
									// reads the body as text even when a stream or file was
									// requested.
									Response = string.Empty;
								} else {
									Response = await content.ReadAsStringAsync().ConfigureAwait( false );
								}
							} else {
								Response = await content.ReadAsStringAsync().ConfigureAwait( false );
							}
						}
					}

					// Runs after the body has been read, so Response already holds the error text
					// when this throws. httpStatusCode is set, so the error becomes WebException.
					response.EnsureSuccessStatusCode();
					pr.Report( new ProgressReporterCmd().SetProgress( 1f ) );
				} catch( Exception e ) {
					// Any exception is classified by the token state first. Example: the user
					// cancels, so the context token is set and the result is UserCancel; the timer
					// fires alone and the result is TimeOut.
					if( cts.IsCancellationRequested ) {
						var ctx = pb.ctx;
						if( ctx.CancellationToken.IsCancellationRequested) {
							ErrorMessage = "User Cancel";
							ErrorInfo = "User Cancel";
							Error = WebRequestWrapErrorEnum.UserCancel;
						} else {
							ErrorMessage = "The operation has timed-out";
							ErrorInfo = "The operation has timed-out.";
							Error = WebRequestWrapErrorEnum.TimeOut;
						}
					} else {
						parseException( e, httpStatusCode );
					}
				}
				return this;
			} finally {
				cts?.Dispose();
			}
		}

		/// <summary>
		/// The disk-full check comes first, so whatever it matches wins over the type tests below.
		/// </summary>
		private void parseException( Exception e, HttpStatusCode? httpStatusCode ) {
			ErrorMessage = e.Message;
			ErrorInfo = e.ToString();

			if( ralveto.Utils.IsDiskFull( e ) ) {
				Error = WebRequestWrapErrorEnum.DiskFull; 
			} else if( e is HttpRequestException ) {
				// A known status means the server answered. Example: 503 is reported through
				// ExceptionSubmit and then classed as WebException, 404 is only classed as
				// WebException, and no response at all gives ConnectFailure.
				if( httpStatusCode != null ) {
					if( httpStatusCode >= HttpStatusCode.InternalServerError ) {
						ExceptionSubmit.SendWebException( e, Url );
					}
					Error = WebRequestWrapErrorEnum.WebException;
				} else {
					Error = WebRequestWrapErrorEnum.ConnectFailure;
				}
			} else if( e is IOException ) {
				Error = WebRequestWrapErrorEnum.IOException;
			} else if( e is OutOfMemoryException ) {
				Error = WebRequestWrapErrorEnum.OutOfMemoryException;
			} else if( e is OperationCanceledException ) {
				// Reached only when the linked source was not cancelled.
				Error = WebRequestWrapErrorEnum.UserCancel;
			} else {
				Error = WebRequestWrapErrorEnum.Unexpected;
			}
		}

		/// <summary>
		/// The buffer is capped at the known total; a total of 1000 rents at least 1000 bytes, and
		/// reads use the rented length. Reads watch only the user token, so the stall timeout acts
		/// through the registration that disposes the source.
		/// </summary>
		private static async Task CopyAsync( Context ctx, IProgressReporter pr, Stream source, Stream destination, CancellationTokenSource stall, int stallMs ) {
			int bufferSize = 81920;
			if( pr.TotalBytes > 0 ) {
				bufferSize = (int)Math.Min( bufferSize, pr.TotalBytes );
			}

			var buffer = ArrayPool<byte>.Shared.Rent( bufferSize );
			try {
				int bytesRead;
				while( ( bytesRead = await source.ReadAsync( buffer, 0, buffer.Length, ctx.CancellationToken ).ConfigureAwait( false ) ) != 0 ) {
					await destination.WriteAsync( buffer, 0, bytesRead, ctx.CancellationToken ).ConfigureAwait( false );
					pr.Report( new ProgressReporterCmd().IncComplete( bytesRead ) );
					// Each chunk received restarts the timeout, so only a stalled body times out, not a long one.
					stall.CancelAfter( stallMs );
				}
			} finally {
				// The buffer goes back to the pool even when a read, write or cancel throws.
				ArrayPool<byte>.Shared.Return( buffer );
			}
		}
	}
} // namespace amazon.lib
