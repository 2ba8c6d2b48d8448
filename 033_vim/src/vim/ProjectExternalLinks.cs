/*
 * Holds a project's links to several external services and converts them to and from the protocol
 * buffer wire format using the SilentOrbit ProtocolParser helpers. The root message carries an
 * email string and one optional nested message per service. Serialize writes each present nested
 * message into a pooled scratch stream first, so that its byte length can be written as a prefix.
 * Every type has three readers: Deserialize reads to end of stream, DeserializeLengthDelimited
 * reads its own length prefix, and DeserializeLength takes the length from the caller. Nested
 * messages are always read through DeserializeLengthDelimited. IsEquals and Clone walk the same
 * tree, and Box and SharePoint share the shortcut-list helpers.
 */
#pragma warning disable CS0168, IDE1006

namespace vim
{
	/// <summary>
	/// Root message. Field 1 is email and fields 2 to 6 are the nested Procore, Box, Forge,
	/// SharePoint and Asite messages. Any member may be null, and a null member is left out of the
	/// output, so it reads back as null again.
	/// </summary>
	public class ProjectExternalLinks
	{
		/// <summary>
		/// Wire field 1 (key byte 10, length-delimited string). It is written only when non-null,
		/// so a null email and an absent field read back the same way.
		/// </summary>
		public string email {get;set;}
		/// <summary>How to map a project from ACC to Procore. This may not be the same as the one Autodesk<br />
		/// uses because sometimes users will rename their project.<br />
		/// If not specified, we'll use project names to try mapping.</summary>
		public ProjectExternalLinks.Procore procore {get;set;}
		/// <summary>
		/// Wire field 3 (key byte 26). When this field is present, the Box produced by the readers
		/// always has a non-null shortcuts list, even if the nested message was empty.
		/// </summary>
		public ProjectExternalLinks.Box box {get;set;}
		/// <summary>
		/// Wire field 4 (key byte 34), read as a length-prefixed nested message.
		/// </summary>
		public ProjectExternalLinks.Forge forge {get;set;}
		/// <summary>
		/// Wire field 5 (key byte 42), read as a length-prefixed nested message.
		/// </summary>
		public ProjectExternalLinks.SharePoint sharepoint {get;set;}
		/// <summary>
		/// Wire field 6 (key byte 50), read as a length-prefixed nested message.
		/// </summary>
		public ProjectExternalLinks.Asite asite {get;set;}

		/// <summary>
		/// Name and path identifier pair used as an element of the repeated shortcuts field in Box
		/// and SharePoint. path_id is wire field 1 and name is wire field 2, both strings.
		/// </summary>
		public class Shortcut
		{
			public string path_id {get;set;}
			public string name {get;set;}

