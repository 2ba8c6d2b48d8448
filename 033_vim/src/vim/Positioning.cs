// This file was generated automatically, do not edit it.
#pragma warning disable 612 // 'foo' is obsolete
#pragma warning disable 1591 // no xml comment

namespace vim
{
    public class Positioning
    {
        public string Name { get; set; }
        public Transform_d Transform { get; set; }
        public static Positioning Deserialize(System.IO.Stream stream)
        {
            var instance = new Positioning();
            Deserialize(stream, instance);
            return instance;
        }

        public static Positioning DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Positioning();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Positioning DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Positioning();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Positioning Deserialize(byte[] buffer)
        {
            var instance = new Positioning();
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Positioning Deserialize(byte[] buffer, Positioning instance)
        {
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Positioning Deserialize(System.IO.Stream stream, Positioning instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 10:
                        instance.Name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        if(instance.Transform == null)
                            instance.Transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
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

        public static Positioning DeserializeLengthDelimited(System.IO.Stream stream, Positioning instance)
        {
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
                    case 10:
                        instance.Name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        if(instance.Transform == null)
                            instance.Transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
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

        public static Positioning DeserializeLength(System.IO.Stream stream, int length, Positioning instance)
        {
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
                    case 10:
                        instance.Name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        if(instance.Transform == null)
                            instance.Transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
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

        public static void Serialize(System.IO.Stream stream, Positioning instance)
        {
            if(instance.Name != null)
            {
                stream.WriteByte(0xa);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Name);
            }
            if(instance.Transform != null)
            {
                stream.WriteByte(0x12);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Transform_d.Serialize(ms, instance.Transform);
                    uint externalLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)externalLength);
                    ms.WriteTo(stream);
                }
            }
        }

        public static byte[] SerializeToBytes(Positioning instance)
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
