/*
 * Declares enums and one factory interface shared by project settings, including acquisition
 * flags, categories, conflict kinds, drawing-to-project match results, units, report error states,
 * validation stages and prompt types. PicklistProvider creates PnPPicklist instances.
 */
using System;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Flags: bits combine, so NoOrMultipleSource 12 is NoSource 4 | MultipleSource 8, and (status
    /// &amp; NoOrMultipleSource) != 0 catches either; NotAcquisitionProperty is 0, so HasFlag on it
    /// is always true.
    /// </summary>
    [Flags]
    public enum AcquisitionStatus
    {
        NotAcquisitionProperty = 0,
        Acquiring = 1,
        Overidden = 2,
        NoSource = 4,
        MultipleSource = 8,
        NotOverridable = 16,
        NoOrMultipleSource = 12,
    }

    public enum CategoryType
    {
        eProject = 0,
        eDrawing,
        ePickList,
        eProjectVariable,
    }

    public enum ConflictCategory
    {
        Unknown = 0,
        Table,
        Picklist,
        PicklistItem,
        Autogen,
        FileFormat,
        ProjectCategory,
        DrawingCategory,
        ProjectVariable,
        TagFormat,
        GraphicalStyle,
        AnnotationStyle,
        Block,
        Connector,
        PainterStyle,
        ColorStyle3D,
        Report,
        ImportExport,
        Equipment,
        File,
        AcqRule,
        AcqTrigger,
        Spec,
        GeneralSetting,
        ColorSetting,
        ColorTable,
        Color,
        DataView,
        DataViewProperty,
        DataViewLevel,
    }

    public enum ConflictType
    {
        Add = 0,
        Modify,
        Remove,
        NoChange,
        Fatal,
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [System.ComponentModel.Browsable(false)]
    public enum DwgProject
    {
        eOk = 0,
        eNoDocument,
        eNoProject,
        eFailedToLoadProject,
        eDwgNotSaved,
        eDwgNotInProject,
        eDwgInOtherProject,
        eDwgGUIDMatch,
        eDwgPathMatch,
        eDwgNoMatch,
    }

    public enum FileNameFormatNameType
    {
        None = 0,
        String,
        Numeric,
        SelectionList,
    }

    public enum OffSpecCheckingStatus
    {
        Disabled = 0,
        On,
        Off,
    }

    public interface PicklistProvider
    {
        PnPPicklist CreateInstance(string type, string name, string disp, bool bReadOnly, int rowid);
    }

    public enum PipeSpecsOperation
    {
        Created = 0,
        Removed,
        Copyed,
        Renamed,
        None,
    }

    /// <summary>
    /// Folder is 0, so a default item type reads as Folder.
    /// </summary>
    public enum PnPProjectItemType
    {
        Folder = 0,
        DwgFile,
        MiscFile,
        SpecFile,
    }

    public enum PnPTargetObject
    {
        Related = 0,
        Self,
        Rule,
        Nothing,
    }

    public enum PnPTriggerAction
    {
        Update = 0,
        New,
        Delete,
    }

    public enum ProjectDataViewScope
    {
        Drawing = 0,
        Project,
    }

    public enum ProjectUnitsType
    {
        eUnknown = 0,
        eImperial,
        eMetric,
        eMixedMetric,
    }

    /// <summary>
    /// Values run from 1 to 15 in order, ending with eAllEntities at 15, so they are separate codes
    /// that do not combine as bits; 0 has no name.
    /// </summary>
    public enum ReportErrorState
    {
        eSizeMismatch = 1,
        eApparentConnection,
        eFlowDirectionConflict,
        eOrphanedAnnotation,
        eSpecMismatch,
        eUnresolvedOffPageArrow,
        eNonTerminatingLine,
        eFlippedReducer,
        eNonReducingReducer,
        eCircle,
        ePolyline,
        eBlock,
        eAnnotation,
        eLine,
        eAllEntities,
    }

    /// <summary>
    /// Values are powers of two from 1 to 16, so they can be OR-ed together, but without Flags
    /// ToString prints a combination such as 3 as the bare number.
    /// </summary>
    public enum ValidationState
    {
        eArchiveProject = 1,
        eReport = 2,
        eRefreshProject = 4,
        eLoadProject = 8,
        ePlotPublish = 16,
    }

    /// <summary>
    /// No member is 0, so default(WorkHistoryPromptType) matches none of them; eUnknown is -1.
    /// </summary>
    public enum WorkHistoryPromptType
    {
        eUnknown = -1,
        eFileOpen = 1,
        eFileClose = 2,
        eNoAutoPrompt = 3,
    }
}
