/*
 * Creates request wrappers from the optional External factory and falls back to
 * WebRequestSimpleWrapSharp when that is unset or returns null; every result gets the 100-second
 * timeout.
 */
using System;

namespace ralveto
{
	public static class WebRequestSimpleFactory
	{
		public const int DEFAULT_TIMEOUT = 100 * 1000; // 100 sec in msec
		public static Func< IWebRequestSimpleWrap > External;
		public static IWebRequestSimpleWrap New()
		{
			IWebRequestSimpleWrap retval = null;
			if( External != null ) retval = External();
			if( retval == null )
			{
				retval = new WebRequestSimpleWrapSharp();
			}
			retval.Timeout = DEFAULT_TIMEOUT;
			return retval;
		}
	}
}
