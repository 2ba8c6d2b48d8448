// Pieces of the Inventor add-in whose source is missing, written from their callers.
using vim.SearchProto;

namespace Evvirel
{
    /// <summary>Which Inventor axis points up (see InventorUnitAndCsInfo.GetCoordinateSystem).</summary>
    public enum INV_CoordSystem { Z_UP, Y_UP }

    /// <summary>The names the camera and switchback code compare InvCoordinateSystem with.</summary>
    public static class InventorCoordinateSystem
    {
        public const INV_CoordSystem Z_Up = INV_CoordSystem.Z_UP;
        public const INV_CoordSystem Y_Up = INV_CoordSystem.Y_UP;
    }

    /// <summary>
    /// Sheets are exported as PDF under the "Sheet" category.
    /// </summary>
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project prj) : base(prj) { }

        public override string SheetCategoryName { get { return "Sheet"; } }
        public override string SheetExt { get { return ".pdf"; } protected set { } }
    }

    /// <summary>The switchback link being answered and the file (without extension) of the active document.</summary>
    public readonly struct SwitchbackLinkData
    {
        public SwitchbackLinkData(vim.SwitchbackLink link, string fileName)
        {
            Link = link;
            FileName = fileName;
        }
        public vim.SwitchbackLink Link { get; }
        public string FileName { get; }
    }
}

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }

    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}

namespace Evvirel
{
    using System;
    using System.Collections.Generic;
    using SharedGui.Cads.Sheets.Infrastructure;
    using SharedGui.Cads.Sheets.Components;
    using vimexp;

    /// <summary>Transform helpers Scene and SheetsInv call.</summary>
    static class Utils
    {
        /// <summary>Inventor's 4x4 matrix (columns are the axes, the 4th the origin) as a Transform_d.</summary>
        public static vim.Transform_d ConvertTransformToEvvirel(Inventor.Matrix m)
        {
            return new vim.Transform_d
            {
                BasisX = new vim.Vector3d { x = m.get_Cell(1, 1), y = m.get_Cell(2, 1), z = m.get_Cell(3, 1) },
                BasisY = new vim.Vector3d { x = m.get_Cell(1, 2), y = m.get_Cell(2, 2), z = m.get_Cell(3, 2) },
                BasisZ = new vim.Vector3d { x = m.get_Cell(1, 3), y = m.get_Cell(2, 3), z = m.get_Cell(3, 3) },
                Orig = new vim.Vector3d { x = m.get_Cell(1, 4), y = m.get_Cell(2, 4), z = m.get_Cell(3, 4) },
            };
        }

        /// <summary>
        /// Placement of the part the drawing view shows, found among the occurrences of the active
        /// assembly by the part's file; null when the view shows the document itself.
        /// </summary>
        public static Inventor.Matrix GetPartTransform(string fullFileName)
        {
            if (!(Export.m_appSite?.Application?.ActiveDocument is Inventor.AssemblyDocument asm))
                return null;
            foreach (Inventor.ComponentOccurrence co in asm.ComponentDefinition.Occurrences)
            {
                if (co.Definition?.Document is Inventor.Document d && string.Equals(d.FullFileName, fullFileName, StringComparison.OrdinalIgnoreCase))
                    return co.Transformation;
            }
            return null;
        }

