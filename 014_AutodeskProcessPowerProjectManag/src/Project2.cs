/*
 * Declares audit-related types: the audit event handler delegate, a compression result code,
 * per-drawing audit statuses, audited object kinds and audit progress states.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.ProjectManager.Acquisition;
using Autodesk.ProcessPower.ProjectManager.Schema;
using System;
using System.Data.Common;
using System.Runtime.ConstrainedExecution;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Autodesk.ProcessPower.ProjectManager
{
    public delegate void PnPProjectAuditionEventHandler(Object sender, PnPProjectAuditionEventArgs e);

    public enum CompressAuditError
    {
        eOk = 0,
        eCannotOpenInExclusiveMode,
        eCompressionFailed,
    }

    public enum DrawingAuditStatus
    {
        eDrawingIsValid = 0,
        eDrawingNotFound,
        eDrawingNotConsistent,
        eDrawingNotFoundInProjectXml,
        eDrawingInvalidParent,
        eDrawingCheckedOutByOther,
        eDrawingCheckOutFailed,
    }

    /// <summary>
    /// Starts at 1, so 0 names no object type.
    /// </summary>
    public enum PnPAuditObjectType
    {
        eDrawing = 1,
        eTagRegistry = 2,
        eAcquisition = 3,
        eProjectDrawing = 4,
        eTag = 5,
        eCustom = 6,
        eLinks = 7,
    }

    /// <summary>
    /// None is -1, so default(PnPAuditState) is Processing (0), not None; an uninitialized field
    /// reads as Processing.
    /// </summary>
    public enum PnPAuditState
    {
        None = -1,
        Processing = 0,
        FixedErrors = 1,
        NoErrors = 2,
        Failed = 3,
    }
    
}
