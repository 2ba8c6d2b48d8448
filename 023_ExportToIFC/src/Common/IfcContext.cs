/*
 * Bundles the export settings, project title, IFC schema type and user info into one object whose
 * read-only properties are set only by the constructor.
 */
using vim;
using static vim.ArgsExportIFC;
using UserInfo = vim.ArgsExportIFC.UserInfo;

namespace ExportToIFC.Common;

public class IfcContext
{
    public IfcContext(IIfcExportSettings ifcExportSettings, string projectTitle, IFCType ifcType, UserInfo userInfo)
    {
        IfcExportSettings = ifcExportSettings;
        ProjectTitle = projectTitle;
        IfcType = ifcType;
        UserInfo = userInfo;
    }

    public IIfcExportSettings IfcExportSettings { get; }
    public string ProjectTitle { get; }
    public UserInfo UserInfo { get; }
    public IFCType IfcType { get; }
}