			/// <summary>
			/// Reads the stream until it ends, so the stream must hold exactly one Shortcut and
			/// nothing after it. For a Shortcut embedded in another message, use
			/// DeserializeLengthDelimited, which is what Box and SharePoint do.
			/// </summary>
			public static ProjectExternalLinks.Shortcut Deserialize(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Shortcut();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Reads a varint length prefix and then exactly that many bytes. This is the form the
			/// Box and SharePoint readers call for each list element.
			/// </summary>
			public static ProjectExternalLinks.Shortcut DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Shortcut();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Same as DeserializeLengthDelimited except that the caller supplies the byte count,
			/// so no prefix is read from the stream.
			/// </summary>
			public static ProjectExternalLinks.Shortcut DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ProjectExternalLinks.Shortcut();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the buffer in a MemoryStream and reads it to its end, so the whole array must
			/// be one Shortcut with no length prefix, which is the form SerializeToBytes returns.
			/// </summary>
			public static ProjectExternalLinks.Shortcut Deserialize(byte[] buffer)
			{
				var instance = new ProjectExternalLinks.Shortcut();
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads into an existing instance. Fields found in the buffer overwrite the matching
			/// properties, and properties missing from the buffer keep their current values.
			/// </summary>
			public static ProjectExternalLinks.Shortcut Deserialize(byte[] buffer, ProjectExternalLinks.Shortcut instance)
			{
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads key bytes until ReadByte returns -1. Reaching end of stream between two fields
			/// is the normal way this loop ends, and every field that was read has been stored into
			/// the instance by then.
			/// </summary>
			public static ProjectExternalLinks.Shortcut Deserialize(System.IO.Stream stream, ProjectExternalLinks.Shortcut instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					// A key byte holds (field number << 3) | wire type. So 10 is field 1 and 18 is
					// field 2, both wire type 2 (length-delimited). Matching the whole byte lets
					// known fields skip full key decoding.
					switch (keyByte)
					{
						case 10:
							instance.path_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							// Any other byte starts a key that ReadKey decodes, reading more bytes
							// when the key varint is longer than one byte. This covers unknown
							// field numbers and known fields arriving with an unexpected wire
							// type.
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								// Field number 0 is not valid in the protocol buffer format, so it
								// is treated as corrupt input rather than skipped.
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									// Unknown fields are skipped according to their wire type, so
									// data carrying extra fields can still be read, although those
									// fields are dropped.
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Reads one embedded Shortcut bounded by its prefix. The stream must support Position,
			/// because the end is tracked as an absolute position rather than as a count of bytes
			/// read.
			/// </summary>
			public static ProjectExternalLinks.Shortcut DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Shortcut instance)
			{
				// ReadUInt32 reads the varint length prefix, and adding the Position reached after
				// it turns the relative length into an absolute end. Example: a prefix of 5 read
				// when Position becomes 20 gives a limit of 25.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					// Stopping exactly on the limit is the only normal exit. Ending past it means
					// a field's data ran beyond the declared length, which raises
					// InvalidOperationException instead of silently reading into the next message.
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					// Unlike the read-to-end loop, end of stream before the limit is an error
					// here, because the prefix promised more bytes than the stream holds.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.path_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// The limit is the current position plus the caller's length. Example: Position 40 and
			/// length 12 give 52. A length of 0 returns at once with the instance unchanged.
			/// </summary>
			public static ProjectExternalLinks.Shortcut DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Shortcut instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.path_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Writes fields in field-number order, each as a key byte followed by a
			/// length-prefixed string. A null property is omitted, so a Shortcut with both
			/// properties null serializes to zero bytes. The instance itself must not be null,
			/// because its properties are read directly.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Shortcut instance)
			{
				if (instance.path_id != null)
				{
					// 0xa is field 1 with wire type 2, which matches case 10 in the readers.
					stream.WriteByte(0xa);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.path_id);
				}
				if (instance.name != null)
				{
					// 0x12 is field 2 with wire type 2, which matches case 18 in the readers.
					stream.WriteByte(0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
				}
			}

			/// <summary>
			/// Serializes into a pooled stream from the recyclable manager. ToArray copies the
			/// bytes out before the using block disposes the stream and returns it to the pool. The
			/// result has no length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(ProjectExternalLinks.Shortcut instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Link data for the Procore side: relatedId (field 1, varint), externalCompanyName (2),
		/// externalProjectName (3), externalConnectionSettings (4, nested message) and
		/// externalCompanyId (5, varint). The field numbers follow the wire keys, not the order in
		/// which the properties are declared.
		/// </summary>
		public class Procore
		{
			/// <summary>Union field uId can be only one of the following:</summary>
			public long relatedId {get;set;}
			/// <summary>Display us an edit box for the project/site name</summary>
			public string externalCompanyName {get;set;}
			/// <summary>ID of a company that has a project, user should still specify<br />
			/// the project name, the project might not even exist yet.<br />
			/// Company can be null, however, which means the entire Procore account is connected<br />
			/// to ACC (like a white list), in which case, projectName will be used to uniquely identify project</summary>
			public long externalCompanyId {get;set;}
			/// <summary>
			/// Wire field 3, a string, written only when non-null.
			/// </summary>
			public string externalProjectName {get;set;}
			/// <summary>
			/// Wire field 4, a length-prefixed nested message. When it is null, both Enable
			/// properties below report true.
			/// </summary>
			public ProjectExternalLinks.Procore.ConnectionSettings externalConnectionSettings {get;set;}
			/// <summary>Whether the ACC has access to Coordination Issues of this Procore project</summary>
			public bool EnableCoordinationIssues
			{
				get
				{
					// Null settings, or any non-zero value, count as enabled, and only an explicit
					// 0 disables the feature. Example: settings present with
					// procore_coordination_issues = 0 give false; settings null give true.
					return this.externalConnectionSettings == null || this.externalConnectionSettings.procore_coordination_issues != 0;
				}
			}
			/// <summary>Whether the ACC has access to Documents of this Procore project</summary>
			public bool EnableDocuments
			{
				get
				{
					// Same rule as EnableCoordinationIssues, applied to procore_documents: null
					// settings or a non-zero value give true, and 0 gives false.
					return this.externalConnectionSettings == null || this.externalConnectionSettings.procore_documents != 0;
				}
			}

			/// <summary>
			/// Two nulls are equal and null never equals non-null. Otherwise every scalar and both
			/// connection-setting values must match, with strings compared ordinally through
			/// string.Equals, so null and empty strings differ.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Procore o0, ProjectExternalLinks.Procore o1)
			{
				if (o0 == null)
				{
					if (o1 == null)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (o1 == null)
					{
						return false;
					}
					else
					{
						if (!(o0.relatedId == o1.relatedId))
						{
							return false;
						}
						if (!string.Equals(o0.externalCompanyName, o1.externalCompanyName))
						{
							return false;
						}
						if (!(o0.externalCompanyId == o1.externalCompanyId))
						{
							return false;
						}
						if (!string.Equals(o0.externalProjectName, o1.externalProjectName))
						{
							return false;
						}
						// The settings comparison comes last and its result is returned directly,
						// so any field added to Procore must be compared before this block or it
						// will never be checked.
						if (o0.externalConnectionSettings == null)
						{
							if (o1.externalConnectionSettings == null)
							{
								return true;
							}
							else
							{
								return false;
							}
						}
						else
						{
							if (o1.externalConnectionSettings == null)
							{
								return false;
							}
							else
							{
								if (!(o0.externalConnectionSettings.procore_coordination_issues == o1.externalConnectionSettings.procore_coordination_issues))
								{
									return false;
								}
								if (!(o0.externalConnectionSettings.procore_documents == o1.externalConnectionSettings.procore_documents))
								{
									return false;
								}
								return true;
							}
						}
					}
				}
			}

			/// <summary>
			/// Returns null for a null source. Strings are shared with the source, which is
			/// harmless since strings are immutable. The settings object is recreated, so changing
			/// the clone's settings does not affect the source.
			/// </summary>
			public static ProjectExternalLinks.Procore Clone(ProjectExternalLinks.Procore _this)
			{
				if (_this == null)
					return null;

				var instance = new ProjectExternalLinks.Procore();
				instance.relatedId = _this.relatedId;
				instance.externalCompanyName = _this.externalCompanyName;
				instance.externalCompanyId = _this.externalCompanyId;
				instance.externalProjectName = _this.externalProjectName;
				if (_this.externalConnectionSettings != null)
					instance.externalConnectionSettings = new ProjectExternalLinks.Procore.ConnectionSettings{procore_coordination_issues = _this.externalConnectionSettings.procore_coordination_issues, procore_documents = _this.externalConnectionSettings.procore_documents};
				return instance;
			}

			/// <summary>
			/// Reads a top-level Procore to end of stream. The root readers never use this; they
			/// call DeserializeLengthDelimited for field 2.
			/// </summary>
			public static ProjectExternalLinks.Procore Deserialize(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Procore();
				Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Procore();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ProjectExternalLinks.Procore();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore Deserialize(byte[] buffer)
			{
				var instance = new ProjectExternalLinks.Procore();
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore Deserialize(byte[] buffer, ProjectExternalLinks.Procore instance)
			{
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Same loop shape as the Shortcut reader, with Procore's fields. Cases 8 and 40 are
			/// varints (wire type 0) for fields 1 and 5, and the other cases are length-delimited.
			/// </summary>
			public static ProjectExternalLinks.Procore Deserialize(System.IO.Stream stream, ProjectExternalLinks.Procore instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 8:
							// The varint is read as unsigned 64-bit and cast back to long, so a
							// negative id written through the (ulong) cast in Serialize
							// round-trips. Example: -1 travels as 0xFFFFFFFFFFFFFFFF and the cast
							// restores -1.
							instance.relatedId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							// A second field 4 merges into the settings already present instead of
							// replacing them, as protocol buffers do for embedded messages. Values
							// it does not carry keep their earlier content.
							if (instance.externalConnectionSettings == null) instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							else ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							continue;
						case 40:
							// Field 5 uses the same unsigned read and long cast as relatedId.
							instance.externalCompanyId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Used by the root readers for field 2. The nested settings message inside is bounded
			/// by its own prefix, and it must end at or before this message's limit, otherwise the
			/// next limit check here throws.
			/// </summary>
			public static ProjectExternalLinks.Procore DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Procore instance)
			{
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.relatedId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							if (instance.externalConnectionSettings == null) instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							else ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							continue;
						case 40:
							instance.externalCompanyId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Same as the length-delimited reader, with the byte count supplied by the caller
			/// instead of read from the stream.
			/// </summary>
			public static ProjectExternalLinks.Procore DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Procore instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.relatedId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							if (instance.externalConnectionSettings == null) instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							else ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							continue;
						case 40:
							instance.externalCompanyId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// relatedId and externalCompanyId are written even when they are 0, while null strings
			/// and null settings are left out. The wire order is fields 1, 2, 3, 4, 5.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Procore instance)
			{
				//Key
				stream.WriteByte(0x8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.relatedId);
				if (instance.externalCompanyName != null)
				{
					stream.WriteByte(0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyName);
				}
				if (instance.externalProjectName != null)
				{
					stream.WriteByte(0x1a);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalProjectName);
				}
				if (instance.externalConnectionSettings != null)
				{
					stream.WriteByte(0x22);
					// The settings are serialized into a pooled scratch stream first because their
					// length prefix must come before their bytes. The scratch Length becomes the
					// varint prefix, and WriteTo copies the bytes after it.
					using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ProjectExternalLinks.Procore.ConnectionSettings.Serialize(msField, instance.externalConnectionSettings);
						uint r_externalConnectionSettings = (uint)msField.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_externalConnectionSettings);
						msField.WriteTo(stream);
					}
				}
				{
					// 0x28 is field 5 with wire type 0, which matches case 40 in the readers.
					stream.WriteByte(0x28);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.externalCompanyId);
				}
			}

			/// <summary>
			/// Returns the Procore bytes with no length prefix, matching Deserialize(byte[]).
			/// </summary>
			public static byte[] SerializeToBytes(ProjectExternalLinks.Procore instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// Two integer flags carried as varints: procore_coordination_issues is field 1 (key 8)
			/// and procore_documents is field 2 (key 16). Both are always serialized, so a default
			/// instance encodes as the four bytes 08 00 10 00.
			/// </summary>
			public class ConnectionSettings
			{
				/// <summary>Experimental feature -> should not be, because VA is not ready</summary>
				public int procore_coordination_issues {get;set;}
				public int procore_documents {get;set;}

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(System.IO.Stream stream)
				{
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					Deserialize(stream, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLengthDelimited(System.IO.Stream stream)
				{
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLength(System.IO.Stream stream, int length)
				{
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(byte[] buffer)
				{
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					using(var ms = new System.IO.MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(byte[] buffer, ProjectExternalLinks.Procore.ConnectionSettings instance)
				{
					using(var ms = new System.IO.MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				/// <summary>
				/// Reads to end of stream. Inside Procore this message is read only through
				/// DeserializeLengthDelimited, never through this method.
				/// </summary>
				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(System.IO.Stream stream, ProjectExternalLinks.Procore.ConnectionSettings instance)
				{
					while(true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
						switch (keyByte)
						{
							case 8:
								// The 64-bit varint is truncated to int by the cast. Serialize
								// sign-extends through (ulong), so -1 goes out as
								// 0xFFFFFFFFFFFFFFFF and this cast brings back -1.
								instance.procore_coordination_issues = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.procore_documents = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									default:
										SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
										continue;
								}
						}
					}

					return instance;
				}

				/// <summary>
				/// Reader used for Procore field 4. The limit checks stop it exactly at the end of
				/// the embedded settings, leaving the stream positioned on the next Procore key.
				/// </summary>
				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Procore.ConnectionSettings instance)
				{
					long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while(true)
					{
						if (stream.Position >= limit)
							if (stream.Position == limit)
								break;
							else
								throw new System.InvalidOperationException("Read past max limit");
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch (keyByte)
						{
							case 8:
								instance.procore_coordination_issues = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.procore_documents = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									default:
										SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
										continue;
								}
						}
					}

					return instance;
				}

				/// <summary>
				/// Caller-supplied length variant. A length of 0 leaves both flags as they were.
				/// </summary>
				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Procore.ConnectionSettings instance)
				{
					long limit = stream.Position + length;
					while(true)
					{
						if (stream.Position >= limit)
							if (stream.Position == limit)
								break;
							else
								throw new System.InvalidOperationException("Read past max limit");
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch (keyByte)
						{
							case 8:
								instance.procore_coordination_issues = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.procore_documents = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									default:
										SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
										continue;
								}
						}
					}

					return instance;
				}

				/// <summary>
				/// Both fields are ints, so neither is ever skipped. The instance must not be null.
				/// </summary>
				public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Procore.ConnectionSettings instance)
				{
					//Key
					stream.WriteByte(0x8);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.procore_coordination_issues);
					//Key
					stream.WriteByte(0x10);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.procore_documents);
				}

				/// <summary>
				/// Returns the four or more settings bytes with no length prefix.
				/// </summary>
				public static byte[] SerializeToBytes(ProjectExternalLinks.Procore.ConnectionSettings instance)
				{
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Carries only a repeated shortcuts field (field 1, key 10). Each element is a
		/// length-prefixed Shortcut message.
		/// </summary>
		public class Box
		{
			/// <remarks>field:bf.fieldformat.repeated</remarks>
			public System.Collections.Generic.List<ProjectExternalLinks.Shortcut> shortcuts {get;set;}

			/// <summary>
			/// Null boxes equal only each other. Two non-null boxes are equal when
			/// IsShortcutsEquals finds their lists equal, which treats a null list and an empty
			/// list as different.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Box o0, ProjectExternalLinks.Box o1)
			{
				if (o0 == null)
				{
					if (o1 == null)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (o1 == null)
					{
						return false;
					}
					else
					{
						return ProjectExternalLinks.IsShortcutsEquals(o0.shortcuts, o1.shortcuts);
					}
				}
			}

			/// <summary>
			/// The list and its elements are copied through CloneShortcuts, so editing the clone's
			/// shortcuts leaves the source's list and Shortcut objects untouched.
			/// </summary>
			public static ProjectExternalLinks.Box Clone(ProjectExternalLinks.Box _this)
			{
				if (_this == null)
					return null;

				var instance = new ProjectExternalLinks.Box();
				instance.shortcuts = ProjectExternalLinks.CloneShortcuts(_this.shortcuts);
				return instance;
			}

			public static ProjectExternalLinks.Box Deserialize(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Box();
				Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Box();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ProjectExternalLinks.Box();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box Deserialize(byte[] buffer)
			{
				var instance = new ProjectExternalLinks.Box();
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box Deserialize(byte[] buffer, ProjectExternalLinks.Box instance)
			{
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// The list is created only when it is null, so reading into an existing Box appends to
			/// the shortcuts it already holds rather than replacing them. Each occurrence of field
			/// 1 adds one element, in stream order.
			/// </summary>
			public static ProjectExternalLinks.Box Deserialize(System.IO.Stream stream, ProjectExternalLinks.Box instance)
			{
				if (instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							// Each element carries its own length prefix, which
							// DeserializeLengthDelimited reads before the Shortcut's fields.
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Creates the list before reading the prefix, so a Box read from a zero-length message
			/// has an empty list, not null.
			/// </summary>
			public static ProjectExternalLinks.Box DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Box instance)
			{
				if (instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Caller-supplied length variant. It also creates the list before looping.
			/// </summary>
			public static ProjectExternalLinks.Box DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Box instance)
			{
				if (instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Each element is written as its own field 1 entry, in list order: key 0xa, a varint
			/// length, then the Shortcut bytes. A null list and an empty list both write nothing,
			/// and both read back as an empty list.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Box instance)
			{
				if (instance.shortcuts != null)
				{
					foreach (ProjectExternalLinks.Shortcut entry in instance.shortcuts)
					{
						stream.WriteByte(0xa);
						using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							// Shortcut.Serialize reads the element's properties, so every list
							// element must be non-null here.
							ProjectExternalLinks.Shortcut.Serialize(msField, entry);
							uint r_shortcuts = (uint)msField.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_shortcuts);
							msField.WriteTo(stream);
						}
					}
				}
			}

			/// <summary>
			/// Returns the box bytes with no outer prefix; the root's Serialize adds one when
			/// embedding.
			/// </summary>
			public static byte[] SerializeToBytes(ProjectExternalLinks.Box instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Four optional string fields using keys 10, 18, 26 and 34 for fields 1 to 4. Each field
		/// is left out of the output when null.
		/// </summary>
		public class Forge
		{
			/// <summary>Union field uId can be only one of the following:</summary>
			public string relatedIdString {get;set;}
			/// <summary>Display us an edit box for the project/site name</summary>
			public string externalCompanyName {get;set;}
			/// <summary>Display us an edit box for the project/site name</summary>
			public string externalProjectName {get;set;}
			/// <summary>
			/// Wire field 4, key 34.
			/// </summary>
			public string externalCompanyIdString {get;set;}

			/// <summary>
			/// Compares the four strings ordinally with string.Equals, where two nulls count as
			/// equal but null and empty do not.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Forge o0, ProjectExternalLinks.Forge o1)
			{
				if (o0 == null)
				{
					if (o1 == null)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (o1 == null)
					{
						return false;
					}
					else
					{
						if (!string.Equals(o0.relatedIdString, o1.relatedIdString))
						{
							return false;
						}
						if (!string.Equals(o0.externalCompanyName, o1.externalCompanyName))
						{
							return false;
						}
						if (!string.Equals(o0.externalCompanyIdString, o1.externalCompanyIdString))
						{
							return false;
						}
						if (!string.Equals(o0.externalProjectName, o1.externalProjectName))
						{
							return false;
						}
						return true;
					}
				}
			}

			/// <summary>
			/// Returns null for a null source. Otherwise it copies the four string references,
			/// which is enough because strings are immutable.
			/// </summary>
			public static ProjectExternalLinks.Forge Clone(ProjectExternalLinks.Forge _this)
			{
				if (_this == null)
					return null;

				var instance = new ProjectExternalLinks.Forge();
				instance.relatedIdString = _this.relatedIdString;
				instance.externalCompanyName = _this.externalCompanyName;
				instance.externalCompanyIdString = _this.externalCompanyIdString;
				instance.externalProjectName = _this.externalProjectName;
				return instance;
			}

			public static ProjectExternalLinks.Forge Deserialize(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Forge();
				Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Forge();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ProjectExternalLinks.Forge();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge Deserialize(byte[] buffer)
			{
				var instance = new ProjectExternalLinks.Forge();
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge Deserialize(byte[] buffer, ProjectExternalLinks.Forge instance)
			{
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Fields may arrive in any order, and a field that appears twice keeps the last value
			/// read.
			/// </summary>
			public static ProjectExternalLinks.Forge Deserialize(System.IO.Stream stream, ProjectExternalLinks.Forge instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Reader used for root field 4. It stops exactly at the prefixed length and throws if
			/// the stream ends first.
			/// </summary>
			public static ProjectExternalLinks.Forge DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Forge instance)
			{
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Caller-supplied length variant of the Forge reader.
			/// </summary>
			public static ProjectExternalLinks.Forge DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Forge instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Writes fields 1 to 4 in order. An all-null Forge produces zero bytes, which the root
			/// still embeds as key 0x22 followed by a zero length.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Forge instance)
			{
				if (instance.relatedIdString != null)
				{
					stream.WriteByte(0xa);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.relatedIdString);
				}
				if (instance.externalCompanyName != null)
				{
					stream.WriteByte(0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyName);
				}
				if (instance.externalProjectName != null)
				{
					stream.WriteByte(0x1a);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalProjectName);
				}
				if (instance.externalCompanyIdString != null)
				{
					stream.WriteByte(0x22);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyIdString);
				}
			}

			/// <summary>
			/// Returns the Forge bytes with no length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(ProjectExternalLinks.Forge instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Combines a repeated shortcuts list (field 1) with four strings: relatedIdString 2,
		/// externalProjectName 3, externalCompanyName 4 and externalCompanyIdString 5. Its
		/// numbering differs from Forge, so bytes written by one type cannot be read correctly by
		/// the other.
		/// </summary>
		public class SharePoint
		{
			/// <remarks>field:bf.fieldformat.repeated</remarks>
			public System.Collections.Generic.List<ProjectExternalLinks.Shortcut> shortcuts {get;set;}
			/// <summary>Union field uId can be only one of the following:</summary>
			public string relatedIdString {get;set;}
			/// <summary>Union field uName can be only one of the following:</summary>
			public string externalProjectName {get;set;}
			public string externalCompanyName {get;set;}
			public string externalCompanyIdString {get;set;}
			/// <summary>Server-side property name is externalProjectName</summary>
			public string externalSiteName
			{
				// Reads and writes the same storage as externalProjectName, so setting either one
				// changes both, and on the wire they are a single field 3.
				get
				{
					return externalProjectName;
				}
				set
				{
					externalProjectName = value;
				}
			}

			/// <summary>
			/// Compares the project name through its externalSiteName alias, then compares the
			/// shortcut lists last and returns that result directly.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.SharePoint o0, ProjectExternalLinks.SharePoint o1)
			{
				if (o0 == null)
				{
					if (o1 == null)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (o1 == null)
					{
						return false;
					}
					else
					{
						if (!string.Equals(o0.relatedIdString, o1.relatedIdString))
						{
							return false;
						}
						if (!string.Equals(o0.externalSiteName, o1.externalSiteName))
						{
							return false;
						}
						if (!string.Equals(o0.externalCompanyIdString, o1.externalCompanyIdString))
						{
							return false;
						}
						if (!string.Equals(o0.externalCompanyName, o1.externalCompanyName))
						{
							return false;
						}
						return ProjectExternalLinks.IsShortcutsEquals(o0.shortcuts, o1.shortcuts);
					}
				}
			}

			/// <summary>
			/// Sets externalSiteName, which stores into externalProjectName, so the project name is
			/// copied exactly once. Shortcuts are copied into new objects.
			/// </summary>
			public static ProjectExternalLinks.SharePoint Clone(ProjectExternalLinks.SharePoint _this)
			{
				if (_this == null)
					return null;

				var instance = new ProjectExternalLinks.SharePoint();
				instance.relatedIdString = _this.relatedIdString;
				instance.externalSiteName = _this.externalSiteName;
				instance.externalCompanyIdString = _this.externalCompanyIdString;
				instance.externalCompanyName = _this.externalCompanyName;
				instance.shortcuts = ProjectExternalLinks.CloneShortcuts(_this.shortcuts);
				return instance;
			}

			public static ProjectExternalLinks.SharePoint Deserialize(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.SharePoint();
				Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.SharePoint DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.SharePoint();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.SharePoint DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ProjectExternalLinks.SharePoint();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.SharePoint Deserialize(byte[] buffer)
			{
				var instance = new ProjectExternalLinks.SharePoint();
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.SharePoint Deserialize(byte[] buffer, ProjectExternalLinks.SharePoint instance)
			{
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// As in Box, the list is created if missing and new shortcuts are appended, while
			/// string fields are overwritten by any later occurrence.
			/// </summary>
			public static ProjectExternalLinks.SharePoint Deserialize(System.IO.Stream stream, ProjectExternalLinks.SharePoint instance)
			{
				if (instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						case 18:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						// 42 is field 5 with wire type 2. In this message that is
						// externalCompanyIdString, whereas in Forge the company id string is field
						// 4.
						case 42:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Reader used for root field 5. The list is created before the prefix is read.
			/// </summary>
			public static ProjectExternalLinks.SharePoint DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.SharePoint instance)
			{
				if (instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						case 18:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Caller-supplied length variant. It appends shortcuts to the existing list in the
			/// same way.
			/// </summary>
			public static ProjectExternalLinks.SharePoint DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.SharePoint instance)
			{
				if (instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							continue;
						case 18:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Shortcuts go first as repeated field 1 entries, then the four strings in
			/// field-number order, each written only when non-null.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.SharePoint instance)
			{
				if (instance.shortcuts != null)
				{
					foreach (ProjectExternalLinks.Shortcut entry in instance.shortcuts)
					{
						stream.WriteByte(0xa);
						using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							// As in Box, each list element must be non-null, because
							// Shortcut.Serialize reads its properties.
							ProjectExternalLinks.Shortcut.Serialize(msField, entry);
							uint r_shortcuts = (uint)msField.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_shortcuts);
							msField.WriteTo(stream);
						}
					}
				}
				if (instance.relatedIdString != null)
				{
					stream.WriteByte(0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.relatedIdString);
				}
				if (instance.externalProjectName != null)
				{
					stream.WriteByte(0x1a);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalProjectName);
				}
				if (instance.externalCompanyName != null)
				{
					stream.WriteByte(0x22);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyName);
				}
				if (instance.externalCompanyIdString != null)
				{
					stream.WriteByte(0x2a);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyIdString);
				}
			}

			/// <summary>
			/// Returns the SharePoint bytes with no length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(ProjectExternalLinks.SharePoint instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Holds a numeric id (field 1, varint), its string form relatedIdString (2),
		/// externalProjectName (3), externalCompanyName (4), externalCompanyIdString (5) and
		/// externalCompanyId (6, varint). The alias properties below expose four of these under
		/// other names without extra storage.
		/// </summary>
		public class Asite
		{
			/// <summary>Union field uId can be only one of the following:</summary>
			public ulong relatedId {get;set;}
			public string relatedIdString {get;set;}
			/// <summary>Union field uName can be only one of the following:</summary>
			public string externalProjectName {get;set;}
			public string externalCompanyName {get;set;}
			public string externalCompanyIdString {get;set;}
			/// <summary>
			/// Wire field 6, a varint, always written even when 0.
			/// </summary>
			public ulong externalCompanyId {get;set;}
			///<summary>Server-side property name is relatedIdString</summary>
			public string WorkspaceIdString
			{
				// Alias over relatedIdString (wire field 2); both names share one value.
				get
				{
					return relatedIdString;
				}
				set
				{
					relatedIdString = value;
				}
			}
			///<summary>Server-side property name is relatedId</summary>
			public ulong WorkspaceId
			{
				// Alias over relatedId (wire field 1); both names share one value.
				get
				{
					return relatedId;
				}
				set
				{
					relatedId = value;
				}
			}
			///<summary>Server-side property name is externalProjectName</summary>
			public string WorkspaceName
			{
				// Alias over externalProjectName (wire field 3); both names share one value.
				get
				{
					return externalProjectName;
				}
				set
				{
					externalProjectName = value;
				}
			}
			///<summary>Server-side property name is externalCompanyIdString</summary>
			public string HostName
			{
				// Alias over externalCompanyIdString (wire field 5); both names share one value.
				get
				{
					return externalCompanyIdString;
				}
				set
				{
					externalCompanyIdString = value;
				}
			}

			/// <summary>
			/// Compares only WorkspaceId, WorkspaceName and HostName, which are relatedId,
			/// externalProjectName and externalCompanyIdString. relatedIdString,
			/// externalCompanyName and externalCompanyId are not compared, so two Asite values that
			/// differ only in those are equal.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Asite o0, ProjectExternalLinks.Asite o1)
			{
				if (o0 == null)
				{
					if (o1 == null)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (o1 == null)
					{
						return false;
					}
					else
					{
						// object.Equals boxes both ulong values and compares them by value, giving
						// the same result as ==.
						if (!object.Equals(o0.WorkspaceId, o1.WorkspaceId))
						{
							return false;
						}
						if (!string.Equals(o0.WorkspaceName, o1.WorkspaceName))
						{
							return false;
						}
						if (!string.Equals(o0.HostName, o1.HostName))
						{
							return false;
						}
						return true;
					}
				}
			}

			public static ProjectExternalLinks.Asite Clone(ProjectExternalLinks.Asite _this)
			{
				if (_this == null)
					return null;

				// Copies all six stored values, four of them through their alias setters. Returns
				// null for a null source.
				return new ProjectExternalLinks.Asite{WorkspaceId = _this.WorkspaceId, WorkspaceIdString = _this.WorkspaceIdString, WorkspaceName = _this.WorkspaceName, externalCompanyName = _this.externalCompanyName, HostName = _this.HostName, externalCompanyId = _this.externalCompanyId};
			}

			public static ProjectExternalLinks.Asite Deserialize(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Asite();
				Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Asite DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ProjectExternalLinks.Asite();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Asite DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ProjectExternalLinks.Asite();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Asite Deserialize(byte[] buffer)
			{
				var instance = new ProjectExternalLinks.Asite();
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Asite Deserialize(byte[] buffer, ProjectExternalLinks.Asite instance)
			{
				using(var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Cases 8 and 48 are varints for fields 1 and 6 and go straight into the ulong
			/// properties with no cast. The other four cases are strings.
			/// </summary>
			public static ProjectExternalLinks.Asite Deserialize(System.IO.Stream stream, ProjectExternalLinks.Asite instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 8:
							instance.relatedId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 48:
							instance.externalCompanyId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Reader used for root field 6. It stops exactly at the prefixed length.
			/// </summary>
			public static ProjectExternalLinks.Asite DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Asite instance)
			{
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.relatedId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 48:
							instance.externalCompanyId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// Caller-supplied length variant of the Asite reader.
			/// </summary>
			public static ProjectExternalLinks.Asite DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Asite instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if (stream.Position >= limit)
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.relatedId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 48:
							instance.externalCompanyId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				}

				return instance;
			}

			/// <summary>
			/// relatedId and externalCompanyId are always written, so even an empty Asite encodes
			/// to four bytes: key 0x08, varint 0, key 0x30, varint 0. Strings are written only when
			/// non-null.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Asite instance)
			{
				//Key
				stream.WriteByte(0x8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.relatedId);
				if (instance.relatedIdString != null)
				{
					stream.WriteByte(0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.relatedIdString);
				}
				if (instance.externalProjectName != null)
				{
					stream.WriteByte(0x1a);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalProjectName);
				}
				if (instance.externalCompanyName != null)
				{
					stream.WriteByte(0x22);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyName);
				}
				if (instance.externalCompanyIdString != null)
				{
					stream.WriteByte(0x2a);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalCompanyIdString);
				}
				{
					// 0x30 is field 6 with wire type 0, which matches case 48 in the readers.
					stream.WriteByte(0x30);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.externalCompanyId);
				}
			}

			/// <summary>
			/// Returns the Asite bytes with no length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(ProjectExternalLinks.Asite instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}


		#region Buffer Serializer

		/// <summary>
		/// Order-sensitive comparison. Both lists must have the same Count, and each pair at the
		/// same index must match in path_id and name. Two null lists are equal, a null list never
		/// equals a non-null one even if that one is empty, and a null element equals only a null
		/// element.
		/// </summary>
		public static bool IsShortcutsEquals(System.Collections.Generic.List<ProjectExternalLinks.Shortcut> o0shortcuts, System.Collections.Generic.List<ProjectExternalLinks.Shortcut> o1shortcuts)
		{
			if (o0shortcuts == null)
			{
				if (o1shortcuts == null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (o1shortcuts == null)
				{
					return false;
				}
				else
				{
					// A Count mismatch returns early, so the index loop below never reads past the
					// end of the shorter list.
					if (o0shortcuts.Count != o1shortcuts.Count)
					{
						return false;
					}
					{ var li = 0; var lim = o0shortcuts.Count; while (li < lim) {
						ProjectExternalLinks.Shortcut o0v = o0shortcuts[li];
						ProjectExternalLinks.Shortcut o1v = o1shortcuts[li];
						{
							// Two null elements at the same index count as equal, and the loop
							// moves on to the next index.
							if (o0v == null)
							{
								if (o1v == null)
								{
									// Fast equals - continue
								}
								else
								{
									return false;
								}
							}
							else
							{
								if (o1v == null)
								{
									return false;
								}
								else
								{
									// Elements are compared by content, not by reference, so
									// separately built Shortcut objects with the same strings
									// match.
									if (!string.Equals(o0v.path_id, o1v.path_id))
									{
										return false;
									}
									if (!string.Equals(o0v.name, o1v.name))
									{
										return false;
									}
								}
							}
						}
					li++; } }
					return true;
				}
			}
		}

		/// <summary>
		/// Builds a new list with a new Shortcut for each entry, so the copy shares no Shortcut
		/// objects with the source. Null input returns null. Each entry's properties are read, so
		/// the entries must be non-null.
		/// </summary>
		private static System.Collections.Generic.List<ProjectExternalLinks.Shortcut> CloneShortcuts(System.Collections.Generic.List<ProjectExternalLinks.Shortcut> shortcuts)
		{
			if (shortcuts == null)
				return null;
			var shortcutscopy = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
			foreach (var shortcut in shortcuts)
				shortcutscopy.Add(new ProjectExternalLinks.Shortcut{path_id = shortcut.path_id, name = shortcut.name});
			return shortcutscopy;
		}

		/// <summary>
		/// Compares the five nested messages in turn, each through its own IsEquals, and stops at
		/// the first mismatch. email is not compared, so two roots that differ only in email are
		/// equal.
		/// </summary>
		public static bool IsEquals(ProjectExternalLinks o0, ProjectExternalLinks o1)
		{
			if (o0 == null)
			{
				if (o1 == null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (o1 == null)
				{
					return false;
				}
				else
				{
					if (!ProjectExternalLinks.Procore.IsEquals(o0.procore, o1.procore))
					{
						return false;
					}
					if (!ProjectExternalLinks.Box.IsEquals(o0.box, o1.box))
					{
						return false;
					}
					if (!ProjectExternalLinks.Forge.IsEquals(o0.forge, o1.forge))
					{
						return false;
					}
					if (!ProjectExternalLinks.SharePoint.IsEquals(o0.sharepoint, o1.sharepoint))
					{
						return false;
					}
					if (!ProjectExternalLinks.Asite.IsEquals(o0.asite, o1.asite))
					{
						return false;
					}
					return true;
				}
			}
		}

		/// <summary>
		/// Copies the email reference and clones each nested message through its own Clone, which
		/// returns null for a null member, so null members stay null.
		/// </summary>
		public static ProjectExternalLinks Clone(ProjectExternalLinks _this)
		{
			if (_this == null)
				return null;

			var instance = new ProjectExternalLinks();
			instance.email = _this.email;
			instance.procore = ProjectExternalLinks.Procore.Clone(_this.procore);
			instance.box = ProjectExternalLinks.Box.Clone(_this.box);
			instance.forge = ProjectExternalLinks.Forge.Clone(_this.forge);
			instance.sharepoint = ProjectExternalLinks.SharePoint.Clone(_this.sharepoint);
			instance.asite = ProjectExternalLinks.Asite.Clone(_this.asite);
			return instance;
		}

		/// <summary>
		/// Reads the whole stream as one root message with no length prefix, the form that
		/// SerializeToBytes produces.
		/// </summary>
		public static ProjectExternalLinks Deserialize(System.IO.Stream stream)
		{
			var instance = new ProjectExternalLinks();
			Deserialize(stream, instance);
			return instance;
		}

		public static ProjectExternalLinks DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ProjectExternalLinks();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ProjectExternalLinks DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ProjectExternalLinks();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ProjectExternalLinks Deserialize(byte[] buffer)
		{
			var instance = new ProjectExternalLinks();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ProjectExternalLinks Deserialize(byte[] buffer, ProjectExternalLinks instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Each nested message is read with a length prefix. When the same field appears again, it
		/// merges into the existing nested object instead of replacing it, so Box and SharePoint
		/// shortcut lists grow. Passing a non-empty instance likewise merges the stream into it.
		/// </summary>
		public static ProjectExternalLinks Deserialize(System.IO.Stream stream, ProjectExternalLinks instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Keys 10 through 50 in steps of 8 are fields 1 to 6, all with wire type 2
				// (length-delimited).
				switch (keyByte)
				{
					case 10:
						instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						if (instance.procore == null) instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					case 26:
						if (instance.box == null) instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						continue;
					case 34:
						if (instance.forge == null) instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						continue;
					case 42:
						if (instance.sharepoint == null) instance.sharepoint = ProjectExternalLinks.SharePoint.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.SharePoint.DeserializeLengthDelimited(stream, instance.sharepoint);
						continue;
					case 50:
						if (instance.asite == null) instance.asite = ProjectExternalLinks.Asite.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Asite.DeserializeLengthDelimited(stream, instance.asite);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		/// <summary>
		/// Every nested reader enforces its own limit. If a nested message ends beyond this outer
		/// limit, the next check here throws InvalidOperationException.
		/// </summary>
		public static ProjectExternalLinks DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						if (instance.procore == null) instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					case 26:
						if (instance.box == null) instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						continue;
					case 34:
						if (instance.forge == null) instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						continue;
					case 42:
						if (instance.sharepoint == null) instance.sharepoint = ProjectExternalLinks.SharePoint.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.SharePoint.DeserializeLengthDelimited(stream, instance.sharepoint);
						continue;
					case 50:
						if (instance.asite == null) instance.asite = ProjectExternalLinks.Asite.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Asite.DeserializeLengthDelimited(stream, instance.asite);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		/// <summary>
		/// Caller-supplied length variant of the root reader, with the same merging of repeated
		/// nested fields.
		/// </summary>
		public static ProjectExternalLinks DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks instance)
		{
			long limit = stream.Position + length;
			while(true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						if (instance.procore == null) instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					case 26:
						if (instance.box == null) instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						continue;
					case 34:
						if (instance.forge == null) instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						continue;
					case 42:
						if (instance.sharepoint == null) instance.sharepoint = ProjectExternalLinks.SharePoint.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.SharePoint.DeserializeLengthDelimited(stream, instance.sharepoint);
						continue;
					case 50:
						if (instance.asite == null) instance.asite = ProjectExternalLinks.Asite.DeserializeLengthDelimited(stream);
						else ProjectExternalLinks.Asite.DeserializeLengthDelimited(stream, instance.asite);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		/// <summary>
		/// Writes only the non-null members, in field order 1 to 6. Each nested message goes
		/// through a pooled scratch stream so its byte count can be written as a varint before its
		/// bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ProjectExternalLinks instance)
		{
			if (instance.email != null)
			{
				stream.WriteByte(0xa);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.email);
			}
			if (instance.procore != null)
			{
				stream.WriteByte(0x12);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectExternalLinks.Procore.Serialize(msField, instance.procore);
					// The length is cast to uint to match ReadUInt32 in the readers. Example: a
					// Procore that serializes to 9 bytes is written as 0x12, 0x09, then those 9
					// bytes.
					uint r_procore = (uint)msField.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_procore);
					msField.WriteTo(stream);
				}
			}
			if (instance.box != null)
			{
				stream.WriteByte(0x1a);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectExternalLinks.Box.Serialize(msField, instance.box);
					uint r_box = (uint)msField.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_box);
					msField.WriteTo(stream);
				}
			}
			if (instance.forge != null)
			{
				stream.WriteByte(0x22);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectExternalLinks.Forge.Serialize(msField, instance.forge);
					uint r_forge = (uint)msField.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_forge);
					msField.WriteTo(stream);
				}
			}
			if (instance.sharepoint != null)
			{
				stream.WriteByte(0x2a);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectExternalLinks.SharePoint.Serialize(msField, instance.sharepoint);
					uint r_sharepoint = (uint)msField.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_sharepoint);
					msField.WriteTo(stream);
				}
			}
			if (instance.asite != null)
			{
				stream.WriteByte(0x32);
				using (var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectExternalLinks.Asite.Serialize(msField, instance.asite);
					uint r_asite = (uint)msField.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, r_asite);
					msField.WriteTo(stream);
				}
			}
		}

		/// <summary>
		/// The output has no outer length prefix, so pass it to Deserialize(byte[]) rather than to
		/// DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(ProjectExternalLinks instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
#pragma warning restore CS0168, IDE1006
