/*
 * Holds five export settings and reads and writes them as a protocol buffers message with field
 * numbers 1 to 5, each encoded as a varint. Reading uses three loops that differ only in where
 * they stop: at end of stream, at a length read from a varint prefix, or at a length the caller
 * passes. Fields missing from the input keep whatever value the target instance already had, so
 * deserializing into an existing instance overlays only the fields present. CreateDefault builds
 * options from a project, then Apply lets the project's editor settings override the properties
 * version.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	/// <summary>
	/// Equality covers all five properties, and the copy constructor copies the same five. A new
	/// property therefore has to be added to both, to Serialize and to the three read loops.
	/// </summary>
	public class PersistentExportOptions : IEquatable<PersistentExportOptions>
	{
		public bool nw_alternative_evvirelid_for_ifc { get; set; }

		public bool write_submeshes_as_nodes { get; set; }

		/// <summary>
		/// Stored as an int but written as an unsigned 64-bit varint, and the casts round-trip
		/// negatives: -1 becomes 0xFFFFFFFFFFFFFFFF on the wire, and casting back to int gives -1
		/// again.
		/// </summary>
		public int rvt_double_props_version { get; set; }

		public bool rvt_no_nested_link_instancing { get; set; }

		public bool archicad_export_user_properties_only { get; set; }

		/// <summary>
		/// Maps between int and bool in a fixed way. ConvertFrom turns 0 into true and any other
		/// int into false, and ConvertTo turns true into 0 and false into 1. So 1 converts to false
		/// and back to 1, while 5 also converts to false and comes back as 1.
		/// </summary>
		public class RvtDoublePropsVersionConverter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
				=> sourceType == typeof(int);

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				if (value is int intValue)
					return intValue == 0;

				throw new InvalidCastException("Expected int type");
			}

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, System.Type destinationType)
			{
				if (value is bool boolValue)
					return boolValue ? 0 : 1;

				throw new InvalidCastException("Expected bool type");
			}
		}

		/// <summary>
		/// A null project leaves the options untouched; otherwise its editor scene settings go
		/// through the other Apply.
		/// </summary>
		public void Apply(ralveto.Project project)
		{
			if (project != null) 
				Apply(project.Prj5_EditorSceneSettings());
		}

		public void Apply(ralveto.JsonSerializable.EditorSettings editorSettings)
		{
			// Only a present RevitPropertiesVersion overwrites the field; when it is null, the
			// value set earlier, such as the one CreateDefault derived, stays.
			if (editorSettings?.ProjectSettings.RevitPropertiesVersion != null)
			{
				rvt_double_props_version = editorSettings.ProjectSettings.RevitPropertiesVersion.Value;
			}
		}

		public static PersistentExportOptions Deserialize(Stream stream)
		{
			// Starts from a fresh instance, so absent fields stay at the type defaults of false
			// and 0.
			return Deserialize(stream, new PersistentExportOptions());
		}

		public static PersistentExportOptions DeserializeLengthDelimited(Stream stream)
		{
			PersistentExportOptions instance = new PersistentExportOptions();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static PersistentExportOptions DeserializeLength(Stream stream, int length)
		{
			PersistentExportOptions instance = new PersistentExportOptions();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static PersistentExportOptions Deserialize(byte[] buffer)
		{
			PersistentExportOptions instance = new PersistentExportOptions();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static PersistentExportOptions Deserialize(byte[] buffer, PersistentExportOptions instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}


		public static PersistentExportOptions Deserialize(Stream stream, PersistentExportOptions instance)
		{
			int keyByte;
			while((keyByte = stream.ReadByte()) != -1)
			{
				// Each known key byte is the protobuf tag, field number times 8 plus wire type 0:
				// 8 is field 1, 16 is field 2 and 40 is field 5. These single bytes are matched
				// directly without decoding a key.
				switch (keyByte)
				{
					case 8:
						instance.nw_alternative_evvirelid_for_ifc = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.write_submeshes_as_nodes = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.rvt_double_props_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.rvt_no_nested_link_instancing = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.archicad_export_user_properties_only = ProtocolParser.ReadBool(stream);
						continue;
					default: 
						// Any other byte starts a general key, which may take more bytes. ReadKey
						// decodes it, and unknown fields are skipped so data with extra fields
						// still loads.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field 0 is not a valid protobuf field number, so it signals a
							// corrupt or misaligned stream.
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default: ProtocolParser.SkipKey(stream, key); continue;
						}
				}
			}
			return instance;
		}

		public static PersistentExportOptions DeserializeLengthDelimited(Stream stream, PersistentExportOptions instance)
		{
			// The message starts with a varint byte count, and the end is that count added to the
			// position after the prefix. For example, a prefix of 4 that leaves position 1 gives a
			// limit of 5. This relies on the stream reporting Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit is an error here, unlike the unbounded
				// loop, which simply stops at end of stream.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.nw_alternative_evvirelid_for_ifc = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.write_submeshes_as_nodes = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.rvt_double_props_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.rvt_no_nested_link_instancing = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.archicad_export_user_properties_only = ProtocolParser.ReadBool(stream);
						continue;
					default: 
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default: ProtocolParser.SkipKey(stream, key); continue;
						}
				}
			}
			// A field whose value crosses the limit leaves Position beyond it, and that is
			// rejected instead of returned.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}


		public static PersistentExportOptions DeserializeLength(Stream stream, int length, PersistentExportOptions instance)
		{
			// Same loop as the length-delimited reader, but the caller supplies the byte count
			// instead of a prefix.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.nw_alternative_evvirelid_for_ifc = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.write_submeshes_as_nodes = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.rvt_double_props_version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.rvt_no_nested_link_instancing = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.archicad_export_user_properties_only = ProtocolParser.ReadBool(stream);
						continue;
					default: 
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default: ProtocolParser.SkipKey(stream, key); continue;
						}
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, PersistentExportOptions instance)
		{
			// All five fields are written every time, defaults included, in field order and with
			// no length prefix; a bool becomes the single byte 0 or 1 after its tag.
			stream.WriteByte(8);
			ProtocolParser.WriteBool(stream, instance.nw_alternative_evvirelid_for_ifc);
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.write_submeshes_as_nodes);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, ((ulong)instance.rvt_double_props_version));
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.rvt_no_nested_link_instancing);
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.archicad_export_user_properties_only);
		}

		public static byte[] SerializeToBytes(PersistentExportOptions instance)
		{
			using (var stream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(stream, instance);
				// ToArray copies the bytes out before the using block disposes the pooled stream.
				return ((MemoryStream)stream).ToArray();
			}
		}

		public static PersistentExportOptions CreateDefault(ralveto.Project project)
		{
			// nw_alternative_evvirelid_for_ifc defaults to true. rvt_double_props_version is 1 for
			// a project created in Beldelin_13 or later and 0 otherwise, including for a null
			// project, because the null-conditional result compared with true is false.
			var options = new PersistentExportOptions
			{
				nw_alternative_evvirelid_for_ifc = true,
				rvt_double_props_version = project?.IsCreatedInVersionOrLater(ralveto.Project.Beldelin_13) == true ? 1 : 0
			};
			// Runs after the defaults, so a version stored in the project's editor settings wins
			// over the one derived from the creation version.
			options.Apply(project);
			return options;
		}

		public PersistentExportOptions()
		{
		}

		/// <summary>
		/// Copies each property from other; a null argument throws ArgumentNullException instead of
		/// producing defaults.
		/// </summary>
		public PersistentExportOptions(PersistentExportOptions other)
		{
			if (other == null)
				throw new ArgumentNullException("other");
			nw_alternative_evvirelid_for_ifc = other.nw_alternative_evvirelid_for_ifc;
			write_submeshes_as_nodes = other.write_submeshes_as_nodes;
			rvt_double_props_version = other.rvt_double_props_version;
			rvt_no_nested_link_instancing = other.rvt_no_nested_link_instancing;
			archicad_export_user_properties_only = other.archicad_export_user_properties_only;
		}

		/// <summary>
		/// Null compares unequal; otherwise every one of the five properties must match.
		/// </summary>
		public bool Equals(PersistentExportOptions other)
		{
			if (other == null)
				return false;
			return
				this.nw_alternative_evvirelid_for_ifc == other.nw_alternative_evvirelid_for_ifc &&
				this.write_submeshes_as_nodes == other.write_submeshes_as_nodes &&
				this.rvt_double_props_version == other.rvt_double_props_version &&
				this.rvt_no_nested_link_instancing == other.rvt_no_nested_link_instancing &&
				this.archicad_export_user_properties_only == other.archicad_export_user_properties_only;
		}
	}
}
