/*
 * Turns a 12d XML file into project scene data. Parse loads the document, and Init opens a
 * project, creates one scene part and stores it in static state; each model element is then
 * exported in turn with a progress step. Close finishes the scene part and then the project and
 * merges the two results. The scene, namespace manager and lines mode are static and shared, so
 * one export runs at a time, in the order constructor, Parse, Close.
 */
using System.IO;
using System.Xml;
using amazon.lib;
using vim;
using vimexp;
using static ralveto.Utils;
using System;
using System.Collections.Generic;
using Evvirel;
using PellaTia;

namespace Import12d;

internal class Export
{
	private vim.ExportArgs exportArgs;
	private Project project;
	XmlDocument m_xDoc;
	/// <summary>
	/// The root's default namespace must begin with one of these two prefixes.
	/// </summary>
	const string schema12d1 = "http://www.12d.com/";
	const string schema12d2 = "https://www.12d.com/";

	public ProgressBar exportProgress;

	public static bool ExportLines;
	/// <summary>
	/// Taken from the export parameters in Init, with the default value when it is unset.
	/// </summary>
	public static LinesExportMode LinesExportMode;

	public static Scene GetScene() => CurrentScenePart;
	static Scene CurrentScenePart { get; set; }

	/// <summary>
	/// Built in Init from the namespaces declared on the first element, for XPath lookups
	/// elsewhere.
	/// </summary>
	public static System.Xml.XmlNamespaceManager ns { get; private set; }

	public bool Parse(string file_path)
	{
		// With a null resolver, no external resources named in the file are fetched while loading.
		var xDoc = new XmlDocument() { XmlResolver = null };
		xDoc.Load(file_path);
		m_xDoc = xDoc;
		// Init runs before the namespace check, so a project and scene part exist even when Parse
		// returns false, and Close is still what finishes them.
		Init(file_path);

		XmlElement root = xDoc.DocumentElement;
		// check namespace and version
		var schema = root?.GetNamespaceOfPrefix("");
		if (schema == null) return false; // not 12D projcet
		if (!schema.StartsWith(schema12d1) && !schema.StartsWith(schema12d2))
		{
			Log.Write("The file does not belong to namespace http://www.12d.com. Abort.");
			return false;
		}

		var nodeList = root.GetElementsByTagName("model");
		// Counts every element named model at any depth, so the progress bar has one step for each
		// model exported.
		this.exportProgress.Maximum = nodeList.Count;
		foreach (XmlNode child in nodeList)
		{
			CurrentScenePart.Export12DModel(child);
			this.exportProgress.PerformStep("");
		}

		return true;
	}

	System.Xml.XmlNamespaceManager GetNameSpaceManager(XmlDocument xDoc)
	{
		var nsmgr = new System.Xml.XmlNamespaceManager(xDoc.NameTable);
		System.Xml.XPath.XPathNavigator nav = xDoc.CreateNavigator();
		nav.MoveToFollowing(System.Xml.XPath.XPathNodeType.Element);
		var attributes = nav.GetNamespacesInScope(System.Xml.XmlNamespaceScope.All);

		foreach (var a in attributes)
		{
			// A default namespace has an empty prefix, which XPath cannot use, so it is added
			// under the prefix xml12d.
			nsmgr.AddNamespace(string.IsNullOrWhiteSpace(a.Key) ? "xml12d" : a.Key, a.Value);
		}
		return nsmgr;
	}

	public Export(vim.ExportArgs export_args, Evvirel.ProgressBar _pb)
	{
		exportArgs = export_args;
		exportProgress = _pb;
	}

	void Init(string file_path)
	{
		var context = new Project.ExportContext
		{
			AuthoringToolName = "12D Import",
			CadModelFilePath = file_path,
			CadModelName = System.IO.Path.GetFileName(file_path),
			ExportArgs = exportArgs,
		};

		LinesExportMode = exportArgs.export_params.LinesExportMode.GetValueOrDefault();
		ns = GetNameSpaceManager(m_xDoc);
		project = Project.OpenProject(
		context,
		Import12dEntityExport.Create,
		null);
		// The design id is a hash of the file name alone, so files with the same name in different
		// folders get the same id.
		var currDesignID = Hash.Long(context.CadModelName, 0UL).ToString();

		var CurrEntityExportProvider = Import12dEntityExport.CreateModelAttributesExporter(file_path, exportArgs.export_params, m_xDoc);
		// The parent is the node of any scene part left from an earlier export, or null on the
		// first.
		var ss = project.CreateScenePart(
			currDesignID,
			context.CadModelFilePath,
			CurrentScenePart?.Node,
			Transform_d.CreateIdentity(),
			context.CadModelName,
			null,
			CurrEntityExportProvider
			);

		var _12dUnitInfo = new Imp12dUnitInfo(m_xDoc);

		CurrentScenePart = new Scene(ss, _12dUnitInfo);

		// Only the identity Origin positioning is stored; the scale is passed in but not used to
		// build it.
		project.nodesEntities.SavePositioningsToDb(GetAvailablePositionings(_12dUnitInfo.Scale));
		project.nodesEntities.DoneEntity();
	}

	public IEnumerable<Positioning> GetAvailablePositionings(double scale)
	{
		var l = new List<Positioning>();
		var origin = new Positioning { Name = "Origin", Transform = Transform_d.CreateIdentity() };
		l.Add(origin);

		return l;
	}

	public ResultInfo Close()
	{
		// A cancelled progress bar sends Close down the cleanup path, as if an exception had
		// occurred.
		bool exception = exportProgress.isCanceled;

		using (new LogStopwatch(exception ? "Project.Cleanup" : "Project.Close", null, true, true))
		{
			var result = ResultInfo.UnexpectedError;
			if (CurrentScenePart == null)
			{
				// Without a scene part there is nothing to close, and the project is not closed
				// either.
				return result;
			}
			result = ResultInfo.Ok;

			CurrentScenePart.Done();

			try
			{
				if (CurrentScenePart.Close(exception).IsOk)
				{
					result = ResultInfo.Ok;
				}
				else
				{
					result = ResultInfo.UnexpectedError;
				}
			}
			catch (Exception ex)
			{
				result = new ResultInfo(Result.InternalError, ex.Message);
				// A throwing close is handled like a failed one, and the project close below still
				// runs.
				exception = true;
			}

			project.OnProgress += exportProgress.updateCommitSceneMsg;
			exportProgress.SetInfo(PellaTia.Resources.CommittingScenes, true);


			ResultInfo projectResult = project.Close(null);
			// A failure from the scene part wins; the project's result is used only when the scene
			// part succeeded.
			if (result.IsOk && !projectResult.IsOk)
				result = projectResult;

			// The handler is removed again, so it does not stay attached to the project's progress
			// event.
			project.OnProgress -= exportProgress.updateCommitSceneMsg;
			return result;
		}
	}

	public void CreateViewPoint()
	{

	}
}