        /// <summary>StoreEvvirelParams that may skip an item stored before.</summary>
        public static void StoreEvvirelParams(this EntityStorage storage, int itemId, ralveto.db.HierarchyNodeType? nodeType, string authoringToolId, vim.EntityPath path, bool ignoreIfAlreadyStored)
        {
            try
            {
                storage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);
            }
            catch (ArgumentException) when (ignoreIfAlreadyStored)
            {
            }
        }
    }

    /// <summary>The sheet tree for the sheets window; the stored selection is the sheet strings.</summary>
    public class SheetsProvider : BaseSheetsProvider
    {
        public SheetsProvider(SheetContainer sheetContainer, vim.ExportParams exportParams, vim.HostApp.Id hostId) : base(sheetContainer, exportParams, hostId)
        {
            InitTreeSelection(exportParams);
        }

        protected override List<string> GetPrevSelected(vim.ExportParams exportParams)
        {
            return exportParams.string_sheets != null ? new List<string>(exportParams.string_sheets) : new List<string>();
        }
    }

    /// <summary>The active Inventor camera as the home viewpoint, the issue camera and the preview.</summary>
    static class ViewPoint
    {
        /// <summary>Inventor point (cm, Z or Y up) to the exported frame (unit scale, Y up), as SetCamera maps back.</summary>
        static vim.Vector3d ToEvvirel(Inventor.Point p, InventorUnitAndCsInfo unitInfo)
        {
            double s = unitInfo.Scale;
            return unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up
                ? new vim.Vector3d { x = -p.X / s, y = p.Y / s, z = p.Z / s }
                : new vim.Vector3d { x = -p.X / s, y = p.Z / s, z = -p.Y / s };
        }

        static vim.Vector3 ToEvvirelDir(double x, double y, double z, InventorUnitAndCsInfo unitInfo)
        {
            double l = Math.Sqrt(x * x + y * y + z * z); if (l == 0) l = 1;
            x /= l; y /= l; z /= l;
            return unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up
                ? new vim.Vector3 { x = (float)-x, y = (float)y, z = (float)z }
                : new vim.Vector3 { x = (float)-x, y = (float)z, z = (float)-y };
        }

        /// <summary>Adds a "Home view" viewpoint of the active camera and makes it the home view.</summary>
        public static void CreateViewPoint(VSHEETS sheets, Inventor.ApplicationAddInSite appSite)
        {
            try
            {
                var camera = appSite.Application.ActiveView?.Camera;
                if (camera == null) return;
                var unitInfo = InventorUnitAndCsInfo.Create(appSite);
                var eye = ToEvvirel(camera.Eye, unitInfo);
                var cam = new vim.CameraTransform5
                {
                    position = eye,
                    forward = ToEvvirelDir(camera.Target.X - camera.Eye.X, camera.Target.Y - camera.Eye.Y, camera.Target.Z - camera.Eye.Z, unitInfo),
                    up = ToEvvirelDir(camera.UpVector.X, camera.UpVector.Y, camera.UpVector.Z, unitInfo),
                    fov = 45.0f,
                };
                var home = new vim.SViewPoint5Import { guid = @"Home view", name = @"Home view", camera = cam, sections = new List<vim.SPlane5>() };
                sheets.Viewpoints5.homeGuid = home.guid;
                sheets.Add(home);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("CreateViewPoint", ex);
            }
        }

        /// <summary>Puts the active camera into the issue request and a picture of the active view as its snapshot; false without a view.</summary>
        public static bool CreateCameraAndScreenshot(vim.Switchback.ToIssue_Request result, InventorUnitAndCsInfo unitInfo)
        {
            var view = InventorPlugin.Instance.m_appSite.Application.ActiveView;
            if (view?.Camera == null) return false;
            var c = view.Camera;
            result.Camera = new vim.Switchback.CameraSwitchback
            {
                Position = ToEvvirel(c.Eye, unitInfo),
                Forward = ToEvvirelDir(c.Target.X - c.Eye.X, c.Target.Y - c.Eye.Y, c.Target.Z - c.Eye.Z, unitInfo),
                Up = ToEvvirelDir(c.UpVector.X, c.UpVector.Y, c.UpVector.Z, unitInfo),
                FieldOfView = 45.0f,
                Type = c.Perspective ? vim.CameraTransform5.CameraType.Perspective : vim.CameraTransform5.CameraType.Orthogonal,
                ViewToWorldScale = (float)(c.Eye.DistanceTo(c.Target) / unitInfo.Scale),
                HasTarget = true,
                Target = ToEvvirel(c.Target, unitInfo),
            };
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), result.Guid + ".png");
            view.SaveAsBitmap(file, view.Width, view.Height);
            result.Snapshot = new vim.SMarker.Snapshot { filename = file };
            return true;
        }

        /// <summary>A picture of the active view handed to the hub as the model's preview.</summary>
        public static void CreatePreviewPicture(Inventor.ApplicationAddInSite appSite)
        {
            try
            {
                var view = appSite.Application.ActiveView;
                if (view == null) return;
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "inventor_preview.png");
                view.SaveAsBitmap(file, view.Width, view.Height);
                ((DorviLin.AppCadMasterClient)DorviLin.ServiceClient.Singleton.appMaster).CmdRequestPreview(file);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("CreatePreviewPicture", ex);
            }
        }
    }
}
