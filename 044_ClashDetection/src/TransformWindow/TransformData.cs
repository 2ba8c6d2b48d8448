/*
 * Holds the editable transform state of one entity for the transform window: its name, source
 * file, unit transform and a rotation point converted into viewer space. The constructor reads
 * scene properties to fill these and snapshots the starting rotation values. SetCadInfo later
 * decides from the host application id whether units and the coordinate system can be changed.
 * RefreshCanEditCoordSystemsOrUnits requests that id for a batch of entries asynchronously, calls
 * SetCadInfo on each matching entry and then notifies the caller.
 */
using System;
using System.Collections.Generic;
using vim;
using static ralveto.Project.Props5;
using ralveto.db;
using amazon.lib;
using System.Linq;

namespace TransformWindow
{
    public class TransformData
    {
        public string Name;
        public string SourceFilePath;
        public vim.UnitTransform Data;
        public Nullable<UnityEngine.Vector3> rotationPoint;
        public bool useRotationPoint;
        public EntityID CurrentEntity;
        public bool CanChangeUnits { get; private set; }
        /// <summary>
        /// Depends on CadId, which keeps its default until SetCadInfo runs.
        /// </summary>
        public bool CanChangeCoordinateSystem => vim.HostApp.IsPluginSupportPositioning(CadId);
        public HostApp.Id CadId { get; private set; }
        public Nullable<UnityEngine.Vector3> InitialRotationPoint { get; private set; }
        public bool InitialUseRotationPoint { get; private set; }

        public TransformData(EntityID entity, UnitTransform unitTransform)
        {
            CurrentEntity = entity;
            Data = unitTransform;

            // Without SceneProps the constructor stops early, leaving Name, SourceFilePath, the
            // rotation point and the Initial values at their defaults.
            if (SceneProps.Instance == null)
            {
                UnityEngine.Debug.LogError("Can't get access to SceneProps");
                return;
            }
            Name = SceneProps.Instance.GetEvvirelName(entity, "Unknown");
            string appVersion = default;
            HostApp.Id cadID = default;
            string solidoceVersion = default;
            // Only SourceFilePath is kept; the version strings and the CAD id out values are
            // discarded here.
            SceneProps.Instance.GetSourceFileInfo(entity, out appVersion, out cadID, out SourceFilePath, out solidoceVersion);
            useRotationPoint = false;
            Vector3d rotationPoint;
            // When the entity has a CAD model matrix, the rotation point is mapped through its
            // inverse; otherwise it is converted directly to viewer coordinates.
            if (SceneProps.Instance.GetCadModelMatrix(entity, out var transform))
            {
                rotationPoint = transform.TransformVectorInv(unitTransform.rotationPoint);
            }
            else
            {
                rotationPoint = Vector3d.ConvertToViewer(unitTransform.rotationPoint);
            }

            // If any link in SceneBuilder.Instance.project.bind3D is null, the point from the
            // previous step is used without conversion.
            this.rotationPoint = Extension.toUnity2(SceneBuilder.Instance?.project?.bind3D?.ConvertWorldToViewer(rotationPoint) ?? rotationPoint);

            // Snapshot of the starting rotation settings, which later edits of the public fields
            // do not change.
            InitialUseRotationPoint = useRotationPoint;
            InitialRotationPoint = this.rotationPoint;
        }

        public void SetCadInfo(HostApp.Id id)
        {
            CadId = id;

            // Falls back to the entity name when no source file path was read, so the name's
            // extension still drives the point-cloud check.
            var path = string.IsNullOrEmpty(SourceFilePath) ? Name : SourceFilePath;
            int cloudType = -1;
            try
            {
                cloudType = ralveto.Utils.PointCloud.GetType(System.IO.Path.GetExtension(path));
            }
            catch (Exception e)
            {
                Log.Write("Error ar PointCloud.GetType [" + e.Message + "]");
            }
            var isForceUnitsOn = ralveto.Utils.GlobalConfig.SettingsInstance.ForceShowUnits;
            // Units are editable when forced by settings, or when the plugin supports unit
            // settings and the type is not 0. A failed lookup leaves -1, which does not block
            // editing.
            CanChangeUnits = isForceUnitsOn || (vim.HostApp.IsPluginSupportUnitsSettings(id) && cloudType != 0);
        }

        internal static void RefreshCanEditCoordSystemsOrUnits(List<TransformData> transformDatas, System.Action OnIsAllowedCoordSystemAndUnitsChanged)
        {
            // The callback runs once the attribute request completes. On a failed result, or when
            // the first item has no props, it returns without invoking
            // OnIsAllowedCoordSystemAndUnitsChanged.
            SceneProps.Instance.RequestQuickAttribValues(
                transformDatas.Select(d => d.CurrentEntity).ToList(),
                new List<AttribBase>() { EntityAttributes.EvvirelHostAppIdAttrib },
                (SceneBuilder.TreeModelResultQuickAttribValues result) =>
                {
                    if (result.Result != SceneBuilder.TreeModelResult.Ok)
                    {
                        UnityEngine.Debug.LogError(string.Format("Can't get HostApp ID. {0}", result));
                        return;
                    }
                    // Only the first item's props are checked here; later items without props are
                    // skipped in the loop.
                    if (result.Items.Count == 0 || result.Items[0].Props.Count == 0)
                    {
                        UnityEngine.Debug.LogError("Still can't get HostAppId property");
                        return;
                    }

                    foreach (var item in result.Items)
                    {
                        if (item.Props.Count == 0)
                        {
                            UnityEngine.Debug.LogError(string.Format("Can't get HostAppId property for entity: {0}", item.EntityID));
                            continue;
                        }
                        var hostappIdLong = item.Props[0].Value.Long;
                        var targetTransformData = transformDatas.Find(d => d.CurrentEntity.Equals(item.EntityID));
                        if (targetTransformData == null)
                        {
                            UnityEngine.Debug.LogError(string.Format("Can't find transformData with entity: {0}", item.EntityID));
                            continue;
                        }
                        // The attribute holds a long, which is narrowed to int before the cast to
                        // the enum.
                        var hostApp = (vim.HostApp.Id)(int)hostappIdLong;
                        if (hostApp == vim.HostApp.Id.Unknown)
                        {
                            UnityEngine.Debug.Log("Cad has unknown HostApp.Id");
                        }

                        // Unknown ids are logged but still applied.
                        targetTransformData.SetCadInfo(hostApp);
                    }

                    OnIsAllowedCoordSystemAndUnitsChanged?.Invoke();
                }
            );
        }
    }
}
