using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using LitJson;

namespace vim {
	public class FavoriteAttrib {
		public Guid GUID { get;internal set; }
		internal void AssignNewGuid() { GUID = Guid.NewGuid(); update_guid();}

		public FavoriteAttrib(String name) { GUID = Guid.NewGuid(); update_guid(); Name = name; Attribs=new List<Attrib>(); }
		internal void set(FavoriteAttrib other) { Name = other.Name; share = other.share; Attribs = other.Attribs; }
		internal FavoriteAttrib() { }
		public class Attrib {
			public void Set(ralveto.db.AttribBase attrib) {
				this.category_name = attrib.category_name;
				this.category_display_name = attrib.category_display_name;
				this.name = attrib.name;
				this.display_name = attrib.display_name;
				this.value_type = attrib.value_type;
			}

			public ralveto.db.AttribBase Get() {
				ralveto.db.AttribBase ret = new ralveto.db.AttribBase();
				ret.category_name = category_name;
				ret.category_display_name = category_display_name;
				ret.name = name;
				ret.display_name = display_name;
				ret.value_type = value_type;
				return ret;
			}

			public Attrib(ralveto.db.AttribBase attrib) { Set(attrib);}

			internal Attrib() { }
			public string category_name { get; set; }
			public string category_display_name { get; set; }
			public string name { get; set; }
			public string display_name { get; set; }
			public int value_type { get; set; }

			public static Attrib Deserialize(Stream stream) { var instance = new Attrib(); Deserialize(stream, instance); return instance; }
			public static Attrib DeserializeLengthDelimited(Stream stream) { var instance = new Attrib(); DeserializeLengthDelimited(stream, instance); return instance; }
			public static Attrib DeserializeLength(Stream stream, int length) { var instance = new Attrib(); DeserializeLength(stream, length, instance); return instance; }
			public static Attrib Deserialize(byte[] buffer) { var instance = new Attrib(); using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
			public static Attrib Deserialize(byte[] buffer, Attrib instance) { using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
			public static Attrib Deserialize(Stream stream, Attrib instance) {
				while (true) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) break;
					switch (keyByte) {
						case 10: instance.category_name = ProtocolParser.ReadString(stream); continue;
						case 18: instance.category_display_name = ProtocolParser.ReadString(stream); continue;
						case 26: instance.name = ProtocolParser.ReadString(stream); continue;
						case 34: instance.display_name = ProtocolParser.ReadString(stream); continue;
						case 40: instance.value_type = (int)ProtocolParser.ReadUInt64(stream); continue;
						default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } return instance; }
			public static Attrib DeserializeLengthDelimited(Stream stream, Attrib instance) {
				long length = (long)ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while (stream.Position < length) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 10: instance.category_name = ProtocolParser.ReadString(stream); continue;
						case 18: instance.category_display_name = ProtocolParser.ReadString(stream); continue;
						case 26: instance.name = ProtocolParser.ReadString(stream); continue;
						case 34: instance.display_name = ProtocolParser.ReadString(stream); continue;
						case 40: instance.value_type = (int)ProtocolParser.ReadUInt64(stream); continue;
						default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } if (stream.Position != length) throw new InvalidOperationException("Read past max limit"); return instance;
			}
			public static Attrib DeserializeLength(Stream stream, int length, Attrib instance) {
				long limit = stream.Position + length;
				while (stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 10: instance.category_name = ProtocolParser.ReadString(stream); continue;
						case 18: instance.category_display_name = ProtocolParser.ReadString(stream); continue;
						case 26: instance.name = ProtocolParser.ReadString(stream); continue;
						case 34: instance.display_name = ProtocolParser.ReadString(stream); continue;
						case 40: instance.value_type = (int)ProtocolParser.ReadUInt64(stream); continue;
						default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } if (stream.Position != limit) throw new InvalidOperationException("Read past max limit"); return instance;
			}
			public static void Serialize(Stream stream, Attrib instance) {
				if (instance.category_name != null) { stream.WriteByte(10); ProtocolParser.WriteString(stream, instance.category_name); }
				if (instance.category_display_name != null) { stream.WriteByte(18); ProtocolParser.WriteString(stream, instance.category_display_name); }
				if (instance.name != null) { stream.WriteByte(26); ProtocolParser.WriteString(stream, instance.name); }
				if (instance.display_name != null) { stream.WriteByte(34); ProtocolParser.WriteString(stream, instance.display_name); }
				stream.WriteByte(40); ProtocolParser.WriteUInt64(stream, (ulong)instance.value_type);
			}

