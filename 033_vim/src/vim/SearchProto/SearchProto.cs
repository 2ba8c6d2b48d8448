/*
 * Defines search-condition messages and their protocol buffer encoding, plus two helpers that walk
 * the decoded data. Condition holds optional sub-conditions, each carried as a length-prefixed
 * embedded message whose own class does the nested parsing and writing. SelectionStorages holds a
 * repeated list of slots. The Deserialize families mirror each other: one reads to end of stream,
 * one reads a varint length prefix and stops at it, and one stops at a caller-given length.
 * TraverseStorage collects SelectionCondition leaves from a decoded Condition tree, and GetSlot
 * looks up a slot by storage hash.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim.SearchProto
{
    /// <summary>
    /// Field numbers are 1 set_cond, 2 prop_cond, 3 box_cond, 4 smart_selection_cond and 5
    /// selection_cond. All are length-delimited, giving key bytes 10, 18, 26, 34 and 42 (field
    /// &lt;&lt; 3 | 2).
    /// </summary>
    public class Condition
    {
        /// <summary>
        /// Depth-first walk that calls action once per SelectionCondition reached. Only the first
        /// non-null of set_cond, smart_selection_cond and selection_cond is followed, in that
        /// order, so a Condition holding both a set and a selection visits only the set branch.
        /// prop_cond and box_cond are never visited. Example: expression tokens
        /// [CONDITION(selection A), a non-condition token, CONDITION(smart selection of B and C)]
        /// produce calls for A, B, C in that order.
        /// </summary>
        public static void TraverseStorage(Condition condition, Action<SelectionCondition> action)
        {
            if (condition.set_cond != null)
            {
                var set = condition.set_cond.@set;
                if (set != null)
                {
                    // Only tokens of type CONDITION carry a nested condition; other token types
                    // are passed over without being inspected.
                    foreach (var token in set.expression)
                    {
                        if (token.type == Set.Token.TokenType.CONDITION)
                            TraverseStorage(token.condition, action);
                    }
                }
            }
            else if (condition.smart_selection_cond != null)
            {
                // Each item is itself a Condition, so smart selections can nest further sets,
                // smart selections or selections, and the recursion follows them all.
                foreach (var item in condition.smart_selection_cond.items)
                    TraverseStorage(item, action);
            }
            else if (condition.selection_cond != null)
            {
                // Leaf case: the action receives a reference to the decoded object, so changes it
                // makes are visible in the tree.
                action(condition.selection_cond);
            }
        }
        /// <summary>
        /// element set membership condition
        /// </summary>
        public SetCondition set_cond { get; set; }

        /// <summary>
        /// element property condition
        /// </summary>
        public PropertyCondition prop_cond { get; set; }

        /// <summary>
        /// element geometry condition
        /// </summary>
        public SectionBoxCondition box_cond { get; set; }
        /// <summary>
        /// smart_selection_cond and selection_cond, together with set_cond, are the only fields
        /// TraverseStorage descends into.
        /// </summary>
        public SmartSelectionCondition smart_selection_cond { get; set; }
        public SelectionCondition selection_cond { get; set; }

        /// <summary>
        /// Reads to end of stream, so the stream should hold exactly one Condition.
        /// </summary>
        public static Condition Deserialize(Stream stream)
        {
            var instance = new Condition();
            Deserialize(stream, instance);
            return instance;
        }

        public static Condition DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Condition();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Condition DeserializeLength(Stream stream, int length)
        {
            var instance = new Condition();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Condition Deserialize(byte[] buffer)
        {
            var instance = new Condition();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Condition Deserialize(byte[] buffer, Condition instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core end-of-stream reader. Each embedded field is read with the child's
        /// DeserializeLengthDelimited, which consumes its own length prefix, so the outer loop
        /// resumes right after the child's last byte.
        /// </summary>
        public static Condition Deserialize(Stream stream, Condition instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // When the field is already set, either by an earlier occurrence in the
                        // same stream or in a caller-supplied instance, the new bytes are merged
                        // into the existing object instead of replacing it. This follows protocol
                        // buffer rules for embedded messages.
                        if (instance.set_cond == null)
                            instance.set_cond = SetCondition.DeserializeLengthDelimited(stream);
                        else
                            SetCondition.DeserializeLengthDelimited(stream, instance.set_cond);
                        continue;
                    case 18:
                        if (instance.prop_cond == null)
                            instance.prop_cond = PropertyCondition.DeserializeLengthDelimited(stream);
                        else
                            PropertyCondition.DeserializeLengthDelimited(stream, instance.prop_cond);
                        continue;
                    case 26:
                        if (instance.box_cond == null)
                            instance.box_cond = SectionBoxCondition.DeserializeLengthDelimited(stream);
                        else
                            SectionBoxCondition.DeserializeLengthDelimited(stream, instance.box_cond);
                        continue;
                    case 34:
                        if (instance.smart_selection_cond == null)
                            instance.smart_selection_cond = SmartSelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.smart_selection_cond);
                        continue;
                    case 42:
                        if (instance.selection_cond == null)
                            instance.selection_cond = SelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SelectionCondition.DeserializeLengthDelimited(stream, instance.selection_cond);
                        continue;
                    default:
                        // Field numbers above 5, or these numbers arriving with another wire type,
                        // land here and are skipped; only field 0 is rejected.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Bounded variant: reads a varint length, then stops exactly at Position + length, so the
        /// stream must be seekable. Nested children set their own inner limits, so a child that
        /// reads past its declared size throws inside its own loop before this one checks.
        /// </summary>
        public static Condition DeserializeLengthDelimited(Stream stream, Condition instance)
        {
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                // Position past the limit means the last field's value crossed the declared end of
                // this Condition.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Running out of data before the limit means the length prefix promised more bytes
                // than exist.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        if (instance.set_cond == null)
                            instance.set_cond = SetCondition.DeserializeLengthDelimited(stream);
                        else
                            SetCondition.DeserializeLengthDelimited(stream, instance.set_cond);
                        continue;
                    case 18:
                        if (instance.prop_cond == null)
                            instance.prop_cond = PropertyCondition.DeserializeLengthDelimited(stream);
                        else
                            PropertyCondition.DeserializeLengthDelimited(stream, instance.prop_cond);
                        continue;
                    case 26:
                        if (instance.box_cond == null)
                            instance.box_cond = SectionBoxCondition.DeserializeLengthDelimited(stream);
                        else
                            SectionBoxCondition.DeserializeLengthDelimited(stream, instance.box_cond);
                        continue;
                    case 34:
                        if (instance.smart_selection_cond == null)
                            instance.smart_selection_cond = SmartSelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.smart_selection_cond);
                        continue;
                    case 42:
                        if (instance.selection_cond == null)
                            instance.selection_cond = SelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SelectionCondition.DeserializeLengthDelimited(stream, instance.selection_cond);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Same loop with a caller-given length, used when an outer frame already carries the size;
        /// no prefix is read here.
        /// </summary>
        public static Condition DeserializeLength(Stream stream, int length, Condition instance)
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
                        if (instance.set_cond == null)
                            instance.set_cond = SetCondition.DeserializeLengthDelimited(stream);
                        else
                            SetCondition.DeserializeLengthDelimited(stream, instance.set_cond);
                        continue;
                    case 18:
                        if (instance.prop_cond == null)
                            instance.prop_cond = PropertyCondition.DeserializeLengthDelimited(stream);
                        else
                            PropertyCondition.DeserializeLengthDelimited(stream, instance.prop_cond);
                        continue;
                    case 26:
                        if (instance.box_cond == null)
                            instance.box_cond = SectionBoxCondition.DeserializeLengthDelimited(stream);
                        else
                            SectionBoxCondition.DeserializeLengthDelimited(stream, instance.box_cond);
                        continue;
                    case 34:
                        if (instance.smart_selection_cond == null)
                            instance.smart_selection_cond = SmartSelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.smart_selection_cond);
                        continue;
                    case 42:
                        if (instance.selection_cond == null)
                            instance.selection_cond = SelectionCondition.DeserializeLengthDelimited(stream);
                        else
                            SelectionCondition.DeserializeLengthDelimited(stream, instance.selection_cond);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Writes fields in number order and skips nulls, so a Condition with nothing set
        /// serializes to zero bytes and decodes back to all-null fields.
        /// </summary>
        public static void Serialize(Stream stream, Condition instance)
        {
            if (instance.set_cond != null)
            {
                stream.WriteByte(10);
                // The child is serialized into a scratch stream first because the varint length
                // must precede the body and is only known after encoding. Example: a 5-byte child
                // body produces key 10, length byte 5, then the 5 bytes.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SetCondition.Serialize(ms, instance.set_cond);
                    // ms.Length counts only this child's bytes, since a new scratch stream is
                    // obtained for each field.
                    var length_set_cond = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_set_cond);
                    // WriteTo copies the buffered body after the prefix; the scratch stream is
                    // disposed back to the manager when the using block ends.
                    ms.WriteTo(stream);
                }
            }

            if (instance.prop_cond != null)
            {
                stream.WriteByte(18);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    PropertyCondition.Serialize(ms, instance.prop_cond);
                    var length_prop_cond = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_prop_cond);
                    ms.WriteTo(stream);
                }
            }

            if (instance.box_cond != null)
            {
                stream.WriteByte(26);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SectionBoxCondition.Serialize(ms, instance.box_cond);
                    var length_box_cond = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_box_cond);
                    ms.WriteTo(stream);
                }
            }

            if (instance.smart_selection_cond != null)
            {
                stream.WriteByte(34);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SmartSelectionCondition.Serialize(ms, instance.smart_selection_cond);
                    var length_smart_selection_cond = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_smart_selection_cond);
                    ms.WriteTo(stream);
                }
            }

            if (instance.selection_cond != null)
            {
                stream.WriteByte(42);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SelectionCondition.Serialize(ms, instance.selection_cond);
                    var length_selection_cond = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_selection_cond);
                    ms.WriteTo(stream);
                }
            }

        }

        /// <summary>
        /// Produces the body with no outer length prefix, so read it back with Deserialize(byte[])
        /// rather than a length-delimited reader.
        /// </summary>
        public static byte[] SerializeToBytes(Condition instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Holds repeated field 1, made of embedded SelectionStorageSlot messages, plus a lookup
    /// helper.
    /// </summary>
    public class SelectionStorages
    {
        /// <summary>
        /// Linear scan that returns the first slot whose storage_hash equals the argument, or null
        /// when there is no match or slots is null. If several slots share a hash, only the
        /// earliest is returned. Each call walks the list from the start.
        /// </summary>
        public SelectionStorageSlot GetSlot(long storage_hash)
        {
            if (slots != null)
            {
                foreach (var slot in slots)
                {
                    if (slot.storage_hash == storage_hash)
                        return slot;
                }
            }
            return null;
        }

        /// <summary>
        /// matching storage hashes
        /// </summary>
        public List<SelectionStorageSlot> slots { get; set; }

        public static SelectionStorages Deserialize(Stream stream)
        {
            var instance = new SelectionStorages();
            Deserialize(stream, instance);
            return instance;
        }

        public static SelectionStorages DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SelectionStorages();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SelectionStorages DeserializeLength(Stream stream, int length)
        {
            var instance = new SelectionStorages();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SelectionStorages Deserialize(byte[] buffer)
        {
            var instance = new SelectionStorages();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SelectionStorages Deserialize(byte[] buffer, SelectionStorages instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SelectionStorages Deserialize(Stream stream, SelectionStorages instance)
        {
            // slots is created up front, so a message with no field 1 still decodes to an empty
            // list, not null. An instance that already has slots keeps them, and new ones are
            // appended.
            if (instance.slots == null)
                instance.slots = new List<SelectionStorageSlot>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // Each field-1 record is one slot, appended in stream order; duplicate
                        // hashes are kept as separate entries.
                        instance.slots.Add(SelectionStorageSlot.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        public static SelectionStorages DeserializeLengthDelimited(Stream stream, SelectionStorages instance)
        {
            // The same empty-list guarantee as the unbounded reader, applied before the length
            // prefix is read.
            if (instance.slots == null)
                instance.slots = new List<SelectionStorageSlot>();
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
                        instance.slots.Add(SelectionStorageSlot.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        public static SelectionStorages DeserializeLength(Stream stream, int length, SelectionStorages instance)
        {
            // Also creates the list before reading, so a length of 0 yields an empty list.
            if (instance.slots == null)
                instance.slots = new List<SelectionStorageSlot>();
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
                        instance.slots.Add(SelectionStorageSlot.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }


            return instance;
        }

        /// <summary>
        /// Each slot becomes its own field-1 record with its own length prefix. A null list and an
        /// empty list both write nothing and both read back as an empty list, so null does not
        /// survive a round trip.
        /// </summary>
        public static void Serialize(Stream stream, SelectionStorages instance)
        {
            if (instance.slots != null)
            {
                foreach (var itemslots in instance.slots)
                {
                    stream.WriteByte(10);
                    // Scratch stream, taken once per slot, for the same length-before-body reason
                    // as in Condition.Serialize.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SelectionStorageSlot.Serialize(ms, itemslots);
                        var length_slots = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length_slots);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Output has no outer length prefix; pair it with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SelectionStorages instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
