// Written from its caller (RhinoScene.ExportHierarhyObjects): how exporting one object ended.
namespace Evvirel
{
	enum RetFlags
	{
		Ok = 0,
		/// <summary>The user cancelled the export; the caller stops exporting.</summary>
		Cancelled = 1,
	}
}
