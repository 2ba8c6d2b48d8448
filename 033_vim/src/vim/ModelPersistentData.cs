// This file was generated automatically, do not edit it.
#pragma warning disable 612 // 'foo' is obsolete
#pragma warning disable 1591 // no xml comment

namespace vim
{
    public class ModelPersistentData
    {
        public ulong EvvirelId { get; set; }
        public bool ModelPresentInProject { get; set; }
        public System.Collections.Generic.List<ModelProperty> ModelProperties { get; set; }
        public static ModelPersistentData Deserialize(System.IO.Stream stream)
        {
            var instance = new ModelPersistentData();
            Deserialize(stream, instance);
            return instance;
        }

        public static ModelPersistentData DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new ModelPersistentData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ModelPersistentData DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new ModelPersistentData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ModelPersistentData Deserialize(byte[] buffer)
        {
            var instance = new ModelPersistentData();
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ModelPersistentData Deserialize(byte[] buffer, ModelPersistentData instance)
        {
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ModelPersistentData Deserialize(System.IO.Stream stream, ModelPersistentData instance)
        {
            if(instance.ModelProperties == null)
                instance.ModelProperties = new System.Collections.Generic.List<ModelProperty>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 9:
                        instance.EvvirelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        break;
                    case 16:
                        instance.ModelPresentInProject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 26:
                        instance.ModelProperties.Add(ModelProperty.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                if(key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        break;
                }
            }
            return instance;
        }

        public static ModelPersistentData DeserializeLengthDelimited(System.IO.Stream stream, ModelPersistentData instance)
        {
            if(instance.ModelProperties == null)
                instance.ModelProperties = new System.Collections.Generic.List<ModelProperty>();
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 9:
                        instance.EvvirelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        break;
                    case 16:
                        instance.ModelPresentInProject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 26:
                        instance.ModelProperties.Add(ModelProperty.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                if(key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        break;
                }
            }
            return instance;
        }

        public static ModelPersistentData DeserializeLength(System.IO.Stream stream, int length, ModelPersistentData instance)
        {
            if(instance.ModelProperties == null)
                instance.ModelProperties = new System.Collections.Generic.List<ModelProperty>();
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 9:
                        instance.EvvirelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                        break;
                    case 16:
                        instance.ModelPresentInProject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        break;
                    case 26:
                        instance.ModelProperties.Add(ModelProperty.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                if(key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }
                        break;
                }
            }
            return instance;
        }

        public static void Serialize(System.IO.Stream stream, ModelPersistentData instance)
        {
            stream.WriteByte(0x9);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFixed64(stream, (ulong)instance.EvvirelId);
            stream.WriteByte(0x10);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.ModelPresentInProject);
            if(instance.ModelProperties != null)
            {
                foreach(var elem in instance.ModelProperties)
                {
                    stream.WriteByte(0x1a);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ModelProperty.Serialize(ms, elem);
                        uint externalLength = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)externalLength);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(ModelPersistentData instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
#pragma warning restore 612
#pragma warning restore 1591
