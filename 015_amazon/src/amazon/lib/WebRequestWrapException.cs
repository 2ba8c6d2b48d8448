// Exception for WebRequestWrap
//
using System;

namespace amazon.lib
{
	public class WebRequestWrapException : Exception, ralveto.IWebRequestWrapException
	{
		public IWebRequestWrap Wrap { get; private set; }

		public WebRequestWrapException(IWebRequestWrap wrap)
		{
			Wrap = wrap;
		}

		/// <summary>
		/// No message is passed to the base constructor, so Message reads the wrap's ErrorMessage
		/// each time.
		/// </summary>
		public override string Message {
			get {
                return Wrap.ErrorMessage;
			}
		}

        /// <summary>
        /// Builds the URL, with its signature trimmed and its length clamped, then the error name,
        /// then ErrorInfo or ErrorMessage as a fallback. The stack trace is added only once the
        /// exception has been thrown.
        /// </summary>
        public override string ToString()
        {
            if (Wrap != null)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat("WebRequestWrapException : {0}\n", Web.clampForShowRequest(Web.trimSignature(Wrap.Url)));
                sb.AppendFormat("Result : {0}\n", Wrap.Error.ToString());
                sb.AppendFormat("Info : {0}", !string.IsNullOrEmpty(Wrap.ErrorInfo) ? Wrap.ErrorInfo : Wrap.ErrorMessage);
                if (!string.IsNullOrEmpty(StackTrace))
                {
                    sb.AppendFormat("\nStack : {0}", StackTrace);
                }
                return sb.ToString();
            }
            // Used when the exception was built with a null wrap.
            return base.ToString();
        }
    }
}
