/*
 * Keeps a named collection of import/export maps in step with the project's XML document, where
 * each map is an ImportExportSettingFile element under /Project/ImportExportSettingsFiles holding
 * a name attribute and a file path. Adding a map first registers it in the project XML, then adds
 * it to the collection and writes the map's own XML file into the project's import/export settings
 * directory. Removing drops the XML entry before the collection entry. Refresh rebuilds the
 * collection by resolving each listed file and loading a map from it. The whole collection can
 * also be serialized to and from XML with XmlSerializer.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// Provides structure for a collection of ImportExportMaps.
	/// </summary>
	[Serializable]
	public class PnPImportExportMapCollection : PnPGenericNamedCollection<PnPMap>
	{
		/// <summary>
		/// Project whose XML lists the map files; it stays null when the object is built through
		/// the parameterless constructor, so the project-XML methods need the constructor that
		/// takes a project.
		/// </summary>
		private Project m_project;

		public PnPImportExportMapCollection(Project prj)
		{
			m_project = prj;
		}

		// Required for serialization
		public PnPImportExportMapCollection()
		{
		}

		public override void Add(PnPMap item)
		{
			// Registration in the project XML is the gate: if the project is not loaded, or a
			// setting of the same name exists (case-insensitive), the map is not added and nothing
			// is reported.
			if(AddSettingToProjectXml(item.Name, item.XmlFileName))
			{
				base.Add(item);

				// Export changes to xml file
				try
				{
					// The path is joined with a single backslash, the same formula
					// AddSettingToProjectXml stores, so the registered path and the written file
					// point to the same place.
					String mapFile = m_project.ImportExportSettingsDirectory + "\\" + item.XmlFileName;
					item.ToXmlFile(mapFile);
				}
				catch (System.SystemException)
				{
					// If the map file cannot be written, the overridden Remove rolls the map back
					// out of both the project XML and the collection; only SystemException and its
					// subclasses are caught.
					Remove(item);
				}

			}
		}

        public override bool Remove(string name)
        {
            // The XML removal result is ignored, so the collection entry is still removed when no
            // XML entry matched; both Remove overloads follow this order.
            RemoveSettingFromProjectXml(name);
            return (base.Remove(name));
        }

		public override bool Remove(PnPMap item)
		{
			RemoveSettingFromProjectXml(item.Name);
			return(base.Remove(item));
		}

		public override void Refresh()
		{
			// The base refresh runs first, then each name listed in the project XML is loaded and
			// added only if the collection holds no map with that name.
			base.Refresh();

			// Iterate through project file settings
			StringCollection mapCol = GetSettingsFromProjectXml();
			foreach(String mapName in mapCol)
			{
				// Each entry is tried on its own, so a missing or unreadable map file skips only
				// that entry and the remaining names are still loaded.
				try
				{
					// If it is not already in collection, add it
					PnPMap map = PnPMap.FromXmlFile(GetResolvedSettingFromProjectXml(mapName));
					if(!Contains(map.Name))
					{
						base.Add(map);
					}
				}
				catch (System.SystemException)
				{
				}

			}
		}

		//////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Exports the object to a named xml file.
		/// </summary>
		/// <param name="filename">Name of the output file.</param>
		public void ToXmlFile(string filename) 
		{
			// Opens the named file for writing, replacing any existing content, and serializes the
			// whole collection through ToXmlStreamWriter.
			StreamWriter w = new StreamWriter(filename);

			ToXmlStreamWriter(w);

			w.Close();
		}

		/// <summary>
		/// Exports the object to a stream.
		/// </summary>
		/// <param name="stream"></param>
		public void ToXmlStream(Stream stream)
		{
			// The writer is not closed here, so the caller's stream stays open and remains the
			// caller's to close.
			StreamWriter w = new StreamWriter(stream);

			ToXmlStreamWriter(w);
		}


		/// <summary>
		/// Exports the object to a stream writer.
		/// </summary>
		/// <param name="writer"></param>
		public void ToXmlStreamWriter(StreamWriter writer) 
		{
			// m_project is private and is not part of the serialized form, so a collection read
			// back through FromXmlStreamReader has no project attached and cannot use the
			// project-XML methods.
			XmlSerializer s = new XmlSerializer(typeof(PnPImportExportMapCollection));
			s.Serialize(writer, this);
		}

		/// <summary>
		/// Imports the object from xml file.
		/// </summary>
		/// <param name="filename">Name of the input file.</param>
		public static PnPImportExportMapCollection FromXmlFile(string filename) 
		{
			StreamReader r = new StreamReader(filename);
			PnPImportExportMapCollection c = null;

			try
			{
				c = FromXmlStreamReader(r);
			}
			catch (Exception)
			{
				// The reader is closed on both paths, and the bare throw rethrows the original
				// exception with its stack, so a malformed file does not stay open.
				r.Close();
				throw;
			}

			r.Close();
			return c;
		}

		/// <summary>
		/// Imports the object from stream.
		/// </summary>
		/// <param name="stream"></param>
		public static PnPImportExportMapCollection FromXmlStream(Stream stream)
		{
			// Closing this reader also closes the caller's stream, unlike ToXmlStream, which
			// leaves the stream open.
			StreamReader r = new StreamReader(stream);
			PnPImportExportMapCollection c = null;

			try
			{
				c = FromXmlStreamReader(r);
			}
			catch (Exception)
			{
				r.Close();
				throw;
			}

			r.Close();
			return c;
		}


		/// <summary>
		/// Imports the object from the stream reader.
		/// </summary>
		/// <param name="reader"></param>
		public static PnPImportExportMapCollection FromXmlStreamReader(StreamReader reader) 
		{
			XmlSerializer s = new XmlSerializer(typeof(PnPImportExportMapCollection));
			return (PnPImportExportMapCollection) s.Deserialize(reader);
		}

		public StringCollection GetSettingsFromProjectXml()
		{
			StringCollection result = new StringCollection();
			result.Clear();

			// An unloaded project or a missing or empty settings element yields an empty
			// collection; names come back in document order.
			if(m_project.Isloaded())
			{
				XmlNode iesSettingsNode = m_project.SelectSingleNode("/Project/ImportExportSettingsFiles");
				if(iesSettingsNode != null && iesSettingsNode.HasChildNodes)
				{
					foreach(XmlNode settingNode in iesSettingsNode.ChildNodes)
					{
						// Every child of the settings element is expected to carry a name
						// attribute.
						String name = settingNode.Attributes.GetNamedItem("name").Value;

						result.Add(name);
					}
				}
			}

			return result;
		}

		public String GetResolvedSettingFromProjectXml(String name)
		{
			XmlNode settingNode = GetSettingNodeInProjectXml(name);
			if(settingNode != null)
			{
				// Resolve against the project folder first, then against the application install folder
				string resolvedFile = FileHelper.ResolveFileName(Path.GetDirectoryName(m_project.ProjectXmlFile), settingNode);
				// The install-folder fallback runs only when the project-relative result does not
				// exist; a failed registry read is ignored and the missing project-relative path
				// is returned. Null is returned only when no setting of that name exists.
				if (!File.Exists(resolvedFile))
				{
					try
					{
						resolvedFile = FileHelper.ResolveFileName(RegUtils.GetHKLMAcadRegKeyValueString(null, "AcadLocation"), settingNode);
					} catch (Exception)
					{
					}
				}
				return resolvedFile;
			}
			return null;
		}

		public bool AddSettingToProjectXml(String name, String fileName)
		{
			// Returns false with no change when the project is not loaded or the name already
			// exists; otherwise it creates the settings container under the document element if
			// needed and appends a new entry. The document is changed in memory only; nothing here
			// saves the project file.
			if(!m_project.Isloaded())
				return (false);

			// If node already exists, return false
			if(GetSettingNodeInProjectXml(name) != null)
				return (false);

			XmlNode iesSettingsNode = m_project.SelectSingleNode("/Project/ImportExportSettingsFiles");
			if(iesSettingsNode == null)
			{
				iesSettingsNode = m_project.CreateElement("ImportExportSettingsFiles");
				m_project.DocumentElement.AppendChild(iesSettingsNode);
			}

			XmlNode newChild = m_project.CreateElement("ImportExportSettingFile");

			XmlAttribute att;

			// Name
			att = m_project.CreateAttribute("name");
			att.Value = name;
			newChild.Attributes.Append(att);

			// File
			String prjDir = Path.GetDirectoryName(m_project.ProjectXmlFile);
			// The map path is built as in Add and handed to FileHelper.SetPathInXmlnode with the
			// project folder prjDir, the same folder GetResolvedSettingFromProjectXml resolves
			// against first.
			String mapFile = m_project.ImportExportSettingsDirectory + "\\" + fileName;
			FileHelper.SetPathInXmlnode(m_project, prjDir, ref newChild, mapFile);

			iesSettingsNode.AppendChild(newChild);

			return (true);
		}

		public bool RemoveSettingFromProjectXml(String name)
		{
			XmlNode settingNode = GetSettingNodeInProjectXml(name);
			if(settingNode != null)
			{
				// Only the first matching entry is removed; false means the project is not loaded
				// or no name matched.
				settingNode.ParentNode.RemoveChild(settingNode);
				return (true);
			}

			return (false);
		}

		private XmlNode GetSettingNodeInProjectXml(String name)
		{
			if(m_project.Isloaded())
			{
				XmlNode iesSettingsNode = m_project.SelectSingleNode("/Project/ImportExportSettingsFiles");
				if(iesSettingsNode != null && iesSettingsNode.HasChildNodes)
				{
					foreach(XmlNode settingNode in iesSettingsNode.ChildNodes)
					{
						String settingName = settingNode.Attributes.GetNamedItem("name").Value;
						// Names compare case-insensitively, so "Map1" and "MAP1" are the same
						// setting, and the first match in document order wins.
						if(String.Compare(name, settingName, true) == 0)
						{
							return (settingNode);
						}
					}
				}
			}
			return (null);
		}

	}
}
