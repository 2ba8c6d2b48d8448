// Written for the build: vimexp.ImportTypes, the file formats the importers publish, as
// ImportTypesConverter, PublishOptions and PublishOptionsSerializer use them. None (0) is what
// ImportTypesConverter.GetImportType gives for an extension no importer reads.
namespace vimexp
{
    public enum ImportTypes
    {
        None = 0,
        ImportIFC,
        ImportFBX,
        ImportOBJ,
        ImportRVM,
        ImportGLTF,
        Import12DXML,
        ImportReCap,
        ImportFaroLas,
        PointCloudModel, NONE = None, IFC = ImportIFC, // the names 034's import editor uses
    }
}
