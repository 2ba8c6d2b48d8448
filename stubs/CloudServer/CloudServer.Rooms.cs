// The notifier's own operations (amazon.lib.Notifier's Msg protocol, protobuf: operation 1, return code 2, actor id 4,
// args 5 as an item list of key + value): Authenticate answers the client's actor id when its secret (the signed
// auth/check request) is a signed-in user's, else a return code; Join answers the room it joined (the room name the
// client asked for), Leave its return to the lobby. Other messages are relayed between the clients as before.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		const int Authenticate = 1, Join = 3, Leave = 4, ArgMessage = 1, ArgRoomName = 3;
		long nextActor = 1;

		/// <summary>The fields of one protobuf message: (field number, varint value or length-delimited bytes).</summary>
		static List<(int field, long number, byte[] bytes)> fields(byte[] data)
		{
			var list = new List<(int, long, byte[])>();
			var s = new MemoryStream(data);
			while (s.Position < s.Length)
			{
				var key = varint(s);
				if ((key & 7) == 0) list.Add(((int)(key >> 3), varint(s), null));
				else if ((key & 7) == 2) { var b = new byte[varint(s)]; s.Read(b, 0, b.Length); list.Add(((int)(key >> 3), 0, b)); }
				else throw new InvalidDataException("wire type " + (key & 7));
			}
			return list;
		}

		static long varint(Stream s)
		{
			long v = 0;
			for (int shift = 0; ; shift += 7)
			{
				int b = s.ReadByte();
				if (b < 0) throw new EndOfStreamException();
				v |= (long)(b & 0x7F) << shift;
				if ((b & 0x80) == 0) return v;
			}
		}

		static void put(MemoryStream s, long v)
		{
			do { var b = (byte)(v & 0x7F); v = (long)((ulong)v >> 7); s.WriteByte(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0);
		}

		static void put(MemoryStream s, int field, byte[] bytes) { put(s, field << 3 | 2); put(s, bytes.Length); s.Write(bytes, 0, bytes.Length); }

		/// <summary>An ObjInt / ObjInt64: field 1, the value.</summary>
		static byte[] number(long v) { var s = new MemoryStream(); put(s, 8); put(s, v); return s.ToArray(); }

		static byte[] message(int operation, int? returnCode, long? actor, byte[] args)
		{
			var s = new MemoryStream();
			put(s, 1, number(operation));
			if (returnCode != null) put(s, 2, number(returnCode.Value));
			if (actor != null) put(s, 4, number(actor.Value));
			if (args != null) put(s, 5, args);
			return s.ToArray();
		}

		/// <summary>The string values of an item list's items by key.</summary>
		static Dictionary<int, string> items(byte[] args)
		{
			var d = new Dictionary<int, string>();
			foreach (var item in fields(args ?? new byte[0]).Where(f => f.field == 1 && f.bytes != null))
			{
				var f = fields(item.bytes);
				var value = f.FirstOrDefault(x => x.field == 2).bytes;
				var text = value == null ? null : fields(value).FirstOrDefault(x => x.field == 2).bytes;
				d[(int)f.FirstOrDefault(x => x.field == 1).number] = text == null ? null : Encoding.UTF8.GetString(text);
			}
			return d;
		}

		/// <summary>An answer to the client's operation, or null for a message to relay.</summary>
		byte[] operation(byte[] data)
		{
			List<(int field, long number, byte[] bytes)> msg;
			try { msg = fields(data); } catch (Exception) { return null; }
			var op = msg.FirstOrDefault(f => f.field == 1).bytes;
			if (op == null) return null;
			int code;
			try { code = (int)fields(op).FirstOrDefault(f => f.field == 1).number; } catch (Exception) { return null; }
			var args = items(msg.FirstOrDefault(f => f.field == 5).bytes);
			switch (code)
			{
				case Authenticate:
				{
					args.TryGetValue(ArgMessage, out var secret);
					if (!Uri.TryCreate(secret ?? "", UriKind.Absolute, out var uri)) return message(code, INVALID_TICKET, null, null);
					lock (sync)
					{
						current = new ReceivedRequest { Route = uri.AbsolutePath.TrimStart('/') };
						if (signedIn(HttpUtility.ParseQueryString(uri.Query), new System.Collections.Specialized.NameValueCollection()) == null)
							return message(code, INVALID_TICKET, null, null);
						return message(code, null, nextActor++, null);
					}
				}
				case Join:
				{
					args.TryGetValue(ArgRoomName, out var room);
					var list = new MemoryStream();
					var item = new MemoryStream();
					put(item, 8); put(item, ArgRoomName);
					var obj = new MemoryStream();
					put(obj, 2, Encoding.UTF8.GetBytes(room ?? ""));
					put(item, 2, obj.ToArray());
					put(list, 1, item.ToArray());
					return message(code, null, null, list.ToArray());
				}
				case Leave:
					return message(code, null, null, null);
			}
			return null;
		}
	}
}