			public static byte[] SerializeToBytes(Attrib instance) { using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) { Serialize(ms, instance); return ms.ToArray(); } }
		}
		public enum ShareEnum { Personal=0, Everyone=1, NONE=Personal, SHARED=Everyone } // the viewer's (047) names

		public string guid { get; set; }
		public string Name { get; set; }
		public ShareEnum share { get; set; }
		public List<Attrib> Attribs { get; set; }

		public void update_guid() {
			if(GUID!=Guid.Empty)
				guid = GUID.ToString();
			else
				guid = null;
		}

		public void update_GUID() {
			if (string.IsNullOrEmpty(guid))
				GUID = Guid.Empty;
			else
			{
				try
				{
					GUID = new Guid(guid);
				}
				catch
				{
					GUID = Guid.Empty;
				}
			}
		}

		public void BeforeSerialize() {
			update_guid();
		}

		public void AfterDeserialize() {
			update_GUID();
		}

		public void ToJson(JsonWriter w)
		{
			BeforeSerialize();

			w.WriteObjectStart();
			w.WritePropertyName("uuid"); w.Write(guid);
			if (Name != null)
			{
				w.WritePropertyName("title"); w.Write(Name);
				w.WritePropertyName("visibility"); w.Write((share == ShareEnum.Everyone ? 1 : 0));
				AttribList atribs = new AttribList { Items = Attribs };
				w.WritePropertyName("attributes"); w.Write(Convert.ToBase64String(AttribList.SerializeToBytes(atribs)));
			}
			w.WriteObjectEnd();
		}

		public string ToJson()
		{
			JsonWriter w = new JsonWriter();
			ToJson(w);
			return w.ToString();
		}

		public static void ListToJson(List<FavoriteAttrib> list,JsonWriter w)
		{
			w.WriteArrayStart();
			foreach (FavoriteAttrib fp in list) { if (fp != null) fp.ToJson(w); } 
			w.WriteArrayEnd();
		}

		public static string ListToJson(List<FavoriteAttrib> list)
		{
			JsonWriter w = new JsonWriter();
			ListToJson(list, w);
			return w.ToString();
		}

		public static FavoriteAttrib FromJson(JsonData json)
		{
			FavoriteAttrib ret = new FavoriteAttrib();
			string v;
			if (json.TryGetValue("uuid", out v))
				ret.guid = v;
			ret.update_GUID();
			if (json.TryGetValue("title", out v)) ret.Name = v;
			int i;
			if (json.TryGetValue("visibility", out i)) ret.share = (i == 1 ? ShareEnum.Everyone : ShareEnum.Personal);
			if (json.TryGetValue("attributes", out v) && !string.IsNullOrEmpty(v))
			{
				try
				{
					AttribList atribs = AttribList.Deserialize(System.Convert.FromBase64String(v));
					ret.Attribs = atribs.Items;
				}
				catch(Exception ex)
				{
#if !STANDALONE_TEST
					amazon.lib.Log.Write("Error parsing FavoriteAttrib.Attribs : {0}",ex.Message);
#endif
				}
			}
			return ret;
		}

		public static FavoriteAttrib FromJsonString(string sJsonPreset)
		{
			try
			{
				JsonData json = JsonMapper.ToObject(sJsonPreset);
				return FromJson(json);
			}
			catch (Exception ex)
			{
#if !STANDALONE_TEST
				amazon.lib.Log.Write("Error parsing FavoriteAttribs : {0}",ex.Message);
#endif
				return null;
			}
		}

