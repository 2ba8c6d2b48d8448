/*
 * Holds one clash test's summary: status codes, counts, default values, creation and run dates
 * with the users involved, review tallies, a tag list and an identifier string. It converts that
 * summary to and from the Protocol Buffers wire format through the SilentOrbit ProtocolParser
 * helpers. Serialize writes every field in ascending field-number order. The three Deserialize
 * families read the same key set and differ only in where the message ends: at end of stream,
 * after a varint length prefix, or after a length the caller passes in. All reading funnels into
 * the three overloads that take an existing instance, so the other overloads only create the
 * object or wrap a byte array in a MemoryStream.
 */
namespace Evvirel.Clashes
{
  /// <summary>
  /// Fields 1 to 15 are TestName through DeadlineDefault and fields 16 to 27 are CreatedDate
  /// through Guid. These numbers are fixed by literal key bytes in Serialize and in all three
  /// readers, so renumbering a field means editing all four places together.
  /// </summary>
  public class SClashesTestWrapper
  {
    public string TestName { get; set; }

    /// <summary>
    /// Int properties go on the wire as ulong varints. A negative value such as -1 is sign-extended
    /// to 0xFFFFFFFFFFFFFFFF and takes ten bytes. The readers cast the result back to int, which in
    /// the default unchecked context keeps the low 32 bits and yields -1 again.
    /// </summary>
    public int ClashDetectionStatus { get; set; }

    public int IssueTrackerSyncStatus { get; set; }

    public string LockedBy { get; set; }

    /// <summary>
    /// Long counts use the same ulong varint path, so a negative count survives a round trip
    /// through the (ulong) and (long) casts but costs ten bytes on the wire.
    /// </summary>
    public long ClashesCount { get; set; }

    public long GroupsCount { get; set; }

    public long ClashingCount { get; set; }

    public long ResolvedCount { get; set; }

    public long NewCount { get; set; }

    public long IssuesCount { get; set; }

    public string StampDefault { get; set; }

    public string CustomTypeDefault { get; set; }

    public string AssigneeDefault { get; set; }

    public int PriorityDefault { get; set; }

    public string DeadlineDefault { get; set; }

    /// <summary>
    /// Dates travel as their Ticks value and are rebuilt with the DateTime(long) constructor, which
    /// gives DateTimeKind.Unspecified, so a Utc or Local kind is not preserved. An unset default
    /// DateTime is still written, as ticks 0.
    /// </summary>
    public global::System.DateTime CreatedDate { get; set; }

    public string CreatedBy { get; set; }

    public global::System.DateTime LastClashRunDate { get; set; }

    public string LastClashRunBy { get; set; }

    public global::System.DateTime LastIssueSyncDate { get; set; }

    public string LastIssueSyncBy { get; set; }

    public int NotReviewed { get; set; }

    public int Reviewed { get; set; }

    public int OnHold { get; set; }

    public int Approved { get; set; }

    /// <summary>
    /// The readers replace a null list with an empty one before reading. Each tag is read or
    /// written as its own field 26 entry, so tag order on the wire is list order.
    /// </summary>
    public global::System.Collections.Generic.List<string> Tags { get; set; }

    /// <summary>
    /// Stored as a string, not System.Guid, and written as field 27 only when it is non-null.
    /// </summary>
    public string Guid { get; set; }

