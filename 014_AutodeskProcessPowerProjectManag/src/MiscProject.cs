/*
 * A project part for miscellaneous files that switches off the base's drawing, xref and tag
 * behavior. CreateProject copies the template's project XML into the target folder and initializes
 * from that copy. It then sets the name, folders and cache file, builds the database and drawing
 * storage, and saves. HasAllProjectElements requires the ProjectName and ProjectFiles nodes.
 * Drawing lists are empty, xrefs always pass, the tag registry name is fixed and tag events are
 * ignored.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	using Autodesk.ProcessPower.Common;
	using Autodesk.ProcessPower.DataLinks;
	using Autodesk.ProcessPower.DataObjects;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;

	public class MiscProject : AbstractMiscProject
	{
		private static string[] ProjectElements = ["ProjectName", "ProjectFiles"];

		private static string TAGREGISTRYNAME = "PnPTagRegistry";

		public static MiscProject CreateProject(CreateProjectSettings settings)
		{
			string name = settings.Name;
			string description = settings.Description;
			string projectFolder = settings.ProjectFolder;
			string drawingFolder = settings.DrawingFolder;
			PnPDatabaseLink databaseLink = settings.DatabaseLink;
			// The template must be a MiscProject, or the cast throws.
			string projectXmlFile = ((MiscProject)settings.Template).ProjectXmlFile;
			string text;
			try
			{
				// The cache file is always Misc.dcf in the project folder. A leftover one is
				// deleted unless the owner's data links managers still list it.
				text = $"{projectFolder}\\{"Misc.dcf"}";
				if (File.Exists(text))
				{
					if (settings.Owner == null || !settings.Owner.DataLinksManagers.Contains(text))
						File.Delete(text);
				}
				string fileName = Path.GetFileName(projectXmlFile);
				string text2 = $"{projectFolder}\\{fileName}";
				// Overwrites any existing file with the same name in the project folder.
				File.Copy(projectXmlFile, text2, true);
				MiscProject miscProject = new MiscProject
				{
					OwnerPlantProject = settings.Owner
				};
				try
				{
					// A false result or an exception during initialization returns null before any
					// database is created.
					if (!miscProject.InitializeNewContent(text2))
						return null;
				}
				catch (Exception)
				{
					return null;
				}
				miscProject.ProjectDirectory = projectFolder;
				miscProject.ProjectDwgDirectory = drawingFolder;
				miscProject.ProjectName = name;
				miscProject.ProjectDescription = description;
				miscProject.DataCacheFile = text;
				miscProject.CreateProjectDatabase(text, databaseLink);
				miscProject.CreateDrawingsStorage();
				// Returns null if Save fails, although the database and drawing storage have
				// already been created.
				if (miscProject.Save())
					return miscProject;
			}
			catch (Exception)
			{
				throw;
			}
			return null;
		}

		public override bool AllXrefsAreLegal(string sFile, bool bTreatNonProjectFileAsValid) => true;

		public override bool HasAllProjectElements(XmlDocument doc)
		{
			bool flag = false;
			string[] projectElements = ProjectElements;
			foreach (string str in projectElements)
			{
				// The "//" path matches the element anywhere in the document, and the loop stops
				// at the first missing one.
				flag = doc.DocumentElement.SelectSingleNode("//" + str) != null;
				if (!flag)
					break;
			}
			return flag;
		}

		protected override void CheckInitialized()
		{
		}

		protected override bool LoadContent(bool bFullload)
		{
			// The name and description are read only after a successful full load.
			bool num = base.LoadContent(bFullload);
			if (num && bFullload)
				LoadProjectNameDescriptionV0();
			return num;
		}

		protected override bool SetProjectPropertyValueV1(ProjectProperty prop, string value) => true;

		public override List<PnPProjectDrawing> GetPnPDrawingFiles() => [];

		public override string GetTagRegistryName(string tabname, string colname) => TAGREGISTRYNAME;

		public override string TagColumnNameForTable(string tabname) => string.Empty;

		protected override void TagRegistryEventHandler(object sender, TagRegistryEventArgs e)
		{
		}
	}
}
