// Project code written from its caller, Web.7.cs checkConnect: the simple-request call it makes
// (MakeRequestAsyncInternal with WebRequestWrapParams), the check-connect address (API.CheckConnect)
// and the version it reports (AppVersion).
using System;
using ralveto;

namespace amazon.lib
{
	public partial class Web
	{
		public enum WebRequestType
		{
			Get,
			Post,
		}

		/// <summary>How MakeRequestAsyncInternal sends a request; Timeout is in seconds.</summary>
		public class WebRequestWrapParams
		{
			public WebRequestType RequestType { get; set; } = WebRequestType.Get;
			public int Timeout { get; set; }
			public string ContentType { get; set; }
			public byte[] ContentData { get; set; }
		}

		/// <summary>Addresses of the service calls made without the method table.</summary>
		static class API
		{
			/// <summary>Answers {"result":0,"data":{"environment":"production"},"message":"Success"} when the service is up.</summary>
			public static string CheckConnect => EvvirelDomain + methodPrefix + "check-connect";
		}

		/// <summary>The product version the service is told about.</summary>
		static string AppVersion => ralveto.Utils.ProductVerWeb;

		/// <summary>
		/// Sends one simple request (ralveto.WebRequestSimpleFactory, so a platform hook can take it
		/// over) and hands the finished request to answer; a POST carries ContentData.
		/// </summary>
		static void MakeRequestAsyncInternal(string url, WebRequestWrapParams prms, Action<IWebRequestSimpleWrap> answer)
		{
			var request = WebRequestSimpleFactory.New();
			request.Url = url;
			request.UserAgent = ralveto.Utils.UserAgent;
			if (prms.Timeout > 0)
				request.Timeout = prms.Timeout * 1000;
			if (prms.RequestType == WebRequestType.Post)
			{
				request.ContentType = prms.ContentType ?? "application/x-www-form-urlencoded";
				request.ContentData = prms.ContentData ?? Array.Empty<byte>();
			}
			request.RequestAsync(answer);
		}
	}
}
