/*
 * Changes entity visibility in an AutoCAD drawing while remembering which entities it changed, so
 * that RestoreVisibility can later flip them back in the model space of the same document.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Evvirel
{
	public class ObjectsIsolater
	{
		public string DocumentName { get; private set; }

		private readonly HashSet<ObjectId> _disabledVisibilityEntities = new HashSet<ObjectId>();
		private readonly HashSet<ObjectId> _enabledVisibilityEntities = new HashSet<ObjectId>();

		public ObjectsIsolater(Document doc)
		{
			this.DocumentName = doc.Name;
		}

		/// <summary>
		/// Records the entity only when its visibility actually changes, so entities that were
		/// already visible are left alone on restore. ent must be open for write.
		/// </summary>
		public void MakeEntityVisible(Entity ent)
		{
			if (!ent.Visible)
			{
				ent.Visible = true;
				_enabledVisibilityEntities.Add(ent.ObjectId);
			}
		}

		public void MakeEntityInvisible(Entity ent)
		{
			if (ent.Visible)
			{
				ent.Visible = false;
				_disabledVisibilityEntities.Add(ent.ObjectId);
			}
		}

		public bool RestoreVisibility(Document doc)
		{
			var currentDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			// Restores nothing and keeps the recorded sets unless the active document is the one
			// this instance was created for.
			if (currentDoc?.Name != DocumentName) return false;

			var database = doc.Database;
			using (var _ = doc.LockDocument())
			{ 
				using (Transaction tr = database.TransactionManager.StartTransaction())
				{
					BlockTable blockTable;
					blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead, false);
					BlockTableRecord btrecord;
					btrecord = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead, false);

					// Only model-space entities are visited. The hidden set is checked first, so
					// an entity recorded in both sets ends up visible. The fourth GetObject
					// argument forces opening on locked layers.
					foreach (ObjectId objId in btrecord)
					{
						if (_disabledVisibilityEntities.Contains(objId))
						{
							Entity Ent = tr.GetObject(objId, OpenMode.ForWrite, false, true) as Entity;
							Ent.Visible = true;
						}
						else if (_enabledVisibilityEntities.Contains(objId))
						{
							Entity Ent = tr.GetObject(objId, OpenMode.ForWrite, false, true) as Entity;
							Ent.Visible = false;
						}
					}
					tr.Commit();
					// Both sets are emptied after the commit, including ids that were not found in
					// model space.
					_disabledVisibilityEntities.Clear();
					_enabledVisibilityEntities.Clear();
					return true;
				}
			}
		}
	}
}
