/*
 * Builds a tree of nodes from the active drawing's xref graph, one node per drawing, and each node
 * holds a file path resolved from the graph node or its block table record. The builder's
 * constructor creates a placeholder root. It then walks the graph depth-first from its root inside
 * one transaction, following only resolved xrefs and hashing each node once its subtree is
 * complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using ralveto;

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

        /// <summary>
        /// tr is used only when the node has a block table record, to read that record's PathName.
        /// </summary>
        public ACAD_HNode(XrefGraphNode gnode, Transaction tr, ACAD_HNode _father)
        {
            childs = new List<HierarchyNode>();
            father = _father;
            name = ralveto.Utils.EnsureLineHasEnding(gnode.Name, ".dwg");

            // The host drawing (no block record), or a node whose database file name already
            // contains the node name, takes the database file name directly.
            if (gnode.BlockTableRecordId == ObjectId.Null || (gnode.Database.Filename != null && gnode.Database.Filename.Contains(gnode.Name)))
            {
                file_path = gnode.Database.Filename;
            }
            else
            {
                BlockTableRecord btr = tr.GetObject(gnode.BlockTableRecordId, OpenMode.ForRead) as BlockTableRecord;

                // When both paths are present, the record path is preferred only if that file
                // exists on disk; when only one is present, that one is used.
                if (String.IsNullOrEmpty(btr.PathName) == false && String.IsNullOrEmpty(btr.Database.Filename) == false)
                {
                    file_path = File.Exists(btr.PathName) ? btr.PathName : btr.Database.Filename;
                }
                else
                {
                    file_path = !String.IsNullOrEmpty(btr.PathName) ? btr.PathName : btr.Database.Filename;
                }
            }

            // A path beginning with ".\" is relative, so it is replaced by the graph node's
            // database file name.
            if (file_path.StartsWith(".\\"))
            {
                file_path = gnode.Database.Filename;
            }
        }

        public override void UpdateLastWriteTime()
        {
            // lastWriteTime keeps its previous value when the file is missing; otherwise it holds
            // the local write time as text.
            if (File.Exists(file_path))
            {
                lastWriteTime = File.GetLastWriteTime(file_path).ToString();
            }
        }
    }

    public class ACAD_Hierarchy_Builder : HierarchyBuilder
    {
        public ACAD_Hierarchy_Builder()
        {
            // Get the current document and database
            Document acadDoc = Application.DocumentManager.CurrentDocument;
            activeDoc = acadDoc.Name;
            Database acadDb = Application.DocumentManager.MdiActiveDocument.Database;

            // Start a transaction
            using (Transaction acTrans = acadDb.TransactionManager.StartTransaction())
            {
                var graph = acadDb.GetHostDwgXrefGraph(false);
                XrefGraphNode root = graph.RootNode as XrefGraphNode;
                if (root != null)
                {
                    // This is the placeholder root, and the graph root becomes its first child, so
                    // father is not null on this call path.
                    hNodes = new ACAD_HNode();
                    BuildChildren(root, acTrans, (ACAD_HNode)hNodes);
                }
            }
        }

        private void BuildChildren(Autodesk.AutoCAD.DatabaseServices.XrefGraphNode root, Transaction tr, ACAD_HNode father)
        {
            ACAD_HNode newHN = new ACAD_HNode(root, tr, father);

            if (father != null)
            {
                father.childs.Add(newHN);
            }
            else
            {
                hNodes = newHN;
            }

            for (int i = 0; i < root.NumOut; i++)
            {
                var iXrefNode = root.Out(i) as XrefGraphNode;
                // Unresolved xrefs and their whole subtrees are left out of the tree.
                if (iXrefNode.XrefStatus == XrefStatus.Resolved)
                {
                    BuildChildren(iXrefNode, tr, newHN);
                }
            }

            // Called after the loop, so every child's CalculateHash has already run before its
            // parent's.
            newHN.CalculateHash();
        }
    }
}
