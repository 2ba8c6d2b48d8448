/*
 * Keeps a list of GridDef segments, filters duplicates and unnamed entries when they are added by
 * hand, and reads and writes the list as repeated field 1 of a protocol buffer message. Add calls
 * IsTheSameGridExist, which matches points on x and z within 0.01, before it logs and renames any
 * grid that lacks a name. The Deserialize methods create the list if it is null and then append
 * every decoded GridDef straight to it, so loaded data skips both checks. Serialize writes each
 * grid as its own length-prefixed entry, the form GridDef.DeserializeLengthDelimited reads back.
 */
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// A new instance starts with grids null; it must be set, or created by a Deserialize call,
    /// before Add or IsTheSameGridExist is used, since both walk the list.
    /// </summary>
    public class GridDefCollection
    {
        /// <summary>
        ///     List<Grid>
        ///     Field 1: repeated grids
        /// </summary>
        public System.Collections.Generic.List<GridDef> grids { get; set; }

        /// <summary>
        /// Linear scan that compares only the x and z of start against start and of end against
        /// end, each within 0.01; y and name are ignored, and a segment with its ends swapped does
        /// not match. Example: stored (0,?,0)-(10,?,0) and new (0.005,3,0)-(10.009,3,0) differ by
        /// 0.005 and 0.009, so it returns true.
        /// </summary>
        public bool IsTheSameGridExist(GridDef vimGrid)
        {
            foreach (var grid in grids)
                if (System.Math.Abs(grid.start.x - vimGrid.start.x) < 0.01 &&
                    System.Math.Abs(grid.start.z - vimGrid.start.z) < 0.01 &&
                    System.Math.Abs(grid.end.x - vimGrid.end.x) < 0.01 &&
                    System.Math.Abs(grid.end.z - vimGrid.end.z) < 0.01)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns without adding when a matching grid is already present; this check runs first,
        /// so a nameless duplicate is neither logged nor renamed.
        /// </summary>
        public void Add(GridDef grid)
        {
            if (IsTheSameGridExist(grid)) return;
            // Null and empty names are treated alike.
            var isNameEmpty = string.IsNullOrEmpty(grid.name);
            if (isNameEmpty)
            {
                var message = $"Attempt to add grid without name: ({grid.start}; {grid.end})";
                Log.Warning(message);
                // Renames the caller's own object, so whoever passed the grid in also sees the
                // placeholder name.
                grid.name = "Unnamed";
            }

            grids.Add(grid);
        }

        public static GridDefCollection Deserialize(System.IO.Stream stream)
        {
            var instance = new GridDefCollection();
            Deserialize(stream, instance);
            return instance;
        }

        public static GridDefCollection DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new GridDefCollection();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static GridDefCollection DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new GridDefCollection();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static GridDefCollection Deserialize(byte[] buffer)
        {
            var instance = new GridDefCollection();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static GridDefCollection Deserialize(byte[] buffer, GridDefCollection instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static GridDefCollection Deserialize(System.IO.Stream stream, GridDefCollection instance)
        {
            // Creates the list only when it is missing, so an instance that already holds grids
            // gets the new ones appended.
            if (instance.grids == null)
                instance.grids = new System.Collections.Generic.List<GridDef>();
            while (true)
            {
                var i = stream.ReadByte();
                if (i == -1)
                    break;
                switch (i)
                {
                    case 10:
                        // Tag 10 is field 1 with wire type 2. Each entry carries its own length
                        // prefix and is added without the duplicate or name checks that Add
                        // applies.
                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other field is decoded in full, rejected if its number is 0, and
                        // skipped.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static GridDefCollection DeserializeLengthDelimited(System.IO.Stream stream, GridDefCollection instance)
        {
            if (instance.grids == null)
                instance.grids = new System.Collections.Generic.List<GridDef>();
            // Computes the absolute end from the varint prefix. Landing exactly on it ends the
            // message, going past it throws, and running out of stream before it throws
            // EndOfStreamException.
            var len = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            len += stream.Position;
            while (true)
            {
                if (stream.Position >= len)
                {
                    if (stream.Position == len)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i)
                {
                    case 10:
                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static GridDefCollection DeserializeLength(System.IO.Stream stream, int length, GridDefCollection instance)
        {
            if (instance.grids == null)
                instance.grids = new System.Collections.Generic.List<GridDef>();
            // The caller supplies the byte count instead of a prefix; for length 0 the loop ends
            // at once with an empty but non-null list.
            var endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position >= endPosition)
                {
                    if (stream.Position == endPosition)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }

                var i = stream.ReadByte();
                if (i == -1) throw new System.IO.EndOfStreamException();
                switch (i)
                {
                    case 10:
                        instance.grids.Add(GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) i, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                break;
                        }

                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, GridDefCollection instance)
        {
            // A null list and an empty list both write nothing, so either one reads back as an
            // empty list.
            if (instance.grids != null)
                foreach (var grid in instance.grids)
                {
                    stream.WriteByte(10);
                    // Each grid is first written to a pooled buffer so that its byte count can
                    // come before it as a varint length.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        GridDef.Serialize(ms, grid);
                        var __pos = (uint) ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __pos);
                        ms.WriteTo(stream);
                    }
                }
        }

        /// <summary>
        /// The output has no outer length prefix and matches Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(GridDefCollection instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
