using Inventor;
using Microsoft.VisualBasic;
using DorviLin;
using Evvirel.LIILS;
using Evvirel.LIILS.INVENTOR;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vim.SearchProto;
using vim.Switchback;
using static DorviLin.SLog;
using VisualOperation = vim.SearchProto.VisualOperation;
using Condition = vim.SearchProto.Condition;
using SearchSelectionStorageSlot = vim.SearchProto.SelectionStorageSlot;

namespace Evvirel
{

    internal class IssueTracker
    {
        public const float DistanceToTargetThreshold = 0.1f;
        public const float DefaultViewDistance = 1000.0f;
        public const float MinFov = 10.0f;
        public const float MaxFov = 80.0f;


        public static bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, out ToIssue_Request result)
        {
            SLog.Write("CreateNewIssueRequest");
#if DEBUG
            var st = System.Diagnostics.Stopwatch.StartNew();
#endif
            result = null;
            try
            {
                var appSite = InventorPlugin.Instance.m_appSite;
                var app = appSite.Application;

                result = new vim.Switchback.ToIssue_Request
                {
                    CadHostAppId = 21,
                    Guid = Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = null,
                    VisualOperations = CreateVisualOperations(switchbackLink),
                    SwitchbackLink = switchbackLink
                };

                if (app.ActiveDocument is DrawingDocument drawingDocument)
                {
                    Sheet activeSheet = (app.ActiveDocument as DrawingDocument)?.ActiveSheet;
                    if (activeSheet != null)
                    {
                        byte[] array = new byte[16];
                        activeSheet.GetReferenceKey(ref array);
                        

                        Inventor.ReferenceKeyManager referenceKeyManager = ((Document)app.ActiveDocument).ReferenceKeyManager;
                        string guidStr;
                        byte[] rawList = array;
                        guidStr = referenceKeyManager.KeyToString(ref rawList);

                        string sheetName = $"{activeSheet._DisplayName}";
                        vim.SMarker.Sheet sheet = new vim.SMarker.Sheet
                        {
                            name = ralveto.Utils.GetValidFileName(ref sheetName),
                            id = activeSheet._DisplayName.GetHashCode(),
                            guid = guidStr,
                            viewCenter = new Vector2 { x = 0.5f, y = 0.5f },
                            viewScale = 1.0f,
                            aspect = 0.8f,
                        };
                        sheet.viewMarker = sheet.viewCenter;
                        result.Sheet = sheet;                        
                    }
                }
                else
                {
                    var unitInfo = InventorUnitAndCsInfo.Create(appSite);
                    if (!ViewPoint.CreateCameraAndScreenshot(result, unitInfo))
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Write("Taking screenshot exception: {0}", e.ToString());
                return false;
            }

#if DEBUG
            st.Stop();
            Write("-----------------CreateNewIssueRequest: {0} sec", TimeSpan.FromMilliseconds(st.ElapsedMilliseconds).TotalSeconds);
#endif
            return true;
        }

        static void SearchCO_in_RectangularOccurrence(List<vim.SearchProto.SelectionStorageItemLIILS> liils, ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, ComponentOccurrence> _liilsFactory, SwitchbackLinkData pid, RectangularOccurrencePattern rp)
        {
            if (rp.OccurrencePatternElements == null)
                return;
            foreach (var rOccurrencePatternElement in rp.OccurrencePatternElements)
            {
                if (Information.TypeName(rOccurrencePatternElement) != "OccurrencePatternElement") continue;
                foreach (var component in (rOccurrencePatternElement as Inventor.OccurrencePatternElement).Components)
                {
                    if (Information.TypeName(component) != "ComponentOccurrence") continue;
                    liils.Add(_liilsFactory.From(pid, component as Inventor.ComponentOccurrence).Get());
                }
            }
        }
        static List<VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, ComponentOccurrence> liilsFactory =
                 new Evvirel.LIILS.INVENTOR.ProviderFactory();
            var selectionStorageItemsLIILS = new List<SelectionStorageItemLIILS>();
            _Document activeDocument = InventorPlugin.Instance.m_appSite.Application.ActiveDocument;
            string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(activeDocument.FullFileName);

            if (activeDocument.SelectSet.Count == 0)
                return null;

            var docInfo = new SwitchbackLinkData(switchbackLink, fileNameWithoutExtension);
            ComponentOccurrence occ = null;

            foreach (object oneObj in activeDocument.SelectSet)
            {
                string sType = Information.TypeName(oneObj);
                switch (sType)
                {
                    case "ComponentOccurrence":
                    case "ComponentOccurrenceProxy":
                        occ = oneObj as ComponentOccurrence;
                        break;
                    case "RectangularOccurrencePattern":
                        var rp = oneObj as Inventor.RectangularOccurrencePattern;
                        SearchCO_in_RectangularOccurrence(selectionStorageItemsLIILS, liilsFactory,docInfo, rp);
                        break;
                }
                if (occ != null)
                {
                    selectionStorageItemsLIILS.Add(liilsFactory.From(docInfo, occ).Get());
                }
            }
            if (selectionStorageItemsLIILS.Count == 0)
            {
                return null;
            }
            var itemsLIILS_bytes = SelectionStorageItemsLIILS.SerializeToBytes(new SelectionStorageItemsLIILS
            {
                items = selectionStorageItemsLIILS  // can be more than 1
            });

            return new List<VisualOperation>
            {
                new VisualOperation
                {
                    selection = new SmartSelectionCondition
                    {
                        items = new List<Condition>
                        {
                            new Condition
                            {
                                selection_cond = new SelectionCondition
                                {
                                    operaion = 0, // in
                                    storage_slot = new SearchSelectionStorageSlot
                                    {
                                        storage_format = 2,
                                        count = selectionStorageItemsLIILS.Count,
                                        storage = itemsLIILS_bytes,
                                        storage_hash = (long)Hash.Long(itemsLIILS_bytes, 0)
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        private static void SetCamera(CameraSwitchback rCamera, InventorUnitAndCsInfo unitInfo)
        {
            double scale = unitInfo.Scale;
            TransientGeometry transientGeometry = InventorPlugin.Instance.m_appSite.Application.TransientGeometry;
            Camera camera = (InventorPlugin.Instance.m_appSite.Application.ActiveView != null && InventorPlugin.Instance.m_appSite.Application.ActiveView.Camera != null) ? InventorPlugin.Instance.m_appSite.Application.ActiveView.Camera : null;

            if (camera != null && rCamera != null)
            {
                Point point = unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up ?
                    transientGeometry.CreatePoint(-rCamera.Position.x * scale, (rCamera.Position.y) * scale, (rCamera.Position.z) * scale) :
                    transientGeometry.CreatePoint(-rCamera.Position.x * scale, -(rCamera.Position.z) * scale, (rCamera.Position.y) * scale);

                if (unitInfo.InvCoordinateSystem != InventorCoordinateSystem.Z_Up)
                {
                    transientGeometry.CreateUnitVector(-rCamera.Up.x, -rCamera.Up.z, rCamera.Up.y);
                }
                else
                {
                    transientGeometry.CreateUnitVector(-rCamera.Up.x, rCamera.Up.y, rCamera.Up.z);
                }

                camera.Eye = point;

                double viewToWorldScale = rCamera.ViewToWorldScale > 0 ? rCamera.ViewToWorldScale : DefaultViewDistance;
                Point forward = unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up ?
                    transientGeometry.CreatePoint(-rCamera.Forward.x * viewToWorldScale, (rCamera.Forward.y) * viewToWorldScale, (rCamera.Forward.z) * viewToWorldScale) :
                    transientGeometry.CreatePoint(-rCamera.Forward.x * viewToWorldScale, -(rCamera.Forward.z) * viewToWorldScale, (rCamera.Forward.y) * viewToWorldScale);

                viewToWorldScale *= scale;

                if (rCamera.HasTarget)
                {
                    Point target = unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up ?
                        transientGeometry.CreatePoint(-rCamera.Target.x * scale, (rCamera.Target.y) * scale, (rCamera.Target.z) * scale) :
                        transientGeometry.CreatePoint(-rCamera.Target.x * scale, -(rCamera.Target.z) * scale, (rCamera.Target.y) * scale);

                    double distToTarget = target.DistanceTo(point);
                    if (distToTarget > DistanceToTargetThreshold * scale)
                    {
                        viewToWorldScale = distToTarget;
                    }
                    camera.Target = target;
                }
                else
                {
                    camera.Target = transientGeometry.CreatePoint(point.X + forward.X, point.Y + forward.Y, point.Z + forward.Z);
                }

                camera.UpVector = unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up ?
                    transientGeometry.CreateUnitVector(0, 1, 0) :
                    transientGeometry.CreateUnitVector(0, 0, 1);

                camera.Perspective = (rCamera.Type == CameraTransform5.CameraType.CT_Perspective);

                camera.ApplyWithoutTransition();
            }
        }
        public static void OnShowMarker(From3d_Request request)
        {
#if DEBUG
            var st = System.Diagnostics.Stopwatch.StartNew();
#endif
            try
            {
                var appSite = InventorPlugin.Instance.m_appSite;
                var app = appSite.Application;

                if (app.ActiveDocument.FullDocumentName != InventorPlugin.previous_document_path && !string.IsNullOrEmpty(InventorPlugin.previous_document_path))
                    app.Documents.Open(InventorPlugin.previous_document_path, true);

                InventorUnitAndCsInfo unitInfo = InventorUnitAndCsInfo.Create(appSite);

                SetCamera(request.CommonArgs.Camera, unitInfo);

                ApplySelection(request.Selected);

                ApplyIsolate(request.Isolated);
            }
            catch (Exception e)
            {
                Write("Taking OnShowMarker exception: {0}", e.ToString());
            }

#if DEBUG
            st.Stop();
            Write("-----------------OnShowMarker: {0} sec", TimeSpan.FromMilliseconds(st.ElapsedMilliseconds).TotalSeconds);
#endif
        }

        private static void ApplyIsolate(List<Entity> Isolated)
        {
            var app = InventorPlugin.Instance.m_appSite.Application;

            string commandName = "AssemblyIsolateCmd";
            string commandNameUnIsolate = "AssemblyIsolateUndoCmd";

            foreach (ControlDefinition controlDef in app.CommandManager.ControlDefinitions)
            {
                if (controlDef.InternalName.Equals(commandNameUnIsolate))
                {
                    controlDef.Execute();
                    break;
                }
            }

            if (Isolated.Count > 0)
            {
                ApplySelection(Isolated);
                // Retrieve the command.
                foreach (ControlDefinition controlDef in app.CommandManager.ControlDefinitions)
                {
                    if (controlDef.InternalName.Equals(commandName))
                    {
                        // Execute the command.
                        controlDef.Execute();
                        break;
                    }
                }
            }
        }

        private static void ApplySelection(List<Entity> selected)
        {
            var app = InventorPlugin.Instance.m_appSite.Application;
            ((Document)app.ActiveDocument).SelectSet.Clear();
            foreach (Entity entity in selected)
            {
                byte[] key = new byte[16];
                object objects = null;
                object target = null;
                bool isSet = false;
                var contextKey = 0;

                if (entity.AuthoringToolId != null)
                {
                    ((Document)app.ActiveDocument).ReferenceKeyManager.StringToKey(entity.AuthoringToolId, ref key);
                    if (((Document)app.ActiveDocument).ReferenceKeyManager.CanBindKeyToObject(ref key, contextKey, out objects, out target))
                    {
                        isSet = true;
                    }
                }
                else
                {
                    foreach (var item in Enumerable.Reverse(entity.EntityPath.path))
                    {
                        key = new byte[16];
                        objects = null;
                        target = null;
                        ((Document)app.ActiveDocument).ReferenceKeyManager.StringToKey(item, ref key);
                        if (((Document)app.ActiveDocument).ReferenceKeyManager.CanBindKeyToObject(ref key, contextKey, out objects, out target))
                        {
                            isSet = true;
                            break;
                        }
                    }
                }

                if (isSet)
                {
                    ((Document)app.ActiveDocument).SelectSet.Select(objects);
                }
            }
        }

        public static void On2DRequest(From2d_Request request)
        {
            var app = InventorPlugin.Instance.m_appSite.Application;
            try
            {
                if (!string.IsNullOrEmpty(request.sheet_file_path) && System.IO.File.Exists(request.sheet_file_path))
                {
                    InventorPlugin.is2DIssueActive = true;
                    DrawingDocument doc = app.Documents.Open(request.sheet_file_path) as DrawingDocument;
                    int sheetIndex = 0;
                    int.TryParse(request.Sheet.number, out sheetIndex);
                    doc.Sheets[sheetIndex].Activate();
                    InventorPlugin.is2DIssueActive = false;
                }
            }
            catch (Exception e)
            {
                InventorPlugin.is2DIssueActive = false;
                Write("Taking On2DRequest exception: {0}", e.ToString());
            }            
        }

        public static void OnShowClashes(FromClash_Request request)
        {
            var appSite = InventorPlugin.Instance.m_appSite;
            var app = appSite.Application;

            if (app.ActiveDocument.FullFileName != InventorPlugin.previous_document_path && !string.IsNullOrEmpty(InventorPlugin.previous_document_path))
                app.Documents.Open(InventorPlugin.previous_document_path, true);

            // Unit & CS info
            if (request.CommonArgs.Camera != null)
            {
                InventorUnitAndCsInfo unitInfo = InventorUnitAndCsInfo.Create(appSite);
                SetCamera(request.CommonArgs.Camera, unitInfo);
            }

            ApplyIsolate(request.Selected);
        }

    }
}
