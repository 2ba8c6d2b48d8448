/*
 * Holds a linked model's node hierarchy with its base points and coordinate system, lets callers
 * walk the nodes, and reads and writes the protocol-buffers wire form by hand. Traversal uses the
 * roots list. The wire form carries only the single root node, base_points and coordinate_system,
 * as fields 1 to 3. roots and item are not part of the wire form. The three deserializers share
 * one field loop and differ only in where they stop: at end of stream, at a length read from the
 * stream, or at a length the caller gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using ralveto.scene;

namespace vim {
	public class LinkLocation {
		List<VimedTreeNode> _roots;
		public VimedTreeNode root { get; set; }

		[HiddenAttribute]
		public ItemLocation item;

		public ModelBasePoints base_points { get; set; }
		public CoordinateSystem coordinate_system { get; set; }
		/// <summary>
		/// The getter creates the list on first access, and again after it is set to null, so
		/// reading roots never yields null.
		/// </summary>
		public List<VimedTreeNode> roots { get { if (_roots == null) _roots = new List<VimedTreeNode>(); return _roots; } set { _roots = value; } }

		/// <summary>
		/// True when root is set or the first entry of roots is non-null; later entries are not
		/// checked, so a list of [null, node] counts as having no hierarchy.
		/// </summary>
		[HiddenAttribute]
		public bool HasHierarchy { get { return root != null || (roots.Count > 0 && roots[0] != null); } }

		/// <summary>
		/// Describes the roots list only, not the root property; for example, two roots whose first
		/// has source_id 7 give "2 roots, 1st source_id = 7".
		/// </summary>
		public override string ToString() {
			if(roots == null) return "null roots";
			else if(roots.Count == 0) return "no roots";
			else if(roots.Count == 1) return roots[0] != null ? $"source_id = {roots[0].source_id}" : "null root";
			else return $"{roots.Count} roots, {(roots[0] != null ? $"1st source_id = {roots[0].source_id}" : "null root")}";
		}

		/// <summary>
		/// The action is wrapped to always return true, so this walk never stops early; it starts
		/// at depth 0.
		/// </summary>
		public void traverseNodes(Action<VimedTreeNode> action, int max_depth = 99999) {
			traverseNodes((node) => { action(node); return true;}, max_depth, 0);
		}
		/// <summary>
		/// Walks each entry of roots in order through its traverseChilds. If the call for any root
		/// returns false, the remaining roots are skipped and false is returned. Every entry must
		/// be non-null, and the root property is not visited.
		/// </summary>
		public bool traverseNodes(Func<VimedTreeNode, bool> action, int max_depth = 99999, int depth = 0, Func<VimedTreeNode, string> getLogNodeText = null) {
			if(roots == null) return false;
			foreach(var root in roots) {
				if(!root.traverseChilds((node) => {
					return action(node);	
				}, max_depth, depth, getLogNodeText)) return false;
			}
			return true;
		}
		/// <summary>
		/// Same early-stop rule as above, for an action that takes a node and an extra object; the
		/// same parent object is passed to traverseChilds for every root.
		/// </summary>
		public bool traverseNodes(Func<VimedTreeNode, object, object> action, object parent, int max_depth = 99999, int depth = 0) {
			if(roots == null) return false;
			foreach(var root in roots) {
				if(!root.traverseChilds((node, par) => action(node, par), parent, max_depth, depth)) return false;
			}
			return true;
		}

		#region SilentOrbit code
		public static LinkLocation Deserialize(Stream stream) {
			var instance = new LinkLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static LinkLocation DeserializeLengthDelimited(Stream stream) {
			LinkLocation instance = new LinkLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LinkLocation DeserializeLength(Stream stream, int length) {
			LinkLocation instance = new LinkLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static LinkLocation Deserialize(byte[] buffer) {
			LinkLocation instance = new LinkLocation();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkLocation Deserialize(byte[] buffer, LinkLocation instance) {
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads fields until ReadByte reports end of stream, so the stream must hold exactly one
		/// message. Tags 10, 18 and 26 are (field &lt;&lt; 3) | 2, the length-delimited keys of
		/// fields 1 to 3; for example, 26 = (3 &lt;&lt; 3) | 2. A repeated field merges into the
		/// object already present instead of replacing it.
		/// </summary>
		public static LinkLocation Deserialize(Stream stream, LinkLocation instance) {
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1) break;
				switch (keyByte) {
					case 10: {
						if (instance.root == null) instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
						else VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
						continue;
					}
					case 18: {
						if (instance.base_points == null) instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
						else ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
						continue;
					}
					case 26: {
						if (instance.coordinate_system == null) instance.coordinate_system = CoordinateSystem.DeserializeLengthDelimited(stream);
						else CoordinateSystem.DeserializeLengthDelimited(stream, instance.coordinate_system);
						continue;
					}

					// Any other key, which may span several bytes, is decoded starting from
					// keyByte. Field 0 never occurs in valid data, and other unknown fields are
					// skipped.
					default: {
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: { throw new IOException("Invalid field id: 0, something went wrong in the stream"); }
						}

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static LinkLocation DeserializeLengthDelimited(Stream stream, LinkLocation instance) {
			// A varint byte count comes first, and limit becomes the absolute position where the
			// message ends, so the stream must support Position. Reading stops exactly at limit;
			// overshooting it, or hitting end of stream before it, throws.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true) {
				if (stream.Position >= limit) { if (stream.Position == limit) break; else throw new InvalidOperationException("Read past max limit"); }
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 10: {
						if (instance.root == null) instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
						else VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
						continue;
					}
					case 18: {
						if (instance.base_points == null) instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
						else ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
						continue;
					}
					case 26: {
						if (instance.coordinate_system == null) instance.coordinate_system = CoordinateSystem.DeserializeLengthDelimited(stream);
						else CoordinateSystem.DeserializeLengthDelimited(stream, instance.coordinate_system);
						continue;
					}

					default: {
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: { throw new IOException("Invalid field id: 0, something went wrong in the stream"); }
						}

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}

			}
			return instance;
		}

		public static LinkLocation DeserializeLength(Stream stream, int length, LinkLocation instance) {
			// The caller supplies the byte count instead; for example, Position 40 and length 12
			// give a limit of 52.
			long limit = stream.Position + length;
			while (true) {
				if (stream.Position >= limit) { if (stream.Position == limit) break; else throw new InvalidOperationException("Read past max limit"); }
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 10: {
						if (instance.root == null) instance.root = VimedTreeNode.DeserializeLengthDelimited(stream);
						else VimedTreeNode.DeserializeLengthDelimited(stream, instance.root);
						continue;
					}
					case 18: {
						if (instance.base_points == null) instance.base_points = ModelBasePoints.DeserializeLengthDelimited(stream);
						else ModelBasePoints.DeserializeLengthDelimited(stream, instance.base_points);
						continue;
					}
					case 26: {
						if (instance.coordinate_system == null) instance.coordinate_system = CoordinateSystem.DeserializeLengthDelimited(stream);
						else CoordinateSystem.DeserializeLengthDelimited(stream, instance.coordinate_system);
						continue;
					}

					default: {
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: { throw new IOException("Invalid field id: 0, something went wrong in the stream"); }
						}

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		/// <summary>
		/// Writes only non-null members, each as tag byte, varint length, then body. The body goes
		/// to a pooled memory stream first because its length must precede it and is known only
		/// after it is serialized.
		/// </summary>
		public static void Serialize(Stream stream, LinkLocation instance) {
			var root = instance.root;
			if (root != null) {
				stream.WriteByte(10);
				using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
					VimedTreeNode.Serialize(ms, root);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
			var base_points = instance.base_points;
			if (base_points != null) {
				stream.WriteByte(18);
				using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
					ModelBasePoints.Serialize(ms, base_points);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
			var coordinate_system = instance.coordinate_system;
			if (coordinate_system != null) {
				stream.WriteByte(26);
				using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
					CoordinateSystem.Serialize(ms, coordinate_system);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
		}

		/// <summary>
		/// The bytes are copied to a new array before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(LinkLocation instance) {
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
