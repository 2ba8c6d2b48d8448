using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim {
  /// <remarks>
  /// nonrepeating
  /// </remarks>
  public struct UnitTransform
  {
    /// <summary>
    /// Определяет единицы измерения файла. Используется для сохранение точности при экспорте в ltt
    /// </summary>
    /// <remarks>
    /// field #1
    ///  default: 3
    /// </remarks>
    public Units units {readonly get; set;}
    /// <remarks>
    /// field #2
    ///  default: 2
    /// </remarks>
    public PositioningType positioning_type {readonly get; set;}
    /// <summary>
    /// Началопо координат image space: image.coord (л)
    /// </summary>
    /// <remarks>
    /// field #3
    /// </remarks>
    public Vector3 origin;
    /// <summary>
    /// Угол поворота image space относительно конструкта (градусы)
    /// </summary>
    /// <remarks>
    /// field #4
    ///  default: 0
    /// </remarks>
    public float rotationAngle {readonly get; set;}
    /// <summary>
    /// Ось для поворота image-space. (безразмерный)
    /// </summary>
    /// <remarks>
    /// field #5
    /// </remarks>
    public Vector3 rotationVector;
    /// <summary>
    /// Масштабирование image space относительно конструкта (безразмерные коэффициенты)
    /// </summary>
    /// <remarks>
    /// field #6
    /// </remarks>
    public Vector3 scale;
    /// <summary>
    /// Единицы измерения файла. Используется для сохранение точности при экспорте. Для ltt работает только восстановление единиц файла из units
    /// </summary>
    /// <remarks>
    /// field #7
    ///  default: 3
    /// </remarks>
    public Units exported_units {readonly get; set;}
    /// <remarks>
    /// field #8
    /// </remarks>
    public Vector3d origin_d;
    /// <remarks>
    /// field #9
    ///  default: false
    /// </remarks>
    public bool useRotationPoint {readonly get; set;}
    /// <remarks>
    /// field #10
    /// </remarks>
    public Vector3d rotationPoint;
    /// <summary>
    /// Reading returns the double-precision origin; writing keeps the single-precision origin field
    /// in step, so both fields serialize the same point.
    /// </summary>
    public Vector3d Origin {
      get {
        return origin_d;
      }
      set {
        origin_d = value;
        origin = value.ToVector3();
      }
    }
    /// <summary>
    /// Fills origin_d from origin only when origin is non-zero and origin_d is zero, so data that
    /// carried just the float origin still gets a usable Origin. A non-zero origin_d is never
    /// overwritten.
    /// </summary>
    public void ValidateOrigin_d()
    {
      if (origin.ToVector3d().LenghtSq()!=0 && origin_d.LenghtSq()==0)
        origin_d = origin.ToVector3d();
    }
    /// <remarks>
    /// field #11
    /// </remarks>
    public string positioning_name {readonly get; set;}
    public System.Collections.Generic.List<Positioning> positionings;
    /// <summary>
    /// The serialization round trip copies the scalar and vector fields, but positionings is not
    /// serialized, so it is rebuilt here with new Positioning and Transform_d objects so the clone
    /// shares no list or transform with this instance.
    /// </summary>
    public UnitTransform Clone()
    {
         var clone = Deserialize(SerializeToBytes(this));
         if(positionings != null) {
               clone.positionings = new System.Collections.Generic.List<Positioning>();
               foreach(var p in positionings) {
                     clone.positionings.Add(new Positioning { 
                                            Name = p.Name, 
                                            Transform = new Transform_d(p.Transform)});
               }
         }
         return clone;
    }
    /// <summary>
    /// Custom positioning is looked up by positioning_name; every other type is looked up by its
    /// enum name as text.
    /// </summary>
    public Positioning FindCurrentPositioning()
    {
      if(positioning_type == PositioningType.Custom)
          return FindPositioning(positioning_name);
      else
          return FindPositioning(positioning_type.ToString());
    }
    public Transform_d FindPositioningTransform(string positioningName)
    {
      return FindPositioning(positioningName)?.Transform;
    }
    /// <summary>
    /// Returns null only when the list is null or empty. An unknown name falls back to the first
    /// entry and logs it, so a caller never learns the name was missing except through the log.
    /// </summary>
    public Positioning FindPositioning(string positioningName)
    {
      if(positionings != null && positionings.Count > 0)
      {
        var pos = positionings.Find(p=>p.Name == positioningName);
        if(pos != null)
            return pos;
        amazon.lib.Log.Write($"positioning with name '{positioningName}' not found. Use first ({positionings[0].Name})");
        return positionings[0];
      }
      else
        return null;
    }
    /// <summary>
    /// Rotation axis Z and unit scale, so GetUserMatrix yields identity before any unit scaling.
    /// Origin, angle and positioning fields keep their zero defaults.
    /// </summary>
    public static UnitTransform DefaultValue
    {
     get { return new UnitTransform {
          units = Units.Meters,
          exported_units = Units.Meters,
          rotationVector = new Vector3() { x=0,y=0,z=1 }, 
          scale          = new Vector3() { x=1,y=1,z=1 },
     };
     }
    }
    /// <summary>
    /// An axis with squared length under 1e-10 cannot be normalised, so it falls back to Z. Any
    /// scale component at or below 1e-8, including negative ones, is reset to 1, which means
    /// mirroring through a negative scale is not kept.
    /// </summary>
    public void Validate()
    {
      if(rotationVector.x*rotationVector.x + rotationVector.y*rotationVector.y + rotationVector.z*rotationVector.z < 1e-10)
          rotationVector = new Vector3() { x=0,y=0,z=1 };  // Z - up
      else
          rotationVector = rotationVector.Normalise();
      var eps = 1e-8f;
      if(scale.x<=eps)
         scale.x = 1;
      if(scale.y<=eps)
         scale.y = 1;
      if(scale.z<=eps)
         scale.z = 1;
    }
    /// <summary>
    /// Преоразовывает координаты точки
    /// </summary>
    /// <param name="p">позиция точки в мировой системе координат [м]</param>
    /// <param name="fromWorld">true, если необходимо перевести точку из мировой системы координат в локальную</param>
    /// <returns>При fromWorld==true позиция точки p в относительно указанных единиц ltt </returns>
    public Vector3 PointConvert(Vector3 p, bool fromWorld)
    {
      // Every call resolves the positioning again and rebuilds the user matrix, which also writes
      // to the log.
      var cad = this.FindCurrentPositioning()?.Transform;
      // The conversion happens in BCF axes and is mapped back by FromBCF at the end.
      p = p.ToBCF();
      var user   = GetUserMatrix();
      // To the file the user placement is applied before the positioning transform, and back from
      // the file the inverses are applied in reverse order, so the two directions undo each other.
      if(fromWorld)
      {
        p = user.TransformPoint(p);
        if(cad != null)
          p = cad.TransformPoint(p);
      }
      else
      {
        if(cad != null)
          p = cad.TransformPointInv(p);
        p = user.TransformPointInv(p);
      }
      return p.FromBCF();
    }
    /// <summary>
    /// Преоразовывает координаты точки
    /// </summary>
    /// <param name="p">позиция точки в мировой системе координат [м]</param>
    /// <param name="fromWorld">true, если необходимо перевести точку из мировой системы координат в локальную</param>
    /// <returns>При fromWorld==true позиция точки p в относительно указанных единиц ltt </returns>
    public Vector3d PointConvert(Vector3d p, bool fromWorld)
    {
      var cad = this.FindCurrentPositioning()?.Transform;
      p = p.ToBCF();
      var user   = GetUserMatrix();
      if(fromWorld)
      {
        p = user.TransformPoint(p);
        if(cad != null)
          p = cad.TransformPoint(p);
      }
      else
      {
        if(cad != null)
          p = cad.TransformPointInv(p);
        p = user.TransformPointInv(p);
      }
      return p.FromBCF();
    }
    /// <summary>
    /// Преоразовывает координаты вектора
    /// </summary>
    /// <param name="v">Вектор в мировой системе координат</param>
    /// <param name="fromWorld">true, если необходимо перевести вектор из мировой системы координат в локальную</param>
    /// <returns>При fromWorld==true вектор относительно указанной единицы ltt </returns>
    public Vector3 VectorConvert(Vector3 v, bool fromWorld)
    {
      // Vectors use TransformVector, so translation does not apply, but rotation, scale and unit
      // scaling do.
      v = v.ToBCF();
      var cad  = this.FindCurrentPositioning()?.Transform;
      var user = GetUserMatrix();
      if(fromWorld)
      {
        v = user.TransformVector(v);
        if(cad != null)
          v = cad.TransformVector(v);
      }
      else
      {
        if(cad != null)
          v = cad.TransformVectorInv(v);
        v = user.TransformVectorInv(v);
      }
      return v.FromBCF();
    }
    /// <summary>
    /// Преоразовывает координаты вектора
    /// </summary>
    /// <param name="v">Вектор в мировой системе координат</param>
    /// <param name="fromWorld">true, если необходимо перевести вектор из мировой системы координат в локальную</param>
    /// <returns>При fromWorld==true вектор относительно указанной единицы ltt </returns>
    public Vector3d VectorConvert(Vector3d v, bool fromWorld)
    {
      v = v.ToBCF();
      var cad  = this.FindCurrentPositioning()?.Transform;
      var user = GetUserMatrix();
      if(fromWorld)
      {
        v = user.TransformVector(v);
        if(cad != null)
          v = cad.TransformVector(v);
      }
      else
      {
        if(cad != null)
          v = cad.TransformVectorInv(v);
        v = user.TransformVectorInv(v);
      }
      return v.FromBCF();
    }
    /// <summary>
    /// Преоразовывает координаты нормали
    /// </summary>
    /// <param name="v">Вектор нормали [безразмерный] в мировой системе координат</param>
    /// <param name="fromWorld">true, если необходимо перевести вектор из мировой системы координат в локальную</param>
    /// <returns>При fromWorld==true вектор нормали относительно указанной единицы ltt (нормированный) </returns>
    public Vector3d NormalConvert(Vector3d v, bool fromWorld)
    {
      // Normals take the user matrix's inverse transpose (its axes divided by the scale twice, up
      // to a uniform factor), so with a non-uniform scale they stay perpendicular to the
      // transformed surface; then they are renormalised.
      v = v.ToBCF();
      var cad  = this.FindCurrentPositioning()?.Transform;
      var user = GetUserMatrix();
      user.DivTransform(Vector3.Scale(scale, scale));
      if(fromWorld)
      {
        v = user.TransformVector(v);
        if(cad != null)
          v = cad.TransformVector(v);
      }
      else
      {
        if(cad != null)
          v = cad.TransformVectorInv(v);
        v = user.TransformVectorInv(v);
      }
      return v.Normalise().FromBCF();
    }
    /// <summary>
    /// Преоразовывает координаты нормали
    /// </summary>
    /// <param name="v">Вектор нормали [безразмерный] в мировой системе координат</param>
    /// <param name="fromWorld">true, если необходимо перевести вектор из мировой системы координат в локальную</param>
    /// <returns>При fromWorld==true вектор нормали относительно указанной единицы ltt (нормированный) </returns>
    public Vector3 NormalConvert(Vector3 v, bool fromWorld)
    {
      v = v.ToBCF();
      var cad  = this.FindCurrentPositioning()?.Transform;
      var user = GetUserMatrix();
      user.DivTransform(Vector3.Scale(scale, scale));
      if(fromWorld)
      {
        v = user.TransformVector(v);
        if(cad != null)
          v = cad.TransformVector(v);
      }
      else
      {
        if(cad != null)
          v = cad.TransformVectorInv(v);
        v = user.TransformVectorInv(v);
      }
      return v.Normalise().FromBCF();
    }
    /// <summary>
    /// Трансформирует плоскость. Если fromWorld == true - переводит центра из мировых координат в координаты ltt файла. Если fromWorld == false - из координат ltt в мировую систему координат
    /// </summary>
    public SPlane5 PlaneConvert(SPlane5 p, bool fromWorld)
    {
      // A plane is n·x + dist = 0, so -n*dist is its point closest to the origin. That point and
      // the normal are converted, and dist is recomputed from them. Example: n=(0,0,1), dist=-2
      // gives the point (0,0,2), and after a translation of +1 in z the new dist is -3.
      var nnormal = p.normal.Normalise();
      var pp = -nnormal*(float)p.dist;//Вектор начала системы
      var n  = NormalConvert(nnormal, fromWorld);
      pp     = PointConvert(pp, fromWorld);

      var dist = -n.Dot(pp);
      return new SPlane5(n, dist);
    }
    /// <summary>
    /// Трансформирует плоскость. Если fromWorld == true - переводит центра из мировых координат в координаты ltt файла. Если fromWorld == false - из координат ltt в мировую систему координат
    /// </summary>
    public Plane3d PlaneConvert(Plane3d p, bool fromWorld)
    {
      var nnormal = p.normal.Normalise();
      var pp = -nnormal*p.dist;//Вектор начала системы
      var n  = NormalConvert(nnormal, fromWorld);
      pp     = PointConvert(pp, fromWorld);

      var dist = -n.Dot(pp);
      return new Plane3d { normal = n, dist = dist };
    }
    /// <summary>
    /// Logs on every call. The name is resolved like FindCurrentPositioning, with the same fallback
    /// to the first entry. If the list is empty, the transform found is null and is passed to the
    /// Transform_d constructor as is.
    /// </summary>
    public Transform_d GetCadMatrix()
    {
      var positioning = this.positioning_type == PositioningType.Custom ? this.positioning_name : this.positioning_type.ToString();
      amazon.lib.Log.Write("cad.UpdateCadMatrix: positioning=" + positioning);
      using var indent = new amazon.lib.Log.ScopedIndent();
      if(this.positionings != null)
      {
        var t = this.FindPositioningTransform(positioning);
        var cad = new Transform_d(t);
        amazon.lib.Log.Write("transform:");
        amazon.lib.Log.Write($"{cad}");
        return cad;
      }
      else
        amazon.lib.Log.Write("unitTransform.positionings == null");
      return null;
    }
    public Transform_d GetUserMatrix()
    {
      return GetUserMatrix(out var unitScale);
    }
    void FillLogMessage(System.Text.StringBuilder sb)
    {
        int len = sb.Length;
        if(Origin.Lengh() > 1e-6)
            sb.Append($"\n  pos   = {Origin}");
        if(!scale.AlmostEqual(new Vector3(1,1,1), 1e-6f))
            sb.Append($"\n  scale = {scale}");
        if(System.Math.Abs(rotationAngle) > 1e-6)
            sb.Append($"\n  rot: vec={rotationVector}, angle={rotationAngle}°");
        if(len == sb.Length)
            sb.Append(" Identity");
    }
    /// <summary>
    /// The matrix is translate*rotate*scale: points are scaled first, then rotated about the origin
    /// of the image space, then moved by Origin. rotationPoint and useRotationPoint are not used
    /// here. The angle is in degrees.
    /// </summary>
    public Transform_d GetUserMatrix(out double unitScale, bool silence = false)
    {
      using var indent = silence ? amazon.lib.Log.DisableInScope() : null;
      System.Text.StringBuilder sb = new System.Text.StringBuilder("cad.UpdateUserMatrix:");
      FillLogMessage(sb);
      amazon.lib.Log.Write(sb.ToString());
      Transform_d rotation;//Поворот
      if(rotationAngle != 0)
          rotation = Transform_d.FromAxisAngle(rotationVector.x, rotationVector.y, rotationVector.z, System.Math.PI * rotationAngle/180);
      else
          rotation = Transform_d.CreateIdentity();
      var translate= Transform_d.CreateTranslation(Origin.x, Origin.y, Origin.z);

      var mt = translate.ToMatrix4();
      var mr = rotation.ToMatrix4();
      // The multiplication order puts translation after rotation.
      mr = mt*mr;
      rotation = new Transform_d(mr);

      // Works on a local copy, so unit scaling never changes the stored scale.
      var scale = this.scale;
      // unitScale always reports the factor for the current units, even when no unit scaling is
      // applied.
      unitScale     = ralveto.Utils.GetToFeetUnitsScale(this.units);
      if(this.units != this.exported_units) // scale by current units to export units
      {
        var toFeetUnitScale = ralveto.Utils.GetToFeetUnitsScale(this.exported_units);
        amazon.lib.Log.Write($"  unitScale: current={unitScale}, export={toFeetUnitScale}");
        // Ratio of the two to-feet factors. If units measures 3 times the exported unit,
        // coordinates are scaled by 3.
        var scaleByUnits = unitScale/toFeetUnitScale;
        if(scaleByUnits != 1)
        {
          scale.x *= (float)scaleByUnits;
          scale.y *= (float)scaleByUnits;
          scale.z *= (float)scaleByUnits;
        }
      }
      else
        amazon.lib.Log.Write("  unitScale ignored: currentUnits = exportUnits");
      rotation.MultTransform(scale);
      return rotation;
    }
    /// <summary>
    /// Read UnitTransform from a stream
    /// </summary>
    public static UnitTransform Deserialize(Stream stream)
    {
      var instance = new UnitTransform();
      Deserialize(stream, ref instance);
      return instance;
    }
    /// <summary>
    /// Read UnitTransform as a length delimited stream
    /// </summary>
    public static UnitTransform DeserializeLengthDelimited(Stream stream)
    {
      var instance = new UnitTransform();
      DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }
    /// <summary>
    /// Read UnitTransform as a length delimited stream with known length
    /// </summary>
    public static UnitTransform DeserializeLength(Stream stream, int length)
    {
      var instance = new UnitTransform();
      DeserializeLength(stream, length, ref instance);
      return instance;
    }
    /// <summary>
    /// Read UnitTransform from buffer
    /// </summary>
    public static UnitTransform Deserialize(byte[] buffer)
    {
      var instance = new UnitTransform();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }
    public static UnitTransform Deserialize(byte[] buffer, ref UnitTransform instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, ref instance);
      return instance;
    }
    /// <summary>
    /// Read UnitTransform encoded from a stream into an existing instance
    /// </summary>
    public static UnitTransform Deserialize(Stream stream, ref UnitTransform instance)
    {
      // Non-default values are set before reading because Serialize leaves out fields equal to
      // Meters, so a missing tag 1 or 7 must mean Meters. positioning_type is reset to
      // SharedCoordinates here.
      instance.units = Units.Meters;
      instance.positioning_type = PositioningType.SharedCoordinates;
      instance.exported_units = Units.Meters;
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        // Known single-byte tags are handled directly. Any other byte is decoded as a full key and
        // skipped, so unknown fields are ignored without failing.
        switch (keyByte)
        {
          case 8:
            instance.units = (Units)ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.positioning_type = (PositioningType)ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            Vector3.DeserializeLengthDelimited(stream, ref instance.origin);
            continue;
          case 37:
            instance.rotationAngle = ProtocolParser.ReadFloat(stream);
            continue;
          case 42:
            Vector3.DeserializeLengthDelimited(stream, ref instance.rotationVector);
            continue;
          case 50:
            Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
            continue;
          case 56:
            instance.exported_units = (Units)ProtocolParser.ReadUInt64(stream);
            continue;
          case 66:
            Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_d);
            continue;
          case 72:
            instance.useRotationPoint = ProtocolParser.ReadBool(stream);
            continue;
          case 82:
            Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationPoint);
            continue;
          case 90:
            instance.positioning_name = ProtocolParser.ReadString(stream);
            continue;
        }

        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
        // A field number of 0 never occurs in valid data and signals a misaligned stream.
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }

      return instance;
    }
    /// <summary>
    /// Read UnitTransform encoded from a length delimited stream into an existing instance
    /// </summary>
    public static UnitTransform DeserializeLengthDelimited(Stream stream, ref UnitTransform instance)
    {
      instance.units = Units.Meters;
      instance.positioning_type = PositioningType.SharedCoordinates;
      instance.exported_units = Units.Meters;
      // The varint length is read first and is counted from the position just after it.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.units = (Units)ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.positioning_type = (PositioningType)ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            Vector3.DeserializeLengthDelimited(stream, ref instance.origin);
            continue;
          case 37:
            instance.rotationAngle = ProtocolParser.ReadFloat(stream);
            continue;
          case 42:
            Vector3.DeserializeLengthDelimited(stream, ref instance.rotationVector);
            continue;
          case 50:
            Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
            continue;
          case 56:
            instance.exported_units = (Units)ProtocolParser.ReadUInt64(stream);
            continue;
          case 66:
            Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_d);
            continue;
          case 72:
            instance.useRotationPoint = ProtocolParser.ReadBool(stream);
            continue;
          case 82:
            Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationPoint);
            continue;
          case 90:
            instance.positioning_name = ProtocolParser.ReadString(stream);
            continue;
        }

        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }

      // A field that ran past the declared length leaves Position beyond the limit. That is
      // reported here after the fact instead of being stopped during the read.
      if (stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
    /// <summary>
    /// Read UnitTransform encoded from a stream with known length into an existing instance
    /// </summary>
    public static UnitTransform DeserializeLength(Stream stream, int length, ref UnitTransform instance)
    {
      instance.units = Units.Meters;
      instance.positioning_type = PositioningType.SharedCoordinates;
      instance.exported_units = Units.Meters;
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.units = (Units)ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.positioning_type = (PositioningType)ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            Vector3.DeserializeLengthDelimited(stream, ref instance.origin);
            continue;
          case 37:
            instance.rotationAngle = ProtocolParser.ReadFloat(stream);
            continue;
          case 42:
            Vector3.DeserializeLengthDelimited(stream, ref instance.rotationVector);
            continue;
          case 50:
            Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
            continue;
          case 56:
            instance.exported_units = (Units)ProtocolParser.ReadUInt64(stream);
            continue;
          case 66:
            Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_d);
            continue;
          case 72:
            instance.useRotationPoint = ProtocolParser.ReadBool(stream);
            continue;
          case 82:
            Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationPoint);
            continue;
          case 90:
            instance.positioning_name = ProtocolParser.ReadString(stream);
            continue;
        }

        var key = ProtocolParser.ReadKey((byte) keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }

      if (stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
    /// <summary>
    /// Serializes an instance of this class and writes it to a stream.
    /// </summary>
    public static void Serialize(Stream stream, UnitTransform instance)
    {
      // units and exported_units are omitted when they equal Meters, which the readers restore as
      // their reset value. All other fields except a null positioning_name are always written.
      if (!(instance.units == Units.Meters))
      {
        stream.WriteByte(8);
        ProtocolParser.WriteUInt64(stream, (ulong) instance.units);
      }

      stream.WriteByte(16);
      ProtocolParser.WriteUInt64(stream, (ulong) instance.positioning_type);

      stream.WriteByte(26);
      // Nested messages are written into a pooled buffer first because their length prefix must
      // precede their bytes.
      uint originLength;
      using (var msOrigin = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3.Serialize(msOrigin, instance.origin);
        originLength = (uint) msOrigin.Length;
        ProtocolParser.WriteUInt32(stream, originLength);
        msOrigin.WriteTo(stream);
      }

      stream.WriteByte(37);
      ProtocolParser.WriteFloat(stream, instance.rotationAngle);

      stream.WriteByte(42);
      uint rotationVectorLength;
      using (var msRotationVector = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3.Serialize(msRotationVector, instance.rotationVector);
        rotationVectorLength = (uint) msRotationVector.Length;
        ProtocolParser.WriteUInt32(stream, rotationVectorLength);
        msRotationVector.WriteTo(stream);
      }

      stream.WriteByte(50);
      uint scaleLength;
      using (var msScale = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3.Serialize(msScale, instance.scale);
        scaleLength = (uint) msScale.Length;
        ProtocolParser.WriteUInt32(stream, scaleLength);
        msScale.WriteTo(stream);
      }

      if (!(instance.exported_units == Units.Meters))
      {
        stream.WriteByte(56);
        ProtocolParser.WriteUInt64(stream, (ulong) instance.exported_units);
      }

      stream.WriteByte(66);
      uint origin_dLength;
      using (var msOrigin_d = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3d.Serialize(msOrigin_d, instance.origin_d);
        origin_dLength = (uint) msOrigin_d.Length;
        ProtocolParser.WriteUInt32(stream, origin_dLength);
        msOrigin_d.WriteTo(stream);
      }

      stream.WriteByte(72);
      ProtocolParser.WriteBool(stream, instance.useRotationPoint);

      stream.WriteByte(82);
      uint rotationPointLength;
      using (var msRotationPoint = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Vector3d.Serialize(msRotationPoint, instance.rotationPoint);
        rotationPointLength = (uint) msRotationPoint.Length;
        ProtocolParser.WriteUInt32(stream, rotationPointLength);
        msRotationPoint.WriteTo(stream);
      }

      if (instance.positioning_name!=null)
      {
        stream.WriteByte(90);
      ProtocolParser.WriteString(stream, instance.positioning_name);
      }
    }
    /// <summary>
    /// Serializes an instance of this class and returns a byte[] array with the result.
    /// </summary>
    public static byte[] SerializeToBytes(UnitTransform instance)
    {
      using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }

}
