// Written for the build: ralveto.db.IfcAttrib, how a scene's IFC GUIDs are stored, as the numbers
// of the scene nodes' ifcEnumAttrib / ifcEnumFormat (vim.VimedTreeNode.IfcGuidAttribs and
// IfcGuidFormat): Type.Guid when the authoring-tool id column holds the IFC GUID, Format.SchemaGUID
// when that GUID is written as a standard GUID rather than the 22-character IFC form.
namespace ralveto.db
{
    public static class IfcAttrib
    {
        public enum Type
        {
            Default = 0,
            Guid = 1,
        }

        public enum Format
        {
            Default = 0,
            SchemaGUID = 1,
        }
    }
}
