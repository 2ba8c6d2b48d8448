/*
 * Wraps one HTTP GET or POST, built from the settable properties, in an object that also holds the
 * outcome. RequestAsync() does the work; RequestSync blocks on it, and the callback overload runs
 * it on the thread pool. Failures never propagate: the exception text goes to ExceptionMessage and
 * the same instance is returned, so callers check ExceptionMessage before reading ResponceData.
 */
using System.Threading.Tasks;
using System;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ralveto
{
	class WebRequestSimpleWrapSharp : IWebRequestSimpleWrap
	{
		public string Url { get; set; }
		public bool KeepAlive { get; set; }
		public int Timeout { get; set; }
		public string UserAgent { get; set; }

		public string ContentType { get; set; }
		public byte[] ContentData { get; set; }
		public byte[] ResponceData { get; private set; }
		public string ExceptionMessage { get; private set; }
		public string CertificateFilePath { get; set; }

		public IWebRequestSimpleWrap RequestSync()
		{
			// Blocks the calling thread until the task completes; the returned object is this
			// instance.
			return RequestAsync().GetAwaiter().GetResult();
		}
		public void RequestAsync( Action<IWebRequestSimpleWrap> answer )
		{
			// Runs in the background and returns at once; the callback gets this instance, and
			// anything it throws is logged instead of escaping the task.
			Task.Run( async () => { 
				var res = await RequestAsync();
				if( answer != null ) {
					try {
						answer.Invoke(this);
					} catch( Exception ex ) {
						amazon.lib.Log.Write( ex.ToString() );
					}
				}
			});
		}
		void AddHeader(HttpHeaders httpHeaders, string key, string value) {
			// Removing first makes a second call replace the header instead of adding another
			// value.
			httpHeaders.Remove(key);
			httpHeaders.TryAddWithoutValidation(key, value);
		}
		public async Task<IWebRequestSimpleWrap> RequestAsync()
		{
			try {
				ExceptionMessage = null;
				// Passing false keeps the shared handler alive when this client is disposed.
				using (var client = new HttpClient(Web.SharedHttpClientHandler, false)) {
					// Zero or a negative Timeout falls back to 100000 ms.
					var timeout = Timeout > 0 ? Timeout : 100000;
					client.Timeout = TimeSpan.FromMilliseconds(timeout);
					if (!KeepAlive) {
						AddHeader(client.DefaultRequestHeaders, "Connection", "close");
					}
					AddHeader(client.DefaultRequestHeaders, "User-Agent", UserAgent); 

					// Non-empty ContentData selects POST; null or empty sends a GET.
					var isPost = ContentData != null && ContentData.Length > 0;
					using (var request = new HttpRequestMessage(isPost ? HttpMethod.Post : HttpMethod.Get, Url)) {
						if (isPost) {
							var content = new ByteArrayContent(ContentData);
							content.Headers.ContentLength = ContentData.Length;
							MediaTypeHeaderValue mediaType;
							// A missing or unparsable ContentType leaves the content without that
							// header.
							if( !string.IsNullOrEmpty( ContentType ) && MediaTypeHeaderValue.TryParse( ContentType, out mediaType ) )
								content.Headers.ContentType = mediaType;
							request.Content = content;
						}
					
						using (var response 
							= await client.SendAsync( request ).ConfigureAwait( false )) {
							// A non-success status throws here, so ResponceData keeps its previous
							// value and ExceptionMessage is set.
							response.EnsureSuccessStatusCode();
							if( response.Content != null ) {
								ResponceData = await response.Content.ReadAsByteArrayAsync().ConfigureAwait( false );
							} else {
								ResponceData = null;
							}
						}
					}
				}
			} catch( Exception ex ) {
				ExceptionMessage = ex.Message;
			}
			return this;
		}
	}
}
