/*
 * Declares what one model in a project exposes: its tree node, file name, coordinate system,
 * placement (scene center, rotation, translation, scale) and host app, plus methods that load it
 * from a CAD part, read its hierarchy objects as an enumerable with progress, and list its levels
 * and grids.
 */
using vim;
using ralveto.ProjectExtensions.CadParts;
using ralveto.Utility;

namespace ralveto.ProjectExtensions.Models;

using System.Collections.Generic;

using static ralveto.Project.Props5;

using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Hierarchy;

public interface IModel
{
	VimedTreeNode Node { get; }

	CoordinatesSystem CoordinatesSystem { get; }
	string FileName { get; }
	
	Vector3d SceneCenter { get; }
	Matrix4 Rotation { get; }
	Vector3d Translation { get; }
	
	ModelScale ModelScale { get; }

	List<AttribValue> GetModelProperties();
	string            GetPropsPath();
	HostApp.Id        GetHostAppId();
	int                       GetHierarchyObjectsCount();
	IEnumerable<IObject> ReadObjects(bool exportHierarchy, ProgressWrapper progress);
	Dictionary<string, LevelDef> GetLevelsWithGrids(out List<List<GridDef>> grids);
	
	void LoadFromCadPart(ProgressWrapper progress);
	void GenerateUniqueFilename(Project project, HashSet<string> uniqueNamesSet);
	
	CadPart GetCadPart();
}
