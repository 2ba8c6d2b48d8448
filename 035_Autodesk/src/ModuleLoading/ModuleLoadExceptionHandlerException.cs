/*
 * Exception that carries the primary load failure as InnerException and a second exception raised
 * while handling it as NestedException. ToString puts the type, message and both exceptions into
 * one block with start and end markers, using empty text for any null. The nested exception goes
 * through serialization under the key "NestedException".
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Security;

namespace ModuleLoading
{
	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

		private Exception nestedException;

		protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// The key has to match the one that GetObjectData writes, or deserialization fails to
			// find the value.
			NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
			GC.KeepAlive(this);
		}

		public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException)
		{
			NestedException = nestedException;
		}

		public Exception NestedException
		{
			get{ return nestedException; }
			set{ nestedException = value; }
		}

		public override string ToString()
		{
			// The slots map to formatString placeholders: 0 type, 1 message, 2 primary exception,
			// 3 nested exception.
			object[] array = new object[4];
			Type type = base.GetType();

			array[0] = (object)type;
			// A null Message becomes empty text, so that slot never formats as null.
			string message = (Message != null) ? Message : string.Empty;
			array[1] = (object)message;
			string text = (InnerException != null) ? InnerException.ToString() : string.Empty;
			array[2] = (object)text;
			// With no nested exception, the nested section prints its markers around an empty
			// line.
			string text2 = (NestedException != null) ? NestedException.ToString() : string.Empty;
			array[3] = (object)text2;

			string result = string.Format(formatString, array);
			GC.KeepAlive(this);
			return result;
		}

		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			// The nested exception is stored after the base data, and the value's type is given as
			// Exception so any subclass round-trips.
			info.AddValue("NestedException", (object)NestedException, typeof(Exception));
			GC.KeepAlive(this);
		}
	}
}
