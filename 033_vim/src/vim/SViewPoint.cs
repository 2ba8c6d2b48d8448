/*
 * Holds one viewpoint record and converts it to and from protocol buffer wire format. The three
 * reader families differ only in how they find the end of the message: the end of the stream, a
 * varint length prefix, or a length the caller passes. Each reader resets four fields, then loops
 * over keys, storing the fields it knows and skipping the rest. Serialize writes fields in
 * ascending field-number order. It builds each nested message in a pooled stream first, so the
 * message's length can be written before its bytes. Nested types are read and written through
 * their own DeserializeLengthDelimited and Serialize methods.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	/// <summary>
	/// Fields 1 to 14 fit a one-byte key (field &lt;&lt; 3 | wire type), which the readers' outer
	/// switch matches directly. Fields 16 and up need a two-byte varint key. Its first byte is 128
	/// or more, so it falls to the default branch and is matched by field number after ReadKey.
	/// </summary>
	public class SViewPoint
	{
		/// <summary>
		/// Architectural through Plumbing are distinct single bits (1, 2, 4, 8, 16), and Mask is
		/// their sum: 1+2+4+8+16 = 31. The value is read as a varint and cast without a range
		/// check.
		/// </summary>
		public enum ViewDiscipline
		{
			None = 0, 
			Architectural = 1, 
			Structural = 2, 
			Mechanical = 4, 
			Electrical = 8, 
			Plumbing = 16, 
			Mask = 31, 
			/// <summary>
			/// 4095 is 0xFFF, the low twelve bits set, so it includes every bit of Mask.
			/// </summary>
			Coordination = 4095, 
			// vimexp.EntityStorage's names.
			Architechture = Architectural, Structure = Structural, Mechanic = Mechanical, Pipes = Plumbing,
		}

		/// <summary>
		/// Values arrive as varints cast straight to this enum with no check, so a number not
		/// listed here is kept as an unnamed ViewType value.
		/// </summary>
		public enum ViewType
		{
			Undefined = 0, 
			FloorPlan = 1, 
			CeilingPlan = 2, 
			Elevation = 3, 
			ThreeD = 4, 
			Schedule = 5, 
			DrawingSheet = 6, 
			ProjectBrowser = 7, 
			Report = 8, 
			DraftingView = 10, 
			Legend = 11, 
			SystemBrowser = 12, 
			EngineeringPlan = 115, 
			AreaPlan = 116, 
			Section = 117, 
			Detail = 118, 
			CostReport = 119, 
			LoadsReport = 120, 
			PresureLossReport = 121, 
			ColumnSchedule = 122, 
			PanelSchedule = 123, 
			Walkthrough = 124, 
			Rendering = 125, 
			Internal = 214, 
		}

		/// <summary>
		/// No reader and no Serialize call touch this list, so it is never part of the wire format
		/// and stays null after deserialization unless the caller sets it.
		/// </summary>
		public List<string> path = null;

		/// <summary>
		/// A field rather than an auto-property because the readers pass it by ref to
		/// Vector3.DeserializeLengthDelimited, which C# does not allow for a property. It is field
		/// 16 and is written on every Serialize.
		/// </summary>
		internal Vector3 sheetPosition;

		public Vector3 SheetPosition {
			get { return sheetPosition; }
			set { sheetPosition = value; }
		}

		/// <summary>
		/// Field 27 is read by ref in the same way as sheetPosition and written on every Serialize,
		/// yet no public property exposes it.
		/// </summary>
		internal Vector3d sheetPositionBind;

		/// <summary>
		/// Field 1, a nested message. When a reader finds it and an instance already exists, it
		/// merges into that instance instead of replacing it.
		/// </summary>
		public CameraTransform camera { get; set; }

		public string guid { get; set; }

		public string name { get; set; }

		/// <summary>
		/// Field 6. Each reader resets it to Undefined before reading, so a message without it
		/// never keeps an older value.
		/// </summary>
		public SViewPoint.ViewType viewType { get; set; }

		public VisGroup visibilityRoot { get; set; }

		/// <summary>
		/// Field 9. Serialize widens it to ulong, so a negative value sign-extends. For example, -1
		/// becomes 0xFFFFFFFFFFFFFFFF, a ten-byte varint, and the reader's (int) cast turns it back
		/// into -1.
		/// </summary>
		public int itemPosition { get; set; }

		public SSections sections { get; set; }

		public bool changedByUser { get; set; }

		public bool walkMode { get; set; }

		/// <summary>
		/// Field 13, key byte 109 = 13 &lt;&lt; 3 | 5, so it travels as a 4-byte fixed32 float, not
		/// a varint.
		/// </summary>
		public float cameraHeight { get; set; }

		public string sheetGuid { get; set; }

		public string sheetViewPortId { get; set; }

		public string owningSourceId { get; set; }

		/// <summary>
		/// Field 19, reset to None before each read. A message that omits it therefore yields None.
		/// </summary>
		public SViewPoint.ViewDiscipline discipline { get; set; }

		public ColorGroup colorRoot { get; set; }

		/// <summary>
		/// Fields 21 and 22 (this and scenePhaseState) are reset to 0 before each read.
		/// phaseFilter, field 24, is not reset and keeps its earlier value when absent.
		/// </summary>
		public int sceneVisibility { get; set; }

		public int scenePhaseState { get; set; }

		public int phaseFilter { get; set; }

		public string activePhaseName { get; set; }

		public bool existBind { get; set; }

		/// <summary>
		/// Field 28 uses wire type Fixed64, so it is always written as eight raw bytes whatever its
		/// value.
		/// </summary>
		public ulong sceneBind { get; set; }

		/// <summary>
		/// Field 29 is repeated: each occurrence is one element with its own key. Readers create
		/// the list only when it is null and then append, so reading into an instance that already
		/// holds items adds to them.
		/// </summary>
		public List<SearchProto.VisualOperation> visualOperations { get; set; }
		/// <summary>
		/// Reads until ReadByte reports end of stream, so the message must take up the whole rest
		/// of the stream.
		/// </summary>
		public static SViewPoint Deserialize(Stream stream)
		{
			SViewPoint instance = new SViewPoint();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message and stops exactly at that count, so
		/// several messages can follow one another in the same stream.
		/// </summary>
		public static SViewPoint DeserializeLengthDelimited(Stream stream)
		{
			SViewPoint instance = new SViewPoint();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Same as the length-prefixed reader, except the caller supplies the byte count and the
		/// stream carries no prefix.
		/// </summary>
		public static SViewPoint DeserializeLength(Stream stream, int length)
		{
			SViewPoint instance = new SViewPoint();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The MemoryStream is disposed once reading ends, and the returned instance does not
		/// depend on it.
		/// </summary>
		public static SViewPoint Deserialize(byte[] buffer)
		{
			SViewPoint instance = new SViewPoint();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads into an existing instance. Only the four reset fields and the fields present in
		/// the buffer change; every other member keeps its current value.
		/// </summary>
		public static SViewPoint Deserialize(byte[] buffer, SViewPoint instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Overwrites present fields on the given instance and returns that same instance. A field
		/// that appears twice keeps its last value, while nested messages merge and list items
		/// accumulate.
		/// </summary>
		public static SViewPoint Deserialize(Stream stream, SViewPoint instance)
		{
			// These four are reset because a message may omit them; every other member keeps
			// whatever it held before the call.
			instance.viewType = SViewPoint.ViewType.Undefined;
			instance.discipline = SViewPoint.ViewDiscipline.None;
			instance.sceneVisibility = 0;
			instance.scenePhaseState = 0;
			if (instance.visualOperations == null)
				instance.visualOperations = new List<SearchProto.VisualOperation>();
			while (true)
			{
				// -1 means end of stream, which is the only way this variant knows the message is
				// finished.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 10 = field 1 << 3 | wire type 2 (length-delimited). A camera with any other
					// wire type falls to the default branch and is skipped.
					case 10:
						if (instance.camera == null)
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						else
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						// The ulong is cast to the enum without validation, so unknown numbers are
						// stored unchanged.
						instance.viewType = (SViewPoint.ViewType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.visibilityRoot == null)
							instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
						else
							VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);
						continue;
					case 72:
						// The cast keeps only the low 32 bits, which restores negative values that
						// Serialize sign-extended.
						instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						if (instance.sections == null)
							instance.sections = SSections.DeserializeLengthDelimited(stream);
						else
							SSections.DeserializeLengthDelimited(stream, instance.sections);
						continue;
					case 88:
						instance.changedByUser = ProtocolParser.ReadBool(stream);
						continue;
					case 96:
						instance.walkMode = ProtocolParser.ReadBool(stream);
						continue;
					case 109:
						instance.cameraHeight = ProtocolParser.ReadFloat(stream);
						continue;
					case 114:
						instance.sheetGuid = ProtocolParser.ReadString(stream);
						continue;
					// Reached for two-byte keys (fields 16 and up) and for one-byte keys whose
					// field or wire type the cases above do not match. ReadKey uses the byte
					// already read as the first byte of the varint.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								// Field 0 is never valid in protocol buffers, so reaching it means
								// the reader has lost its place in the stream.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								// A wire type that differs from the expected one leaves the inner
								// switch through break. The value then goes to SkipKey and is not
								// misread as another type.
								if (key.WireType != Wire.LengthDelimited)
									break;
								Vector3.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
								continue;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.sheetViewPortId = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.owningSourceId = ProtocolParser.ReadString(stream);
								continue;
							case 19:
								if (key.WireType != Wire.Varint)
									break;
								instance.discipline = (SViewPoint.ViewDiscipline)ProtocolParser.ReadUInt64(stream);
								continue;
							case 20:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.colorRoot == null)
									instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
								else
									ColorGroup.DeserializeLengthDelimited(stream, instance.colorRoot);
								continue;
							case 21:
								if (key.WireType != Wire.Varint)
									break;
								instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if (key.WireType != Wire.Varint)
									break;
								instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 24:
								if (key.WireType != Wire.Varint)
									break;
								instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 25:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.activePhaseName = ProtocolParser.ReadString(stream);
								continue;
							case 26:
								if (key.WireType != Wire.Varint)
									break;
								instance.existBind = ProtocolParser.ReadBool(stream);
								continue;
							case 27:
								if (key.WireType != Wire.LengthDelimited)
									break;
								Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
								continue;
							case 28:
								if (key.WireType != Wire.Fixed64)
									break;
								instance.sceneBind = ProtocolParser.ReadFixed64(stream);
								continue;
							case 29:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Each field-29 entry adds one element, so a list of n operations
								// takes n separate key-and-message pairs.
								instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
								continue;
						}
						// Skips the value of any unknown field, or any known field with the wrong
						// wire type, using the key's wire type to find its length. The loop then
						// goes on with the next key.
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Like the end-of-stream reader, but it first reads a varint byte count and treats that as
		/// the message boundary instead of the end of the stream.
		/// </summary>
		public static SViewPoint DeserializeLengthDelimited(Stream stream, SViewPoint instance)
		{
			instance.viewType = SViewPoint.ViewType.Undefined;
			instance.discipline = SViewPoint.ViewDiscipline.None;
			instance.sceneVisibility = 0;
			instance.scenePhaseState = 0;
			if (instance.visualOperations == null)
				instance.visualOperations = new List<SearchProto.VisualOperation>();
			// The byte count is read after its own bytes, so the limit is measured from just past
			// the prefix. For example, a one-byte prefix of 20 read at position 10 leaves Position
			// at 11 and sets the limit to 31.
			long limit = (long)ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message. Going beyond it means a field's
				// value ran across the boundary, and that throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// End of stream before the limit means the data is shorter than its prefix
				// declared.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if (instance.camera == null)
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						else
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.viewType = (SViewPoint.ViewType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.visibilityRoot == null)
							instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
						else
							VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);
						continue;
					case 72:
						instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						if (instance.sections == null)
							instance.sections = SSections.DeserializeLengthDelimited(stream);
						else
							SSections.DeserializeLengthDelimited(stream, instance.sections);
						continue;
					case 88:
						instance.changedByUser = ProtocolParser.ReadBool(stream);
						continue;
					case 96:
						instance.walkMode = ProtocolParser.ReadBool(stream);
						continue;
					case 109:
						instance.cameraHeight = ProtocolParser.ReadFloat(stream);
						continue;
					case 114:
						instance.sheetGuid = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != Wire.LengthDelimited)
									break;
								Vector3.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
								continue;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.sheetViewPortId = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.owningSourceId = ProtocolParser.ReadString(stream);
								continue;
							case 19:
								if (key.WireType != Wire.Varint)
									break;
								instance.discipline = (SViewPoint.ViewDiscipline)ProtocolParser.ReadUInt64(stream);
								continue;
							case 20:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.colorRoot == null)
									instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
								else
									ColorGroup.DeserializeLengthDelimited(stream, instance.colorRoot);
								continue;
							case 21:
								if (key.WireType != Wire.Varint)
									break;
								instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if (key.WireType != Wire.Varint)
									break;
								instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 24:
								if (key.WireType != Wire.Varint)
									break;
								instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 25:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.activePhaseName = ProtocolParser.ReadString(stream);
								continue;
							case 26:
								if (key.WireType != Wire.Varint)
									break;
								instance.existBind = ProtocolParser.ReadBool(stream);
								continue;
							case 27:
								if (key.WireType != Wire.LengthDelimited)
									break;
								Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
								continue;
							case 28:
								if (key.WireType != Wire.Fixed64)
									break;
								instance.sceneBind = ProtocolParser.ReadFixed64(stream);
								continue;
							case 29:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
								continue;
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Same loop as the length-prefixed reader, but the boundary comes from the length
		/// argument, counted from the stream's current position.
		/// </summary>
		public static SViewPoint DeserializeLength(Stream stream, int length, SViewPoint instance)
		{
			instance.viewType = SViewPoint.ViewType.Undefined;
			instance.discipline = SViewPoint.ViewDiscipline.None;
			instance.sceneVisibility = 0;
			instance.scenePhaseState = 0;
			if (instance.visualOperations == null)
				instance.visualOperations = new List<SearchProto.VisualOperation>();
			// The stream must report Position, because this variant and the length-prefixed one
			// compare against it on every key.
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
						if (instance.camera == null)
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						else
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 34:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.viewType = (SViewPoint.ViewType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.visibilityRoot == null)
							instance.visibilityRoot = VisGroup.DeserializeLengthDelimited(stream);
						else
							VisGroup.DeserializeLengthDelimited(stream, instance.visibilityRoot);
						continue;
					case 72:
						instance.itemPosition = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 82:
						if (instance.sections == null)
							instance.sections = SSections.DeserializeLengthDelimited(stream);
						else
							SSections.DeserializeLengthDelimited(stream, instance.sections);
						continue;
					case 88:
						instance.changedByUser = ProtocolParser.ReadBool(stream);
						continue;
					case 96:
						instance.walkMode = ProtocolParser.ReadBool(stream);
						continue;
					case 109:
						instance.cameraHeight = ProtocolParser.ReadFloat(stream);
						continue;
					case 114:
						instance.sheetGuid = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != Wire.LengthDelimited)
									break;
								Vector3.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
								continue;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.sheetViewPortId = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.owningSourceId = ProtocolParser.ReadString(stream);
								continue;
							case 19:
								if (key.WireType != Wire.Varint)
									break;
								instance.discipline = (SViewPoint.ViewDiscipline)ProtocolParser.ReadUInt64(stream);
								continue;
							case 20:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.colorRoot == null)
									instance.colorRoot = ColorGroup.DeserializeLengthDelimited(stream);
								else
									ColorGroup.DeserializeLengthDelimited(stream, instance.colorRoot);
								continue;
							case 21:
								if (key.WireType != Wire.Varint)
									break;
								instance.sceneVisibility = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if (key.WireType != Wire.Varint)
									break;
								instance.scenePhaseState = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 24:
								if (key.WireType != Wire.Varint)
									break;
								instance.phaseFilter = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 25:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.activePhaseName = ProtocolParser.ReadString(stream);
								continue;
							case 26:
								if (key.WireType != Wire.Varint)
									break;
								instance.existBind = ProtocolParser.ReadBool(stream);
								continue;
							case 27:
								if (key.WireType != Wire.LengthDelimited)
									break;
								Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPositionBind);
								continue;
							case 28:
								if (key.WireType != Wire.Fixed64)
									break;
								instance.sceneBind = ProtocolParser.ReadFixed64(stream);
								continue;
							case 29:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
								continue;
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Writes reference-typed members only when they are non-null. Value-typed members,
		/// including sheetPosition and sheetPositionBind, are written every time, even when they
		/// are zero or false.
		/// </summary>
		public static void Serialize(Stream stream, SViewPoint instance)
		{
			if (instance.camera != null)
			{
				// 10 = field 1 << 3 | 2. Nested messages are length-delimited, so the camera is
				// serialized into a temporary stream to learn its size before anything is copied
				// out.
				stream.WriteByte(10);
				// The pooled stream is returned when the using block ends, after its contents have
				// been copied to the output.
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					CameraTransform.Serialize(ms, instance.camera);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					ms.WriteTo(stream);
				}
			}

			if (instance.guid != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteString(stream, instance.guid);
			}

			if (instance.name != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteString(stream, instance.name);
			}
			// viewType has no null state, so it is always written, even when it is Undefined (0).
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.viewType);

			if (instance.visibilityRoot != null)
			{
				stream.WriteByte(66);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					VisGroup.Serialize(ms, instance.visibilityRoot);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					ms.WriteTo(stream);
				}
			}
			stream.WriteByte(72);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.itemPosition);

			if (instance.sections != null)
			{
				stream.WriteByte(82);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SSections.Serialize(ms, instance.sections);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					ms.WriteTo(stream);
				}
			}
			stream.WriteByte(88);
			ProtocolParser.WriteBool(stream, instance.changedByUser);
			stream.WriteByte(96);
			ProtocolParser.WriteBool(stream, instance.walkMode);
			stream.WriteByte(109);
			ProtocolParser.WriteFloat(stream, instance.cameraHeight);

			if (instance.sheetGuid != null)
			{
				stream.WriteByte(114);
				ProtocolParser.WriteString(stream, instance.sheetGuid);
			}
			// 130, 1 is the varint 130 = 16 << 3 | 2: field 16, length-delimited, written as two
			// bytes because the field number is above 15.
			stream.Write(new byte[2]
			{
				130,
				1
			}, 0, 2);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3.Serialize(ms, instance.sheetPosition);
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
				ms.WriteTo(stream);
			}

			if (instance.sheetViewPortId != null)
			{
				stream.Write(new byte[2]
				{
					138,
					1
				}, 0, 2);
				ProtocolParser.WriteString(stream, instance.sheetViewPortId);
			}

			if (instance.owningSourceId != null)
			{
				stream.Write(new byte[2]
				{
					146,
					1
				}, 0, 2);
				ProtocolParser.WriteString(stream, instance.owningSourceId);
			}
			// 152, 1 is the varint 152 = 19 << 3 | 0: field 19 as a varint.
			stream.Write(new byte[2]
			{
				152,
				1
			}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);

			if (instance.colorRoot != null)
			{
				stream.Write(new byte[2]
				{
					162,
					1
				}, 0, 2);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ColorGroup.Serialize(ms, instance.colorRoot);
					uint msLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, msLength);
					ms.WriteTo(stream);
				}
			}
			stream.Write(new byte[2]
			{
				168,
				1
			}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
			stream.Write(new byte[2]
			{
				176,
				1
			}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.scenePhaseState);
			stream.Write(new byte[2]
			{
				192,
				1
			}, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.phaseFilter);

			if (instance.activePhaseName != null)
			{
				stream.Write(new byte[2]
				{
					202,
					1
				}, 0, 2);
				ProtocolParser.WriteString(stream, instance.activePhaseName);
			}
			// 208, 1 is 26 << 3 | 0, a varint bool that is written even when it is false.
			stream.Write(new byte[2]
			{
				208,
				1
			}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.existBind);
			stream.Write(new byte[2]
			{
				218,
				1
			}, 0, 2);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Vector3d.Serialize(ms, instance.sheetPositionBind);
				uint msLength = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, msLength);
				ms.WriteTo(stream);
			}
			// 225, 1 is the varint 225 = 28 << 3 | 1: field 28 with wire type Fixed64, matching
			// the reader's Wire.Fixed64 check.
			stream.Write(new byte[2]
			{
				225,
				1
			}, 0, 2);
			ProtocolParser.WriteFixed64(stream, instance.sceneBind);
			if (instance.visualOperations != null)
			{
				// Each element gets its own 234, 1 key (29 << 3 | 2) and length prefix, which is
				// how the readers expect the repeated field. An empty list writes nothing.
				foreach (SearchProto.VisualOperation item in instance.visualOperations)
				{
					stream.Write(new byte[2]
					{
						234,
						1
					}, 0, 2);
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SearchProto.VisualOperation.Serialize(ms, item);
						uint msLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, msLength);
						ms.WriteTo(stream);
					}
				}
			}
		}

		/// <summary>
		/// Serializes into a pooled stream and returns a copy of its contents. The bytes hold no
		/// length prefix, so they suit Deserialize(byte[]) and not DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(SViewPoint instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SViewPoint.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