    /// <summary>
    /// Starts from a fresh instance, so every property not present in the stream keeps its default,
    /// and Tags ends up empty rather than null.
    /// </summary>
    public static SClashesTestWrapper Deserialize(global::System.IO.Stream stream)
    {
      var instance = new SClashesTestWrapper();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects the stream to start with a varint byte count. Reading stops after exactly that many
    /// bytes, so data after this message is left in the stream for the caller.
    /// </summary>
    public static SClashesTestWrapper DeserializeLengthDelimited(global::System.IO.Stream stream)
    {
      var instance = new SClashesTestWrapper();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// The caller supplies the byte count, so no prefix is read from the stream.
    /// </summary>
    public static SClashesTestWrapper DeserializeLength(global::System.IO.Stream stream, int length)
    {
      var instance = new SClashesTestWrapper();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole buffer is treated as a single message with no length prefix.
    /// </summary>
    public static SClashesTestWrapper Deserialize(byte[] buffer)
    {
      var instance = new SClashesTestWrapper();
      using(var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Merges into the given instance. Fields present in the buffer overwrite the old values,
    /// absent fields keep theirs, and tags are appended to the existing list.
    /// </summary>
    public static SClashesTestWrapper Deserialize(byte[] buffer, SClashesTestWrapper instance)
    {
      using(var ms = new global::System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// The only normal exit is end of stream, so the stream must hold this message and nothing
    /// after it. Any trailing bytes would be parsed as further fields.
    /// </summary>
    public static SClashesTestWrapper Deserialize(global::System.IO.Stream stream, SClashesTestWrapper instance)
    {
      // Created here because the field 26 branch calls Add on the list. A caller-supplied instance
      // with an existing list keeps its contents and gets new tags appended.
      if (instance.Tags == null)
        instance.Tags = new global::System.Collections.Generic.List<string>();
      while (true)
      {
        // ReadByte returns -1 only at end of stream, which ends the message here. Deserialize has
        // no separate completeness check.
        var key = stream.ReadByte();
        if (key == -1)
          break;
        // A key is the field number shifted left three bits, OR'd with the wire type. For example,
        // 10 = 1<<3|2 is field 1, length-delimited, and 16 = 2<<3|0 is field 2, varint. Only
        // fields 1 to 15 fit such a key in one byte below 128, so they are matched directly.
        switch(key)
        {
          case 10:
            instance.TestName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            // Each varint field is read as ulong and narrowed by a cast, so an over-wide value is
            // truncated rather than rejected.
            instance.ClashDetectionStatus = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.IssueTrackerSyncStatus = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.LockedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.ClashesCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.GroupsCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 56:
            instance.ClashingCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 64:
            instance.ResolvedCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.NewCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.IssuesCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 90:
            instance.StampDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 98:
            instance.CustomTypeDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 106:
            instance.AssigneeDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 112:
            instance.PriorityDefault = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 122:
            instance.DeadlineDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Bytes of 128 or more begin a multi-byte varint key, which ReadKey completes from the
          // following bytes. For example, 0x80 0x01 decodes to 128 = 16<<3|0, field 16 as a
          // varint. Single-byte keys for fields 1 to 15 with an unexpected wire type also arrive
          // here and fall to SkipKey.
          default:
            var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
            switch (keyStruct.Field)
            {
              // Field number 0 cannot occur in a well-formed message, so it is reported as stream
              // corruption instead of being skipped.
              case 0:
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                // Each known field is accepted only with the wire type Serialize uses for it, so a
                // differently typed field 16 is not decoded as a date.
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                // The DateTime constructor throws ArgumentOutOfRangeException if the ticks exceed
                // DateTime.MaxValue, so a corrupt value fails here rather than producing a wrong
                // date.
                instance.CreatedDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 17:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.CreatedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 18:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.LastClashRunDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 19:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.LastClashRunBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 20:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.LastIssueSyncDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 21:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.LastIssueSyncBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 22:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.NotReviewed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 23:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.Reviewed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 24:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.OnHold = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 25:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.Approved = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 26:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                // Repeated field: every occurrence adds one element instead of replacing the last,
                // so two field 26 entries give a two-element list.
                instance.Tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              case 27:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;

              // Unknown field numbers are passed over according to their wire type, so messages
              // carrying extra fields still load.
              default:
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                break;
            }
            // Returns to the outer loop to read the next key once the inner switch has handled or
            // skipped a field.
            continue;
        }
      }

      return instance;
    }

    /// <summary>
    /// Same field handling as Deserialize, bounded by a length prefix. The stream must report
    /// Position.
    /// </summary>
    public static SClashesTestWrapper DeserializeLengthDelimited(global::System.IO.Stream stream, SClashesTestWrapper instance)
    {
      if (instance.Tags == null)
        instance.Tags = new global::System.Collections.Generic.List<string>();
      // The prefix is a varint read as UInt32. It is widened to long before the current position
      // is added, so the sum cannot overflow int.
      long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      // Turns the relative length into an absolute end offset. For example, a one-byte prefix 0x05
      // read at position 0 leaves Position at 1, so the limit is 6.
      limit += stream.Position;
      while (stream.Position < limit)
      {
        var key = stream.ReadByte();
        // Running out of bytes before the limit is an error here, unlike Deserialize, because the
        // prefix promised more data.
        if (key == -1)
          throw new global::System.IO.EndOfStreamException();
        switch(key)
        {
          case 10:
            instance.TestName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.ClashDetectionStatus = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.IssueTrackerSyncStatus = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.LockedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.ClashesCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.GroupsCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 56:
            instance.ClashingCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 64:
            instance.ResolvedCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.NewCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.IssuesCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 90:
            instance.StampDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 98:
            instance.CustomTypeDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 106:
            instance.AssigneeDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 112:
            instance.PriorityDefault = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 122:
            instance.DeadlineDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
            switch (keyStruct.Field)
            {
              case 0:
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.CreatedDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 17:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.CreatedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 18:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.LastClashRunDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 19:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.LastClashRunBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 20:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.LastIssueSyncDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 21:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.LastIssueSyncBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 22:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.NotReviewed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 23:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.Reviewed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 24:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.OnHold = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 25:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.Approved = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 26:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.Tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              case 27:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;

              default:
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                break;
            }
            continue;
        }
      }

      // A field whose payload crossed the limit leaves Position past it. With limit 6, a string
      // whose length ran to offset 8 ends the loop at 8 and throws here.
      if (stream.Position != limit)
        throw new global::System.InvalidOperationException("Read past max limit");

      return instance;
    }

    /// <summary>
    /// Like DeserializeLengthDelimited, but the caller passes the byte count, for example from a
    /// prefix it already consumed.
    /// </summary>
    public static SClashesTestWrapper DeserializeLength(global::System.IO.Stream stream, int length, SClashesTestWrapper instance)
    {
      if (instance.Tags == null)
        instance.Tags = new global::System.Collections.Generic.List<string>();
      // The limit is absolute and starts from the current Position, so the stream must already sit
      // at the message's first key.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        var key = stream.ReadByte();
        if (key == -1)
          throw new global::System.IO.EndOfStreamException();
        switch(key)
        {
          case 10:
            instance.TestName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 16:
            instance.ClashDetectionStatus = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.IssueTrackerSyncStatus = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 34:
            instance.LockedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 40:
            instance.ClashesCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 48:
            instance.GroupsCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 56:
            instance.ClashingCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 64:
            instance.ResolvedCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 72:
            instance.NewCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 80:
            instance.IssuesCount = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 90:
            instance.StampDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 98:
            instance.CustomTypeDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 106:
            instance.AssigneeDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 112:
            instance.PriorityDefault = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 122:
            instance.DeadlineDefault = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            var keyStruct = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
            switch (keyStruct.Field)
            {
              case 0:
                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.CreatedDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 17:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.CreatedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 18:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.LastClashRunDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 19:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.LastClashRunBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 20:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.LastIssueSyncDate = new global::System.DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 21:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.LastIssueSyncBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 22:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.NotReviewed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 23:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.Reviewed = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 24:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.OnHold = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 25:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.Varint)
                  break;
                instance.Approved = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 26:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.Tags.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                continue;
              case 27:
                if(keyStruct.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                  break;
                instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;

              default:
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyStruct);
                break;
            }
            continue;
        }
      }

      // Catches a last field that read past the caller's length, as in DeserializeLengthDelimited.
      if (stream.Position != limit)
        throw new global::System.InvalidOperationException("Read past max limit");

      return instance;
    }

    /// <summary>
    /// Writes no length prefix, so output read back with DeserializeLengthDelimited needs the
    /// caller to prepend one. String fields are skipped when null, while numeric and date fields
    /// are always written, even when 0. A null string therefore reads back as null, and 0 reads
    /// back as 0.
    /// </summary>
    public static void Serialize(global::System.IO.Stream stream, SClashesTestWrapper instance)
    {
      if (instance.TestName != null)
      {
        // 0x0a = 1<<3|2, field 1 as a length-delimited string, matching case 10 in the readers.
        stream.WriteByte(0x0a);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.TestName));
      }

      // 0x10 = 2<<3|0, field 2 as a varint, matching case 16 in the readers.
      stream.WriteByte(0x10);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.ClashDetectionStatus));

      stream.WriteByte(0x18);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.IssueTrackerSyncStatus));