		public static List<FavoriteAttrib> ListFromJson(JsonData json)
		{
			if (!json.IsArray) return null;
			try
			{
				int iCnt = json.Count;
				List<FavoriteAttrib> presetList = new List<FavoriteAttrib>(iCnt);
				for (int i = 0; i < iCnt; i++)
				{
					JsonData item = json[i];
					JsonData data;
					if (item.IsObject && item.TryGetValue("data",out data))
					{
						int result;
						if (item.TryGetValue("result", out result))
						{
							if (result == 0)
								presetList.Add(FavoriteAttrib.FromJson(data));
						}
					}
					else
						presetList.Add(FavoriteAttrib.FromJson(item));
				}
				return presetList;
			}
			catch (Exception ex)
			{
#if !STANDALONE_TEST
				amazon.lib.Log.Write("Error parsing FavoriteAttribs : {0}",ex.Message);
#endif
				return null;
			}
		}

		public static List<FavoriteAttrib> ListFromJsonString(string sJsonPresets)
		{
			try
			{
				JsonData json = JsonMapper.ToObject(sJsonPresets);
				int iCnt = json.Count;
				List<FavoriteAttrib> presetList = new List<FavoriteAttrib>(iCnt);
				for (int i = 0; i < iCnt; i++)
				{
					JsonData item = json[i];
					presetList.Add(FavoriteAttrib.FromJson(item));
				}
				return presetList;
			}
			catch (Exception ex)
			{
#if !STANDALONE_TEST
				amazon.lib.Log.Write("Error parsing FavoriteAttribs : {0}",ex.Message);
#endif
				return null;
			}
		}

