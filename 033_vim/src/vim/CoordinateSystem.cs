/*
 * Turns a stored coordinate system (up, forward, a handedness flag and an optional north) into a
 * Transform_d basis, and reads or writes that data in protocol-buffer wire format. BuildTransform
 * is the entry point. It calls GetForward, which snaps forward onto its dominant axis. When
 * forward is not already a unit axis within AxisValueEps, GetForward instead takes north or the
 * sign of the dominant component, and reports that it did so, so that BuildTransform can build a
 * rotation. The Serialize and Deserialize families mirror each other: all four fields are written
 * every time and read back by their one-byte keys.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
  public class CoordinateSystem
  {
    public Vector3 up;
    public Vector3 forward;
    public bool right_handled { get; set; }
    public Vector3 north;

    /// <summary>
    /// BuildTransform returns this basis for a null system unless nullForDefault is set. With
    /// nullForDefault set, a computed basis matching it within 1e-9 is returned as null.
    /// </summary>
    public static readonly Transform_d navisDefault = new Transform_d()
    {
      BasisX = new Vector3d(-1, 0, 0),
      BasisY = new Vector3d(0, 0, 1),
      BasisZ = new Vector3d(0, -1, 0)
    };
    public static bool IsNavisDefault(Transform_d tr)
    {
      return Transform_d.transformsEqual(tr, navisDefault, 1e-9);
    }

    /// <summary>
    /// Returns the signed value of the largest-magnitude component with its index 0, 1 or 2. Ties
    /// go to the later axis: for (0.7, -0.7, 0) the x test fails (0.7 &gt; 0.7 is false), giving
    /// (-0.7, 1). An all-zero vector yields (0, 2).
    /// </summary>
    static (float MainAxisValue, int MainAxisIndex) GetMainAxisValue(Vector3 forward)
    {
      if (Math.Abs(forward.x) > Math.Abs(forward.y))
      {
        if (Math.Abs(forward.x) > Math.Abs(forward.z))
          return (forward.x, 0);
        else
          return (forward.z, 2);
      }
      else
      {
        if (Math.Abs(forward.y) > Math.Abs(forward.z))
          return (forward.y, 1);
        else
          return (forward.z, 2);
      }
    }

    /// <summary>
    /// Tolerance for treating a dominant component as exactly ±1: 0.999995 counts as an axis,
    /// 0.9999 does not.
    /// </summary>
    const float AxisValueEps = 0.00001f;
    static bool IsAxisValue(float maxAsis)
    {
      return Math.Abs(Math.Abs(maxAsis) - 1) < AxisValueEps;
    }

    /// <summary>
    /// Only the dominant component's magnitude is tested, so (1, 0.3, 0) also passes.
    /// </summary>
    public static bool IsAxisVector(Vector3 forward)
    {
      var (maxAsisVal, maxAsisInd) = GetMainAxisValue(forward);

      return Math.Abs(Math.Abs(maxAsisVal) - 1) < AxisValueEps;
    }

    /// <summary>
    /// Zeroes the two minor components only when the dominant one is ±1 within tolerance. The
    /// dominant value is kept, not rounded, so (0.999995, 0.002, 0) becomes (0.999995, 0, 0).
    /// </summary>
    static void NormalizeAxisVector(ref Vector3 v)
    {
      var (maxAsisVal, maxAsisInd) = GetMainAxisValue(v);
      if (IsAxisValue(maxAsisVal))
      {
        if (maxAsisInd == 0)
          v.z = v.y = 0;
        else if (maxAsisInd == 1)
          v.z = v.x = 0;
        else if (maxAsisInd == 2)
          v.y = v.x = 0;
      }
    }

    /// <summary>
    /// Returns false with a snapped copy of forward when no realignment is needed. Returns true
    /// when forward had to be replaced, which tells the caller to build a rotation.
    /// </summary>
    bool GetForward(out Vector3d newForward)
    {
      var (maxAsisVal, maxAsisInd) = GetMainAxisValue(forward);

      if (IsAxisValue(maxAsisVal))
      {
        var f = forward;
        NormalizeAxisVector(ref f);
        newForward = new Vector3d(f.x, f.y, f.z);
        return false;
      }

      // forward is free rotation
      newForward = forward.ToVector3d();
      amazon.lib.Log.Write("CoordinateSystem:");
      amazon.lib.Log.Write("  forward vector has free rotation");
      // A zero-length north counts as absent. Only an axis-aligned north replaces forward, and it
      // is used as stored without snapping its minor components.
      if (north.LengthSquared() != 0)
      {
        if (IsAxisVector(north))
        {
          amazon.lib.Log.Write($"  set forward from north ({north})");
          newForward = north.ToVector3d();
          return true;
        }

        amazon.lib.Log.Write($"  north vector has free rotation");
      }
      else
        amazon.lib.Log.Write($"  no north vector");

      // Falls back to the signed unit vector along forward's dominant axis. For forward (0.6,
      // -0.8, 0) the main value is -0.8 on y, so the x test fails, the y test matches, and
      // newForward becomes (0, -1, 0).
      if (forward.x == maxAsisVal)
      {
        newForward.x = Math.Sign(maxAsisVal);
        newForward.y = 0;
        newForward.z = 0;
      }
      else if (forward.y == maxAsisVal)
      {
        newForward.x = 0;
        newForward.y = Math.Sign(maxAsisVal);
        newForward.z = 0;
      }
      else if (forward.z == maxAsisVal)
      {
        newForward.x = 0;
        newForward.y = 0;
        newForward.z = Math.Sign(maxAsisVal);
      }
      amazon.lib.Log.Write($"  set forward to: {newForward}");

      return true;
    }

    /// <summary>
    /// right_handled reports cs.right_handled, or true for a null cs. rot stays null unless
    /// GetForward replaced forward; then it holds the rotation from the stored forward to the new
    /// one.
    /// </summary>
    public static Transform_d BuildTransform(CoordinateSystem cs, out ralveto.Matrix4 rot, out bool right_handled, bool nullForDefault = false)
    {
      right_handled = true;
      rot = null;
      if (cs == null)
        return nullForDefault ? null : navisDefault;

      right_handled = cs.right_handled;
      var gotRotation = cs.GetForward(out Vector3d newForward);
      if (gotRotation)
        rot = ralveto.Matrix4.BuildRotation(cs.forward.ToVector3d(), newForward);

      // BasisZ is the negated new forward; up becomes BasisY as given, without normalizing or
      // orthogonalizing it.
      var newTr = new Transform_d()
      {
        BasisZ = new Vector3d(-newForward.x, -newForward.y, -newForward.z),
        BasisY = new Vector3d(cs.up.x, cs.up.y, cs.up.z)
      };
      // Taking Cross as the usual cross product, forward (0, 1, 0) and up (0, 0, 1) give BasisZ
      // (0, -1, 0), BasisY (0, 0, 1) and BasisX (-1, 0, 0). That is exactly navisDefault, so with
      // nullForDefault set the result is null.
      newTr.BasisX = newTr.BasisZ.Cross(newTr.BasisY);
      if (!cs.right_handled)
        newTr.BasisX = -newTr.BasisX;

      var isNavis = IsNavisDefault(newTr);
      if (nullForDefault && isNavis)
        return null;

      return newTr;
    }

    /// <summary>
    /// Drops the rotation output.
    /// </summary>
    public static Transform_d BuildTransform(CoordinateSystem cs, out bool right_handled, bool nullForDefault = false)
    {
      return BuildTransform(cs, out ralveto.Matrix4 rot, out right_handled, nullForDefault);
    }

    /// <summary>
    /// Drops both the rotation and handedness outputs.
    /// </summary>
    public static Transform_d BuildTransform(CoordinateSystem cs, bool nullForDefault = false)
    {
      return BuildTransform(cs, out bool right_handled, nullForDefault);
    }

    public static CoordinateSystem Deserialize(Stream stream)
    { var instance = new CoordinateSystem(); Deserialize(stream, instance); return instance; }

    public static CoordinateSystem DeserializeLengthDelimited(Stream stream)
    { var instance = new CoordinateSystem(); DeserializeLengthDelimited(stream, instance); return instance; }

    public static CoordinateSystem DeserializeLength(Stream stream, int length)
    { var instance = new CoordinateSystem(); DeserializeLength(stream, length, instance); return instance; }

    public static CoordinateSystem Deserialize(byte[] buffer)
    { var instance = new CoordinateSystem(); using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

    public static CoordinateSystem Deserialize(byte[] buffer, CoordinateSystem instance)
    { using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

    /// <summary>
    /// Reads until end of stream, so the stream must hold just this message. Each key byte is field
    /// number times eight plus wire type: 10, 18 and 34 are the length-delimited vectors in fields
    /// 1, 2 and 4, and 24 is the varint bool in field 3.
    /// </summary>
    public static CoordinateSystem Deserialize(Stream stream, CoordinateSystem instance)
    {
      while (true)
      { int key = stream.ReadByte();
        switch(key)
        {
          case -1: return instance;
          case 10:
            Vector3.DeserializeLengthDelimited(stream, ref instance.up);
            continue;
          case 18:
            Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
            continue;
          case 24:
            instance.right_handled = ProtocolParser.ReadBool(stream);
            continue;
          case 34:
            Vector3.DeserializeLengthDelimited(stream, ref instance.north);
            continue;
          default:
            // Any other byte begins a possibly multi-byte key. Field 0 is invalid in protocol
            // buffers and means a corrupt stream; other unknown fields are skipped by their wire
            // type.
            var key1 = ProtocolParser.ReadKey((byte)key, stream);
            switch(key1.Field){ 
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
    }

    /// <summary>
    /// Bounded by a varint length prefix. An early end of stream throws, and so does a nested read
    /// that ends past the limit, through the final position check.
    /// </summary>
    public static CoordinateSystem DeserializeLengthDelimited(Stream stream, CoordinateSystem instance)
    {
      long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
      while(stream.Position < limit)
      { int key = stream.ReadByte();
        if (key == -1)
          throw new System.IO.EndOfStreamException();
        switch(key)
        {
          case 10:
            Vector3.DeserializeLengthDelimited(stream, ref instance.up);
            continue;
          case 18:
            Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
            continue;
          case 24:
            instance.right_handled = ProtocolParser.ReadBool(stream);
            continue;
          case 34:
            Vector3.DeserializeLengthDelimited(stream, ref instance.north);
            continue;
          default:
            var key1 = ProtocolParser.ReadKey((byte)key, stream);
            switch(key1.Field){ 
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Same as the length-delimited reader, but the caller supplies the byte count.
    /// </summary>
    public static CoordinateSystem DeserializeLength(Stream stream, int length, CoordinateSystem instance)
    {
      long limit = stream.Position + length;
      while(stream.Position < limit)
      { int key = stream.ReadByte();
        if (key == -1)
          throw new System.IO.EndOfStreamException();
        switch(key)
        {
          case 10:
            Vector3.DeserializeLengthDelimited(stream, ref instance.up);
            continue;
          case 18:
            Vector3.DeserializeLengthDelimited(stream, ref instance.forward);
            continue;
          case 24:
            instance.right_handled = ProtocolParser.ReadBool(stream);
            continue;
          case 34:
            Vector3.DeserializeLengthDelimited(stream, ref instance.north);
            continue;
          default:
            var key1 = ProtocolParser.ReadKey((byte)key, stream);
            switch(key1.Field){ 
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key1);
            continue;
        }
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Always writes all four fields, even zero vectors and false. Each vector is first encoded
    /// into a pooled stream so that its length can be written as the prefix before its bytes.
    /// </summary>
    public static void Serialize(Stream stream, CoordinateSystem instance)
    {
      stream.WriteByte(0xA);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3.Serialize(ms, instance.up);
        uint length = (uint)ms.Length;
        ProtocolParser.WriteUInt32(stream, length);
        ms.WriteTo(stream);
      }
      stream.WriteByte(0x12);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3.Serialize(ms, instance.forward);
        uint length = (uint)ms.Length;
        ProtocolParser.WriteUInt32(stream, length);
        ms.WriteTo(stream);
      }
      stream.WriteByte(0x18);
      ProtocolParser.WriteBool(stream, instance.right_handled);
      stream.WriteByte(0x22);
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3.Serialize(ms, instance.north);
        uint length = (uint)ms.Length;
        ProtocolParser.WriteUInt32(stream, length);
        ms.WriteTo(stream);
      }
    }

    /// <summary>
    /// Encodes into a pooled stream and returns its contents as a new array.
    /// </summary>
    public static byte[] SerializeToBytes(CoordinateSystem instance)
    {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

  }

}