      if (instance.LockedBy != null)
      {
        stream.WriteByte(0x22);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.LockedBy));
      }

      stream.WriteByte(0x28);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.ClashesCount));

      stream.WriteByte(0x30);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.GroupsCount));

      stream.WriteByte(0x38);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.ClashingCount));

      stream.WriteByte(0x40);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.ResolvedCount));

      stream.WriteByte(0x48);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.NewCount));

      stream.WriteByte(0x50);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.IssuesCount));

      if (instance.StampDefault != null)
      {
        stream.WriteByte(0x5a);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.StampDefault));
      }

      if (instance.CustomTypeDefault != null)
      {
        stream.WriteByte(0x62);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.CustomTypeDefault));
      }

      if (instance.AssigneeDefault != null)
      {
        stream.WriteByte(0x6a);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.AssigneeDefault));
      }

      // 0x70 = 14<<3|0, and the string keys around it follow the same pattern: 0x5a, 0x62, 0x6a
      // and 0x7a are fields 11, 12, 13 and 15 with wire type 2.
      stream.WriteByte(0x70);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.PriorityDefault));

      if (instance.DeadlineDefault != null)
      {
        stream.WriteByte(0x7a);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.DeadlineDefault));
      }

      // From field 16 on, the key needs two varint bytes. 0x80 0x01 encodes 128 = 16<<3|0, which
      // the readers decode through ReadKey as field 16, varint.
      stream.Write(new byte[]{0x80, 0x01}, 0, 2);
      // Ticks is non-negative for any valid DateTime, so the ulong cast keeps its value, and the
      // readers turn it back with new DateTime(ticks).
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.CreatedDate.Ticks));

      if (instance.CreatedBy != null)
      {
        // 0x8a 0x01 encodes 138 = 17<<3|2, field 17 as a length-delimited string. Each later pair
        // adds 8 per field number plus the wire type.
        stream.Write(new byte[]{0x8a, 0x01}, 0, 2);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.CreatedBy));
      }

      stream.Write(new byte[]{0x90, 0x01}, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.LastClashRunDate.Ticks));

      if (instance.LastClashRunBy != null)
      {
        stream.Write(new byte[]{0x9a, 0x01}, 0, 2);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.LastClashRunBy));
      }

      stream.Write(new byte[]{0xa0, 0x01}, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.LastIssueSyncDate.Ticks));

      if (instance.LastIssueSyncBy != null)
      {
        stream.Write(new byte[]{0xaa, 0x01}, 0, 2);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.LastIssueSyncBy));
      }

      // 0xb0 0x01 encodes 176 = 22<<3|0. The four review tallies that follow are fields 22 to 25,
      // each as an int cast to ulong.
      stream.Write(new byte[]{0xb0, 0x01}, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.NotReviewed));

      stream.Write(new byte[]{0xb8, 0x01}, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.Reviewed));

      stream.Write(new byte[]{0xc0, 0x01}, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.OnHold));

      stream.Write(new byte[]{0xc8, 0x01}, 0, 2);
      global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.Approved));

      // A null list writes nothing, and an empty list writes nothing too. Both read back as an
      // empty list, because the readers create one.
      if (instance.Tags != null)
      {
        foreach (var elem in instance.Tags)
        {
          // 0xd2 0x01 encodes 210 = 26<<3|2. The key is repeated before every tag, which is how
          // the readers' Add branch rebuilds the list in order.
          stream.Write(new byte[]{0xd2, 0x01}, 0, 2);
          global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (elem));
        }
      }
      if (instance.Guid != null)
      {
        // 0xda 0x01 encodes 218 = 27<<3|2, the last field and the highest key Serialize emits.
        stream.Write(new byte[]{0xda, 0x01}, 0, 2);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.Guid));
      }
    }

    /// <summary>
    /// Produces the bare message bytes with no length prefix, suited to Deserialize(byte[]) or
    /// Deserialize(byte[], instance).
    /// </summary>
    public static byte[] SerializeToBytes(SClashesTestWrapper instance)
    {
      // The stream comes from the library's RecyclableMemoryStreamManager, so its buffer is pooled
      // rather than allocated fresh for each call.
      using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        // ToArray copies the written bytes into a new array before the using block disposes the
        // pooled stream, so the returned array stays valid afterwards.
        return ms.ToArray();
      }
    }

  }

}
