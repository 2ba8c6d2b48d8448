/*
 * Hierarchy node for one drawing of an AutoCAD xref graph: the parameterless constructor makes the
 * synthetic root, and the other works out the node's file path from the graph node and an open
 * transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.IO;

namespace Evvirel
{
	internal class ACAD_HNode : HierarchyNode
	{
		public ACAD_HNode()
		{
			childs = new List<HierarchyNode>();
			father = null;
			name = "Root Node";
		}

		public ACAD_HNode(XrefGraphNode gnode, Transaction tr, ACAD_HNode _father)
		{
			childs = new List<HierarchyNode>();
			father = _father;
			name = ralveto.Utils.EnsureLineHasEnding(gnode.Name, ".dwg");
			// The host drawing, or a node whose database file name contains its name, uses the
			// database file; otherwise the block record's path is preferred when that file exists.
			if (gnode.BlockTableRecordId == ObjectId.Null || gnode.Database.Filename != null && gnode.Database.Filename.Contains(gnode.Name))
			{
				file_path = gnode.Database.Filename;
			}
			else
			{
				BlockTableRecord obj = tr.GetObject(gnode.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;
				if (!string.IsNullOrEmpty(obj.PathName) && !string.IsNullOrEmpty(((DBObject)obj).Database.Filename))
				{
					file_path = (File.Exists(obj.PathName) ? obj.PathName : ((DBObject)obj).Database.Filename);
				}
				else
				{
					file_path = ((!string.IsNullOrEmpty(obj.PathName)) ? obj.PathName : ((DBObject)obj).Database.Filename);
				}
			}
			// A relative path starting with .\\ falls back to the file name of the node's
			// database.
			if (file_path.StartsWith(".\\"))
			{
				file_path = gnode.Database.Filename;
			}
		}

		public override void UpdateLastWriteTime()
		{
			// A missing file leaves lastWriteTime unchanged.
			if (File.Exists(file_path))
			{
				lastWriteTime = File.GetLastWriteTime(file_path).ToString();
			}
		}
	}
}
