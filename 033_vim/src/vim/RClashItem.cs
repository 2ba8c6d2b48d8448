/*
 * Holds one clash record as a struct whose data sits in private backing fields, most exposed
 * through plain get/set properties, alongside public fields for the center point, nearby grid
 * intersections, contact points and a Guid. The guid byte-array property is only a view of the
 * GUID field: it converts through SMarker.toBytes on read and SMarker.fromBytes on write, so it
 * stores nothing itself. Each static Deserialize overload starts from a default struct, lets the
 * overload that takes the instance by ref fill it, and returns the filled copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Evvirel.Clashes;
using System.Diagnostics;
namespace vim
{
	public partial class SMarker
	{
		public partial struct RClashItem
		{
			/// <summary>
			/// Backing fields are hidden from the debugger so that only the matching property
			/// appears when inspecting a value.
			/// </summary>
			[DebuggerBrowsable(DebuggerBrowsableState.Never)] DateTime dgs;
			public DateTime FoundAt
			{
				get { return dgs; }
				set { dgs = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dgt;
			public string Name
			{
				get { return dgt; }
				set { dgt = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] long dgu;
			public long state
			{
				get { return dgu; }
				set { dgu = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] long dgv;
			public long Number
			{
				get { return dgv; }
				set { dgv = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dgw;
			public string ApprovedBy
			{
				get { return dgw; }
				set { dgw = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] DateTime dgx;
			public DateTime ApprovedAt
			{
				get { return dgx; }
				set { dgx = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] ulong dgy;
			public ulong sceneBindUniqueIdA
			{
				get { return dgy; }
				set { dgy = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] ulong dgz;
			public ulong firstObjectA_evvirel_id
			{
				get { return dgz; }
				set { dgz = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] ulong dha;
			public ulong geometryA_evvirel_id
			{
				get { return dha; }
				set { dha = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] ulong dhb;
			public ulong sceneBindUniqueIdB
			{
				get { return dhb; }
				set { dhb = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] ulong dhc;
			public ulong firstObjectB_evvirel_id
			{
				get { return dhc; }
				set { dhc = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] ulong dhd;
			public ulong geometryB_evvirel_id
			{
				get { return dhd; }
				set { dhd = value; }
			}

			/// <summary>
			/// Unlike most members, this is a public field, so callers can pass it by ref or change
			/// its parts in place.
			/// </summary>
			public SCenter center;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhe;
			public string Level
			{
				get { return dhe; }
				set { dhe = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhf;
			public string Room
			{
				get { return dhf; }
				set { dhf = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhg;
			public string Zone
			{
				get { return dhg; }
				set { dhg = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhh;
			public string Area
			{
				get { return dhh; }
				set { dhh = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhi;
			public string Space
			{
				get { return dhi; }
				set { dhi = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] SGrid dhj;
			public SGrid ClosestGrid
			{
				get { return dhj; }
				set { dhj = value; }
			}

			/// <summary>
			/// Because the containing type is a struct, this list is null in a default value until
			/// something assigns it.
			/// </summary>
			public List<SGridPair> GridIntersectionsInProximity;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhk;
			public string SrcA
			{
				get { return dhk; }
				set { dhk = value; }
			}

			[DebuggerBrowsable(DebuggerBrowsableState.Never)] string dhl;
			public string SrcB
			{
				get { return dhl; }
				set { dhl = value; }
			}

			/// <summary>
			/// Null in a default struct; it holds a list only after a deserializer or caller
			/// assigns one.
			/// </summary>
			public List<SCenter> Contacts;
			public Guid GUID;
			/// <summary>
			/// Setting this replaces GUID with the decoded value and reading re-encodes the current
			/// GUID, so the two views cannot drift apart.
			/// </summary>
			public byte[] guid
			{
				get { return SMarker.toBytes(GUID); }
				set { GUID = SMarker.fromBytes(value); }
			}
			/// <summary>
			/// The new struct begins with zero numbers, null strings and lists, and
			/// DateTime.MinValue, and any field the ref overload does not set keeps that default.
			/// </summary>
			public static vim.SMarker.RClashItem Deserialize(Stream stream)
			{
				vim.SMarker.RClashItem instance = new vim.SMarker.RClashItem();
				Deserialize(stream, ref instance);
				return instance;
			}

			public static vim.SMarker.RClashItem DeserializeLengthDelimited(Stream stream)
			{
				vim.SMarker.RClashItem instance = new vim.SMarker.RClashItem();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			/// <summary>
			/// The length counts bytes from the stream's current position and comes from the
			/// caller, not from a prefix in the stream.
			/// </summary>
			public static vim.SMarker.RClashItem DeserializeLength(Stream stream, int length)
			{
				vim.SMarker.RClashItem instance = new vim.SMarker.RClashItem();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			/// <summary>
			/// The MemoryStream is disposed when the read ends, but the returned struct is a
			/// separate value that does not depend on it.
			/// </summary>
			public static vim.SMarker.RClashItem Deserialize(byte[] buffer)
			{
				vim.SMarker.RClashItem instance = new vim.SMarker.RClashItem();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		}
	}
}
