// This file was generated automatically, do not edit it.
#pragma warning disable 612 // 'foo' is obsolete
#pragma warning disable 1591 // no xml comment

namespace vim
{
    public class Positionings
    {
        public System.Collections.Generic.List<Positioning> list { get; set; }
        public static Positionings Deserialize(System.IO.Stream stream)
        {
            var instance = new Positionings();
            Deserialize(stream, instance);
            return instance;
        }

        public static Positionings DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Positionings();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Positionings DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Positionings();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Positionings Deserialize(byte[] buffer)
        {
            var instance = new Positionings();
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Positionings Deserialize(byte[] buffer, Positionings instance)
        {
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Positionings Deserialize(System.IO.Stream stream, Positionings instance)
        {
            if(instance.list == null)
                instance.list = new System.Collections.Generic.List<Positioning>();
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
                        instance.list.Add(Positioning.DeserializeLengthDelimited(stream));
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

        public static Positionings DeserializeLengthDelimited(System.IO.Stream stream, Positionings instance)
        {
            if(instance.list == null)
                instance.list = new System.Collections.Generic.List<Positioning>();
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
                        instance.list.Add(Positioning.DeserializeLengthDelimited(stream));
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

        public static Positionings DeserializeLength(System.IO.Stream stream, int length, Positionings instance)
        {
            if(instance.list == null)
                instance.list = new System.Collections.Generic.List<Positioning>();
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
                        instance.list.Add(Positioning.DeserializeLengthDelimited(stream));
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

        public static void Serialize(System.IO.Stream stream, Positionings instance)
        {
            if(instance.list != null)
            {
                foreach(var elem in instance.list)
                {
                    stream.WriteByte(0xa);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Positioning.Serialize(ms, elem);
                        uint externalLength = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)externalLength);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(Positionings instance)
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