		public static FavoriteAttrib Deserialize(Stream stream) { var instance = new FavoriteAttrib(); Deserialize(stream, instance); return instance; }
		public static FavoriteAttrib DeserializeLengthDelimited(Stream stream) { var instance = new FavoriteAttrib(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static FavoriteAttrib DeserializeLength(Stream stream, int length) { var instance = new FavoriteAttrib(); DeserializeLength(stream, length, instance); return instance; }
		public static FavoriteAttrib Deserialize(byte[] buffer) { var instance = new FavoriteAttrib(); using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static FavoriteAttrib Deserialize(byte[] buffer, FavoriteAttrib instance) { using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static FavoriteAttrib Deserialize(Stream stream, FavoriteAttrib instance) {
			instance.share = ShareEnum.Personal;
			if (instance.Attribs == null) instance.Attribs = new List<Attrib>();
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1) break;
				switch (keyByte) {
					case 10: instance.guid = ProtocolParser.ReadString(stream); continue;
					case 18: instance.Name = ProtocolParser.ReadString(stream); continue;
					case 24: instance.share = (ShareEnum)(int)ProtocolParser.ReadUInt64(stream); continue;
					case 34: instance.Attribs.Add(Attrib.DeserializeLengthDelimited(stream)); continue;
					default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } }
			instance.AfterDeserialize();
			return instance;
		}
		public static FavoriteAttrib DeserializeLengthDelimited(Stream stream, FavoriteAttrib instance) {
			instance.share = ShareEnum.Personal;
			if (instance.Attribs == null) instance.Attribs = new List<Attrib>();
			long length = (long)ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1) throw new EndOfStreamException();
				switch (keyByte) {
					case 10: instance.guid = ProtocolParser.ReadString(stream); continue;
					case 18: instance.Name = ProtocolParser.ReadString(stream); continue;
					case 24: instance.share = (ShareEnum)(int)ProtocolParser.ReadUInt64(stream); continue;
					case 34: instance.Attribs.Add(Attrib.DeserializeLengthDelimited(stream)); continue;
					default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } if (stream.Position != length) throw new InvalidOperationException("Read past max limit");
			instance.AfterDeserialize();
			return instance;
		}
		public static FavoriteAttrib DeserializeLength(Stream stream, int length, FavoriteAttrib instance) {
			instance.share = ShareEnum.Personal;
			if (instance.Attribs == null) instance.Attribs = new List<Attrib>();
			long limit = stream.Position + length;
			while (stream.Position < limit) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1) throw new EndOfStreamException();
				switch (keyByte) {
					case 10: instance.guid = ProtocolParser.ReadString(stream); continue;
					case 18: instance.Name = ProtocolParser.ReadString(stream); continue;
					case 24: instance.share = (ShareEnum)(int)ProtocolParser.ReadUInt64(stream); continue;
					case 34: instance.Attribs.Add(Attrib.DeserializeLengthDelimited(stream)); continue;
					default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
			instance.AfterDeserialize();
			return instance;
		}
		public static void Serialize(Stream stream, FavoriteAttrib instance) {
			instance.BeforeSerialize();
			if (instance.guid != null) { stream.WriteByte(10); ProtocolParser.WriteString(stream, instance.guid); }
			if (instance.Name != null) { stream.WriteByte(18); ProtocolParser.WriteString(stream, instance.Name); }
			stream.WriteByte(24); ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.share);
			if (instance.Attribs != null) { foreach (var elem in instance.Attribs) { stream.WriteByte(34);
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
						Attrib.Serialize(ms, elem);
						uint size1 = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, size1);
						ms.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(FavoriteAttrib instance) { using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) { Serialize(ms, instance); return ms.ToArray(); } }

		public class AttribList {
			public List<Attrib> Items { get; set; }

			public static AttribList Deserialize(Stream stream) { var instance = new AttribList(); Deserialize(stream, instance); return instance; }
			public static AttribList DeserializeLengthDelimited(Stream stream) { var instance = new AttribList(); DeserializeLengthDelimited(stream, instance); return instance; }
			public static AttribList DeserializeLength(Stream stream, int length) { var instance = new AttribList(); DeserializeLength(stream, length, instance); return instance; }
			public static AttribList Deserialize(byte[] buffer) { var instance = new AttribList(); using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
			public static AttribList Deserialize(byte[] buffer, AttribList instance) { using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
			public static AttribList Deserialize(Stream stream, AttribList instance) {
				if (instance.Items == null) instance.Items = new List<FavoriteAttrib.Attrib>();
				while (true) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) break;
					switch (keyByte) {
						case 10: instance.Items.Add(FavoriteAttrib.Attrib.DeserializeLengthDelimited(stream)); continue;
						default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } return instance; }
			public static AttribList DeserializeLengthDelimited(Stream stream, AttribList instance) {
				if (instance.Items == null) instance.Items = new List<FavoriteAttrib.Attrib>();
				long length = (long)ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while (stream.Position < length) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 10: instance.Items.Add(FavoriteAttrib.Attrib.DeserializeLengthDelimited(stream)); continue;
						default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } if (stream.Position != length) throw new InvalidOperationException("Read past max limit"); return instance;
			}
			public static AttribList DeserializeLength(Stream stream, int length, AttribList instance) {
				if (instance.Items == null) instance.Items = new List<FavoriteAttrib.Attrib>();
				long limit = stream.Position + length;
				while (stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();
					switch (keyByte) {
						case 10: instance.Items.Add(FavoriteAttrib.Attrib.DeserializeLengthDelimited(stream)); continue;
						default: Key key = ProtocolParser.ReadKey((byte)keyByte, stream); switch (key.Field) { case 0: throw new IOException("Invalid field id: 0, something went wrong in the stream"); } ProtocolParser.SkipKey(stream, key); continue; } } if (stream.Position != limit) throw new InvalidOperationException("Read past max limit"); return instance;
			}
			public static void Serialize(Stream stream, AttribList instance) {
				if (instance.Items != null) { foreach (var elem in instance.Items) { stream.WriteByte(10);
						using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
							FavoriteAttrib.Attrib.Serialize(ms, elem);
							uint size1 = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, size1);
							ms.WriteTo(stream);
						}
					}
				}
			}

			public static byte[] SerializeToBytes(AttribList instance) { using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) { Serialize(ms, instance); return ms.ToArray(); } }
		}
	}
}
