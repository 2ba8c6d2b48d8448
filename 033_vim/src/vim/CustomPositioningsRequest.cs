// This file was generated automatically, do not edit it.
#pragma warning disable 612 // 'foo' is obsolete
#pragma warning disable 1591 // no xml comment

namespace vim
{
    public class CustomPositioningsRequest
    {
         public static CustomPositioningsRequest Deserialize(System.IO.Stream stream)
        {
            var instance = new CustomPositioningsRequest();
            Deserialize(stream, instance);
            return instance;
        }

        public static CustomPositioningsRequest DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new CustomPositioningsRequest();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CustomPositioningsRequest DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new CustomPositioningsRequest();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CustomPositioningsRequest Deserialize(byte[] buffer)
        {
            var instance = new CustomPositioningsRequest();
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static CustomPositioningsRequest Deserialize(byte[] buffer, CustomPositioningsRequest instance)
        {
            using(var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static CustomPositioningsRequest Deserialize(System.IO.Stream stream, CustomPositioningsRequest instance)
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

        public static CustomPositioningsRequest DeserializeLengthDelimited(System.IO.Stream stream, CustomPositioningsRequest instance)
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

        public static CustomPositioningsRequest DeserializeLength(System.IO.Stream stream, int length, CustomPositioningsRequest instance)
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

        public static void Serialize(System.IO.Stream stream, CustomPositioningsRequest instance)
        {
        }

        public static byte[] SerializeToBytes(CustomPositioningsRequest instance)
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
