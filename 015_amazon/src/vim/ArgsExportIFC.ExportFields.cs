// Written from its one caller, RevisionControl.CallbacksIfcExportStats's ExportToIFC, which fills these besides
// project_path. The message (033's ArgsExportIFC.cs, fields 1 to 10) does not carry them: they are
// not serialized, so the exporter helper sees only project_path and the other message fields.
namespace vim
{
	public partial class ArgsExportIFC
	{
		public string ifc_file_path { get; set; }
		public string evvirel_data_path { get; set; }
		public string ifc_import_map_file_path { get; set; }
		public string project_id { get; set; }
		public bool? ignore_mesh_with_self_intersections { get; set; }
		public bool? ignore_mesh_with_inversed_faces { get; set; }
	}
}
