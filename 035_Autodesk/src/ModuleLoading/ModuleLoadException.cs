/*
 * Serializable exception for a C++ module that fails to load; the Nested constant gives text for a
 * second exception raised after the first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace ModuleLoading
{
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		/// <summary>
		/// Deserialization constructor: it rebuilds the exception from serialized data.
		/// </summary>
		protected ModuleLoadException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public ModuleLoadException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public ModuleLoadException(string message)
			: base(message)
		{
		}
	}
}
