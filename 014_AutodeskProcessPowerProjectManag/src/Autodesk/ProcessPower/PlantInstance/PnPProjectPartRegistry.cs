using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.PlantInstance
{
	[Serializable, XmlType("ProjectPartRegistry", IncludeInSchema = false)]
	public class PnPProjectPartRegistry : PnPGenericNamedCollection<PnPProjectPartType>
	{
		internal static XmlSerializer s_serializer = new XmlSerializer(typeof(PnPProjectPartRegistry));

		public PnPProjectPartRegistry()
			: base()
		{

		}

		/// <summary>
		/// An existing entry only gets its assembly updated; a new one uses the type name as its
		/// factory type too.
		/// </summary>
		private void Add(string type, string assembly)
		{
			if (Contains(type))
			{
				this[type].AssemblyFile = assembly;
			}
			else
			{
				Add(new PnPProjectPartType(type, assembly, type));
			}
		}

		public string GetAssemblyFile(string type)
		{
			// The indexer decides what an unknown type does here.
			return this[type].AssemblyFile;
		}
		public void SetAssembly(string type, string assembly)
		{
			this[type].AssemblyFile = assembly;
		}
		#region Serialization

		/// <summary>
		/// Serializes the project part registry to Xml.
		/// </summary>
		/// <param name="filename">Registry file to write</param>
		public void ToXmlFile(string filename)
		{
			// The writer is not closed if serialization throws.
			StreamWriter writer = new StreamWriter(filename);
			this.ToXmlStreamWriter(writer);
			writer.Close();
		}

		private void ToXmlStream(Stream stream)
		{
			StreamWriter writer = new StreamWriter(stream);
			this.ToXmlStreamWriter(writer);
			writer.Close();
		}

		private void ToXmlStreamWriter(StreamWriter writer)
		{
			s_serializer.Serialize((TextWriter)writer, this);
		}

		/// <summary>
		/// Any open or read error yields false rather than an exception.
		/// </summary>
		public static bool CanDeserialize(string filename)
		{
			StreamReader reader = null;
			try
			{
				reader = new StreamReader(filename);
				return (CanDeserialize(reader));
			}
			catch
			{
				//could not open the file or could not read the file
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}
			return false;
		}

		private static bool CanDeserialize(Stream stream)
		{
			StreamReader reader = new StreamReader(stream);
			try
			{
				return CanDeserialize(reader);
			}
			catch
			{
				//could not read the stream.
				reader.Close();
			}
			return false;
		}

		public static bool CanDeserialize(StreamReader reader)
		{
			XmlTextReader xmlReader = new XmlTextReader(reader);
			// No resolver, so external DTDs or entities in the file are not fetched.
			xmlReader.XmlResolver = null;
			return s_serializer.CanDeserialize(xmlReader);
		}

		/// <summary>
		/// Creates a project part registry from a file that contains a
		/// serialized registry, usually as Xml.
		/// </summary>
		/// <param name="filename">Registry file to read</param>
		/// <returns>Registry created from the serialized data, if any.</returns>
		public static PnPProjectPartRegistry FromXmlFile(string filename)
		{
			// A missing or unreadable file throws here, before the try.
			StreamReader reader = new StreamReader(filename);
			PnPProjectPartRegistry obj = null;
			try
			{
				obj = FromXmlStreamReader(reader);
			}
			catch (Exception)
			{
				// The reader is closed on failure and the exception is rethrown unchanged to the
				// caller.
				reader.Close();
				throw;
			}
			reader.Close();
			return obj;
		}

		public static PnPProjectPartRegistry FromXmlStream(Stream stream)
		{
			StreamReader reader = new StreamReader(stream);
			PnPProjectPartRegistry obj = null;
			try
			{
				obj = FromXmlStreamReader(reader);
			}
			catch (Exception)
			{
				reader.Close();
				throw;
			}
			reader.Close();
			return obj;
		}

		private static PnPProjectPartRegistry FromXmlStreamReader(StreamReader reader)
		{
			return (PnPProjectPartRegistry)(s_serializer.Deserialize((TextReader)reader));
		}

		#endregion
	}
}
