/*
 * Stores per-drawing project hints as text Xrecords inside the drawing's named objects dictionary.
 * All access goes through the transaction and database passed to the constructor. The version
 * entry sits directly in a root dictionary, and every other entry sits in a project dictionary
 * nested under that root. Getters open dictionaries for read, create nothing, and return an empty
 * string or false when anything is missing. Setters create the dictionaries and the Xrecord on
 * demand, and each entry holds one text value written by SetHintValue and read by GetHintValue.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager
{
	#region Classes

	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
	public class PnPDrawingHintInfo
	{
		private Database m_db;
		/// <summary>
		/// The transaction must stay open for as long as this object is used, because every read
		/// and write opens objects through it.
		/// </summary>
		protected Transaction m_tr;
		
		/// <summary>
		/// Key of the version Xrecord, which is stored in the root dictionary rather than the
		/// project dictionary.
		/// </summary>
		private static string kVersion = "PNP_VERSION";
		
		/// <summary>
		/// Entry name of the root dictionary under the named objects dictionary; the project
		/// dictionary is nested inside it.
		/// </summary>
		private static string kRootDictName = "Autodesk_PNP";
		private static string kPrjMgrDictName = "PNP_PROJECTMGR";

		private static string kFileGuid = "FileGuid";
		private static string kFilePath = "FilePath";
		private static string kFileType = "FileType";
		private static string kProjectXml = "ProjectXML";
		private static string kPlantProjectXml = "PlantProjectXML";
		private static string kTimeStamp = "TimeStamp";
		private static string kUnitType = "UnitType";
		
		private static string kLastWriteTime = "LastWriteTime";
		private static string kLastWriteNonProject = "LastWriteNonProject";

		public PnPDrawingHintInfo(Transaction tr, Database db)
		{
			m_tr = tr;
			m_db = db;
		}
		
		/// <summary>
		/// Private, so outside code must always supply a transaction and a database.
		/// </summary>
		private PnPDrawingHintInfo() { }
		
		public string Version
		{
			get
			{
				DBDictionary dict = GetRootDict(OpenMode.ForRead, false);
				string value = string.Empty;
				if(dict != null)
					value = GetHintValue(dict, kVersion);
				return value;
			}
			set
			{
				// Creates the root dictionary if it is absent. An existing root is opened for
				// write so that SetHintValue can add to it.
				DBDictionary dict = GetRootDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kVersion, value);
			}
		}
		
		public string FileGuid
		{
			get
			{
				// This read path opens for read and creates nothing, so a drawing with no hints
				// reads as an empty string.
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kFileGuid);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kFileGuid, value);
			}
			
		}
		
		public string FilePath
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kFilePath);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kFilePath, value);
			}
			
		}
		
		public string ProjectXML
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kProjectXml);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kProjectXml, value);
			}
			
		}
		
		public string PlantProjectXML
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kPlantProjectXml);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kPlantProjectXml, value);
			}
			
		}
		
		public string FileType
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kFileType);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kFileType, value);
			}
			
		}
		
		public string UnitType
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kUnitType);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kUnitType, value);
			}
			
		}

		
		/// <summary>
		/// Works as a presence flag. True is stored as the text "1" and false removes the entry, so
		/// the getter only checks for a non-empty value.
		/// </summary>
		public bool LastWriteNonProject
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict == null)
					return false;

				return (GetHintValue(dict, kLastWriteNonProject).Length > 0);
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				if (value == true)
					SetHintValue(dict, kLastWriteNonProject, "1");
				else
					RemoveHint(dict, kLastWriteNonProject);
			}	
			
		}		
		
		
		public string LastWriteTime
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kLastWriteTime);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kLastWriteTime, value);
				// Recording a write time through this setter also clears the non-project flag.
				LastWriteNonProject = false;
			}
			
		}
		
		public string TimeStamp
		{
			get
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForRead, false);
				if(dict != null)
					return GetHintValue(dict, kTimeStamp);
				else
					return string.Empty;
			}
			set
			{
				DBDictionary dict = GetProjectDict(OpenMode.ForWrite, true);
				SetHintValue(dict, kTimeStamp, value);
			}
			
		}
		
		/// <summary>
		/// Clears the project link entries but keeps FileType and UnitType, unlike
		/// RemoveProjectHints. Returns false when there is no project dictionary, and in that case
		/// nothing is created.
		/// </summary>
		public virtual bool UpdateHint_OnDrawingRemovedFromProject()
		{
			DBDictionary dict = GetProjectDict(OpenMode.ForWrite, false);
			if(dict != null)
			{
				RemoveHint(dict, kFileGuid);
				RemoveHint(dict, kFilePath);
				RemoveHint(dict, kProjectXml);
				RemoveHint(dict, kPlantProjectXml);
				RemoveHint(dict, kTimeStamp);
				RemoveHint(dict, kLastWriteTime);
				RemoveHint(dict, kLastWriteNonProject);
			}
			return (dict != null);
		}

		/// <summary>
		/// Clears all nine project entries, including FileType and UnitType. The version entry in
		/// the root dictionary is not touched.
		/// </summary>
		public virtual bool RemoveProjectHints()
		{
			DBDictionary dict = GetProjectDict(OpenMode.ForWrite, false);
			if(dict != null)
			{
				RemoveHint(dict, kFileGuid);
				RemoveHint(dict, kFilePath);
				RemoveHint(dict, kProjectXml);
				RemoveHint(dict, kPlantProjectXml);
				RemoveHint(dict, kFileType);
				RemoveHint(dict, kTimeStamp);
				RemoveHint(dict, kUnitType);
				RemoveHint(dict, kLastWriteTime);
				RemoveHint(dict, kLastWriteNonProject);
			}

			return (dict != null);
		}
		
		/// <summary>
		/// Opens the named objects dictionary for read and upgrades it to write only when the root
		/// must be created. Returns null when the root is absent and createIfNotFound is false. An
		/// existing root is opened in the requested mode.
		/// </summary>
		protected DBDictionary GetRootDict(OpenMode mode, bool createIfNotFound)
		{
			DBDictionary nod = (DBDictionary)m_tr.GetObject(m_db.NamedObjectsDictionaryId, OpenMode.ForRead);

			DBDictionary PnPDict = null;
			if(false == nod.Contains(kRootDictName))
			{
				if(createIfNotFound)
				{
					nod.UpgradeOpen();
					PnPDict = new DBDictionary();
					nod.SetAt(kRootDictName, PnPDict);
					// A new DBObject must be registered with the transaction after it is added to
					// its owner, so that it is committed or rolled back with the transaction.
					m_tr.AddNewlyCreatedDBObject(PnPDict, true);
				}
			}
			else
			{
				ObjectId objId = nod.GetAt(kRootDictName);
				PnPDict = (DBDictionary) m_tr.GetObject(objId, mode);
			}
			return PnPDict;
		}

		/// <summary>
		/// Opens the root only for read and upgrades it just before adding the project dictionary.
		/// With createIfNotFound true, the root is created first, so rootdict is not null past the
		/// early return.
		/// </summary>
		protected DBDictionary GetProjectDict(OpenMode mode, bool createIfNotFound)
		{
			DBDictionary rootdict = GetRootDict(OpenMode.ForRead, createIfNotFound);
			if(rootdict == null && !createIfNotFound)
				return null;

			DBDictionary prjdict = null;
			if(false == rootdict.Contains(kPrjMgrDictName))
			{
				if(createIfNotFound)
				{
					// A newly created root is already write-enabled, so the upgrade is needed only
					// for a root that existed and was opened for read.
					if(rootdict.IsWriteEnabled == false)
						rootdict.UpgradeOpen();

					prjdict = new DBDictionary();
					rootdict.SetAt(kPrjMgrDictName, prjdict);
					m_tr.AddNewlyCreatedDBObject(prjdict, true);
				}
			}
			else
			{
				ObjectId objId = rootdict.GetAt(kPrjMgrDictName);
				prjdict = (DBDictionary) m_tr.GetObject(objId, mode);
			}
			return prjdict;
		}

		/// <summary>
		/// Returns the first value in the Xrecord's data converted to text, or an empty string when
		/// the key is absent. The dictionary may be open for read only.
		/// </summary>
		protected string GetHintValue(DBDictionary dict, string key)
		{
			string HintValue = string.Empty;

			if(dict.Contains(key))
			{
				ObjectId objId = dict.GetAt(key);
				Xrecord dbx = (Xrecord)m_tr.GetObject(objId, OpenMode.ForRead);
				ResultBuffer buf = dbx.Data;
				HintValue = (buf.AsArray())[0].Value.ToString();
			}
			return HintValue;
		}

		/// <summary>
		/// The dictionary must be open for write when the key is new, because SetAt adds to it. An
		/// existing Xrecord is reopened for write. Any previous data is replaced by a single text
		/// value.
		/// </summary>
		protected void SetHintValue(DBDictionary dict, string key, string value)
		{
			Xrecord Hint = null;
			if (dict.Contains(key) == false)
			{
				Hint = new Xrecord();
				dict.SetAt(key, Hint);
				m_tr.AddNewlyCreatedDBObject(Hint, true);
			}
			else
			{
				ObjectId id = dict.GetAt(key);
				Hint = (Xrecord) m_tr.GetObject(id, OpenMode.ForWrite);
			}

            // DxfCode.Text, used as the integer type code, makes the result buffer hold the value
            // as a text string.
            int selection = Convert.ToInt32(DxfCode.Text);
            Hint.Data = new ResultBuffer(
                new TypedValue(selection, value));
		}

		/// <summary>
		/// Keys that are absent are ignored, so calling this twice is harmless. The dictionary must
		/// be open for write when the key exists.
		/// </summary>
		protected void RemoveHint(DBDictionary dict, string key)
		{
			if(dict.Contains(key) == true)
			{
				dict.Remove(key);
			}
		}

	}

	#endregion Classes
}
