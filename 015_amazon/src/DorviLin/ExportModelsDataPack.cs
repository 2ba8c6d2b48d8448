/*
 * Reads and writes a pack of model records as one protocol buffer message whose only field is a
 * repeated list of ExportModelData. The plain Deserialize reads until the end of the stream, which
 * fits a whole buffer or file holding just this pack. The length-delimited and fixed-length forms
 * stop at a computed limit instead. Serialize writes each model as a length-prefixed sub-message,
 * and reading hands each one to ExportModelData.DeserializeLengthDelimited.
 */
namespace DorviLin
{
	public class ExportModelsDataPack
	{
		/// <summary>
		/// Order is kept: models are appended in the order their keys appear and written back in
		/// list order.
		/// </summary>
		public System.Collections.Generic.List<ExportModelData> ModelsData { get; set; }

		public static ExportModelsDataPack Deserialize(System.IO.Stream stream)
		{
			var instance = new ExportModelsDataPack();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportModelsDataPack DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ExportModelsDataPack();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportModelsDataPack DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ExportModelsDataPack();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportModelsDataPack Deserialize(byte[] buffer)
		{
			var instance = new ExportModelsDataPack();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Models from the buffer are appended to any already in the given instance's list.
		/// </summary>
		public static ExportModelsDataPack Deserialize(byte[] buffer, ExportModelsDataPack instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportModelsDataPack Deserialize(System.IO.Stream stream, ExportModelsDataPack instance)
		{
			// Created up front so models can be added to it. An empty input gives an empty list,
			// not null.
			if (instance.ModelsData == null)
				instance.ModelsData = new System.Collections.Generic.List<ExportModelData>();
			while (true)
			{
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						return instance;
					// Key 10 is field 1 with wire type 2. Each occurrence is one length-prefixed
					// model, and the nested call reads its prefix and stops at its own limit.
					case 10:
						instance.ModelsData.Add(ExportModelData.DeserializeLengthDelimited(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportModelsDataPack DeserializeLengthDelimited(System.IO.Stream stream, ExportModelsDataPack instance)
		{
			if (instance.ModelsData == null)
				instance.ModelsData = new System.Collections.Generic.List<ExportModelData>();
			// The limit is the prefix value added to the position after the prefix, so the
			// stream's Position must be readable. Reading past the limit, for example because a
			// nested model overran it, throws.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true) {
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						return instance;
					throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						throw new System.IO.EndOfStreamException();
					case 10:
						instance.ModelsData.Add(ExportModelData.DeserializeLengthDelimited(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}

		public static ExportModelsDataPack DeserializeLength(System.IO.Stream stream, int length, ExportModelsDataPack instance)
		{
			if (instance.ModelsData == null)
				instance.ModelsData = new System.Collections.Generic.List<ExportModelData>();
			long limit = stream.Position + length;
			while (true) {
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						return instance;
					throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				switch (keyByte)
				{
					case -1:
						throw new System.IO.EndOfStreamException();
					case 10:
						instance.ModelsData.Add(ExportModelData.DeserializeLengthDelimited(stream));
						continue;
				}
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
		}
		public static void Serialize(System.IO.Stream stream, ExportModelsDataPack instance)
		{
			// Nothing is written for a null or empty list, so an empty pack serializes to zero
			// bytes. Deserialize turns those zero bytes back into an empty list.
			if (instance.ModelsData != null)
			{
				foreach (var instanceItem in instance.ModelsData)
				{
					stream.WriteByte(10);
					// The model is buffered first so its byte length is known and can be written
					// as a varint ahead of it.
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ExportModelData.Serialize(ms, instanceItem);
						uint msLen = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLen);
						ms.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(ExportModelsDataPack instance)
		{
			// The result is copied out with ToArray before the pooled stream is disposed.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
