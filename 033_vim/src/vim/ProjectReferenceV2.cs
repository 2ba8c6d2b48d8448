/*
 * Describes where a project comes from as a schema, a path or identifier string, and a
 * modification time, and encodes it in protocol buffer form. Identity is Schema plus Value:
 * Equals, IsSameAs and GetHashCode ignore ModifiedAt, but IsDifferentFromCloud also checks it. The
 * schema-specific accessors return Value only under the matching schema. Deserialization fills the
 * struct through a ref so callers can reuse a local, and it resets Schema first.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;

namespace vim {
    /// <summary>
    /// Identifies the origin of the project reference
    /// </summary>
    public enum ProjectReferenceSchema {
        EmptySchema = 0,
        Revit = 1,
        Cloud = 2,
        REX = 3,
        BIM360 = 4,
        /// <summary>
        /// Bucket, BucketName and File continue from Local as 6, 7 and 8. FilePath and the names on
        /// the next line are aliases sharing existing values, so ToString on such a value may print
        /// either name.
        /// </summary>
        Local = 5, Bucket, BucketName, File, FilePath = File, // the project picker's FilePath (ProjectItem.ToProjectReferenceV2) is the path the list looks up as File
        // The scheduler's (020) names: a project by its file path, by its cloud uuid, a local one, none.
        LOCAL_PATH = File, UUID = Cloud, Compact = Local, ProjectReferenceSchemaUnknown = EmptySchema,
    }

    /// <summary>
    /// Information contains the project reference id or path`and a date for the latest valid data
    /// </summary>
    public struct ProjectReferenceV2 : IEquatable<ProjectReferenceV2>
    {
        #region SCS Interface

        /// <summary>
        /// Identifies the source of the project; Revit, cloud, REX, etc.
        /// </summary>
        public ProjectReferenceSchema Schema { get; set; }

        /// <summary>
        /// A URI or UUID of the project as used by the Schema.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// A UTC time indicating newest latest entity referencing this project
        /// </summary>
        public DateTime ModifiedAt { get; set; }

        #endregion

			
        /// <summary>
        /// REX counts as cloud here, yet Uuid below returns Value only for Cloud.
        /// </summary>
        public readonly bool IsCloud => Schema switch {
	        ProjectReferenceSchema.Cloud => true,
	        ProjectReferenceSchema.REX => true,
	        _ => false,
        };
        
        /// <summary>
        /// Any other schema gives an empty string, not null, so an absent path looks the same as an
        /// empty Value.
        /// </summary>
        public string LocalPath => Schema == ProjectReferenceSchema.Local ? Value : string.Empty;

        public string Uuid => Schema == ProjectReferenceSchema.Cloud ? Value : string.Empty;

        /// <summary>
        /// Checks if the instance of the project is different from a cloud-verified version.
        /// </summary>
        /// <param name="cloudReference">A cloud-verified ProjectReference</param>
        /// <returns>False if the current version is cloud-verified, and does not need to be refreshed from the cloud again</returns>
        public bool IsDifferentFromCloud(in ProjectReferenceV2 cloudReference) {
            // Returns false only when the timestamps match, this reference is Cloud, and the
            // values are ordinally equal. For example, a Local reference always returns true,
            // whatever the other reference holds.
            if (this.ModifiedAt != cloudReference.ModifiedAt)
                return true;

            if (this.Schema != ProjectReferenceSchema.Cloud)
                return true;

            if (!string.Equals(Value, cloudReference.Value))
                return true;

            return false;
        }

        public bool IsSameAs(in ProjectReferenceV2 other) => Equals(other);

        public override bool Equals(object obj) {
            return obj is ProjectReferenceV2 prj && Equals(prj);
        }

        /// <summary>
        /// Combines only the fields Equals compares, so equal references hash alike; a null Value
        /// contributes zero. For example, Schema Cloud (2) becomes 794 XOR the string's hash.
        /// </summary>
        public override int GetHashCode() {
            return ((int)Schema * 397) ^ (Value != null ? Value.GetHashCode() : 0);
        }

        public bool Equals(ProjectReferenceV2 other) {
            return Schema == other.Schema && Value == other.Value;
        }

        public override string ToString() => $"Project ({Schema} : {Value})";

        public static ProjectReferenceV2 Deserialize(Stream stream) {
            var instance = default(ProjectReferenceV2);
            Deserialize(stream, ref instance);
            return instance;
        }

        public static ProjectReferenceV2 DeserializeLengthDelimited(Stream stream) {
            var instance = default(ProjectReferenceV2);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static ProjectReferenceV2 DeserializeLength(Stream stream, int length) {
            var instance = default(ProjectReferenceV2);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static ProjectReferenceV2 Deserialize(byte[] buffer) {
            var instance = default(ProjectReferenceV2);
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static ProjectReferenceV2 Deserialize(byte[] buffer, ref ProjectReferenceV2 instance) {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static ProjectReferenceV2 Deserialize(Stream stream, ref ProjectReferenceV2 instance) {
            // Resetting Schema makes a message without field 1 yield EmptySchema. Value and
            // ModifiedAt keep what the passed instance held if their fields are absent.
            instance.Schema = ProjectReferenceSchema.EmptySchema;
            while (true) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, ref instance);
            }

            return instance;
        }

        public static ProjectReferenceV2 DeserializeLengthDelimited(Stream stream, ref ProjectReferenceV2 instance) {
            instance.Schema = ProjectReferenceSchema.EmptySchema;
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadUntil(stream, limit, ref instance);
            return instance;
        }

        public static ProjectReferenceV2 DeserializeLength(Stream stream, int length, ref ProjectReferenceV2 instance) {
            instance.Schema = ProjectReferenceSchema.EmptySchema;
            ReadUntil(stream, stream.Position + length, ref instance);
            return instance;
        }

        private static void ReadUntil(Stream stream, long limit, ref ProjectReferenceV2 instance) {
            while (stream.Position < limit) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, ref instance);
            }

            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
        }

        private static void ReadField(Stream stream, int keyByte, ref ProjectReferenceV2 instance) {
            switch (keyByte) {
                case 8:
                    // Field 1 is a varint. The 64-bit value is narrowed to int before the cast to
                    // the enum, so numbers outside the declared members still load.
                    instance.Schema = (ProjectReferenceSchema)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    instance.Value = ProtocolParser.ReadString(stream);
                    break;
                case 24:
                    // Field 3 holds DateTime ticks. The kind is not stored, so the result has Kind
                    // Unspecified.
                    instance.ModifiedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, ProjectReferenceV2 instance) {
            // Schema and ModifiedAt are always written, even at their defaults, while a null Value
            // is omitted.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Schema);

            var valueText = instance.Value;
            if (valueText != null) {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, valueText);
            }

            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.ModifiedAt.Ticks);
        }

        public static byte[] SerializeToBytes(ProjectReferenceV2 instance) {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }



}
