/*
 * Holds the outcome of restoring one old task, and reads and writes it in the protocol buffers
 * wire format. The constructor sets a status and, when an old task is given, copies that task's
 * project and scene details and its revision. The three readers share one field switch and differ
 * only in where they stop. Serialize writes the same key bytes those readers expect. Because this
 * is a record, two results compare equal when all their fields hold equal values.
 */
using MigrateOldTask = Scheduler.Library.MigrateOldTask;
namespace Scheduler.Proto
{
    using Scheduler.Library;
    using SilentOrbit.ProtocolBuffers;
    using System;
    using System.IO;

    public record RestoreResult
	{
        private RestoreStatus _status;
        private string _projectPath;
        private string _projectTitle;
        private string _projectBucketId;
        private string _sceneExternalUuid;
        private string _sceneOriginalName;
        private int _originalRevisionNumber;
		public RestoreStatus Status
        {
            get => _status;
            set => _status = value;
        }

		public string ProjectPath
        {
            get => _projectPath;
            set => _projectPath = value;
        }

		public string ProjectTitle
        {
            get => _projectTitle;
            set => _projectTitle = value;
        }

		public string ProjectBucketId
        {
            get => _projectBucketId;
            set => _projectBucketId = value;
        }

		public string SceneExternalUuid
        {
            get => _sceneExternalUuid;
            set => _sceneExternalUuid = value;
        }

		public string SceneOriginalName
        {
            get => _sceneOriginalName;
            set => _sceneOriginalName = value;
        }

		public int OriginalRevisionNumber
        {
            get => _originalRevisionNumber;
            set => _originalRevisionNumber = value;
        }

		/// <summary>
		/// Both parameters are optional, so new RestoreResult() gives Status Ok, every string null
		/// and a revision of 0. The parameterless reader overloads start from exactly that
		/// instance.
		/// </summary>
		public RestoreResult(RestoreStatus status = RestoreStatus.Ok, MigrateOldTask.OldTask? oldTask = null)
        {
            Status = status;
            if (oldTask != null)
            {
                ProjectPath = oldTask.ProjectPath;
                ProjectTitle = oldTask.ProjectTitle;
                ProjectBucketId = oldTask.BucketId;
                // Stores the old task's revision as is, e.g. OriginalRevision 4 gives 4.
                OriginalRevisionNumber = oldTask.OriginalRevision;
                SceneExternalUuid = oldTask.SceneExternalUuid;
                SceneOriginalName = oldTask.SceneOriginalName;
            }
        }

		public static RestoreResult Deserialize(Stream stream)
		{
			RestoreResult instance = new RestoreResult();
			return Deserialize(stream, instance);
		}

		public static RestoreResult DeserializeLengthDelimited(Stream stream)
		{
			RestoreResult instance = new RestoreResult();
			return DeserializeLengthDelimited(stream, instance);
		}

		public static RestoreResult DeserializeLength(Stream stream, int length)
		{
			RestoreResult instance = new RestoreResult();
			return DeserializeLength(stream, length, instance);
		}

		public static RestoreResult Deserialize(byte[] buffer)
		{
			RestoreResult instance = new RestoreResult();
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}

		public static RestoreResult Deserialize(byte[] buffer, RestoreResult instance)
		{
			using (var ms = new MemoryStream(buffer))
				return Deserialize(ms, instance);
		}

		/// <summary>
		/// Only Status is reset, to Ok. The other fields keep what the passed instance held unless
		/// the input carries them. Key bytes follow (field &lt;&lt; 3) | wire type: 34 = 4 &lt;&lt;
		/// 3 | 2 is field 4, a string, and 56 = 7 &lt;&lt; 3 | 0 is field 7, a varint.
		/// </summary>
		public static RestoreResult Deserialize(Stream stream, RestoreResult instance)
		{
			instance.Status = RestoreStatus.Ok;
			while (true)
			{
				int keyByte = stream.ReadByte();
				// Reading stops at the end of the stream, so the stream must contain this message
				// alone. Empty input leaves only the reset Status.
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						instance.Status = (RestoreStatus)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ProjectPath = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.ProjectTitle = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.ProjectBucketId = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.SceneExternalUuid = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.SceneOriginalName = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.OriginalRevisionNumber = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// ReadKey decodes the full key from the byte already read, a key with
						// field number 0 is rejected as corrupt input, and SkipKey discards the
						// payload of any field this record does not define.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static RestoreResult DeserializeLengthDelimited(Stream stream, RestoreResult instance)
		{
			instance.Status = RestoreStatus.Ok;
			// The prefix is an unsigned 32-bit varint, added to the position just after it. For
			// example, a one-byte prefix of 12 read at position 5 leaves Position at 6, so the
			// limit is 18.
			uint length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				// Landing exactly on the limit ends the message. Going past it means the last
				// field crossed the boundary.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit counts as truncated input, not as a normal
				// end.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Status = (RestoreStatus)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ProjectPath = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.ProjectTitle = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.ProjectBucketId = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.SceneExternalUuid = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.SceneOriginalName = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.OriginalRevisionNumber = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static RestoreResult DeserializeLength(Stream stream, int length, RestoreResult instance)
		{
			instance.Status = RestoreStatus.Ok;
			// The caller gives the byte count directly, so no prefix is read and the limit is
			// counted from the current position.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Status = (RestoreStatus)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.ProjectPath = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.ProjectTitle = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.ProjectBucketId = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.SceneExternalUuid = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.SceneOriginalName = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.OriginalRevisionNumber = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Status and OriginalRevisionNumber are always written, even when zero. The five strings
		/// are written only when non-null, so a null string reads back as null while an empty one
		/// reads back as empty.
		/// </summary>
		public static void Serialize(Stream stream, RestoreResult instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
			if (instance.ProjectPath != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.ProjectPath);
			}
			if (instance.ProjectTitle != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, instance.ProjectTitle);
			}
			if (instance.ProjectBucketId != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteString(stream, instance.ProjectBucketId);
			}
			if (instance.SceneExternalUuid != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteString(stream, instance.SceneExternalUuid);
			}
			if (instance.SceneOriginalName != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteString(stream, instance.SceneOriginalName);
			}
			stream.WriteByte(56);
			// A negative revision is sign-extended into a 64-bit varint, and the (int) cast on
			// read restores it: -2 round-trips to -2.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.OriginalRevisionNumber);
		}

		/// <summary>
		/// This serializes into a pooled stream and copies the bytes out with ToArray, so the
		/// caller owns the returned array.
		/// </summary>
		public static byte[] SerializeToBytes(RestoreResult instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
