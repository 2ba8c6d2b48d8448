// Written from its callers (skAddin5.OnNewIssue5, the switchback requests): builds a new issue from the
// view SketchUp hands in, and shows an issue's view in SketchUp through the OnIssue3dEvent it was given.
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvirel
{
    public class IssueTracker
    {
        private readonly Beldelin.skAddin5 m_addin;
        private readonly Beldelin.EventDelA m_onIssue3d;

        public IssueTracker(Beldelin.skAddin5 addin, Beldelin.EventDelA onIssue3d)
        {
            m_addin = addin;
            m_onIssue3d = onIssue3d;
        }

        /// <summary>
        /// data_path: the snapshot SketchUp wrote (a PNG/JPG file); data_cam: eye, direction and up
        /// (9 doubles, inches, z up); data_sel: the entity ids of the selection. False when the view
        /// cannot be read.
        /// </summary>
        public bool CreateNewIssue(vim.SwitchbackLink switchbackLink, object data_path, object data_cam, object data_sel, out vim.Switchback.ToIssue_Request request)
        {
            request = null;
            try
            {
                if (!(data_cam is Array cam) || cam.Length < 9)
                    return false;
                double v(int i) => Convert.ToDouble(cam.GetValue(i));

                vim.SMarker.Snapshot snapshot = null;
                var path = data_path as string;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    snapshot = new vim.SMarker.Snapshot { filename = "snapshot" + Path.GetExtension(path), buffer_original = bytes, buffer_small = bytes };
                }

                request = new vim.Switchback.ToIssue_Request
                {
                    CadHostAppId = (int)vim.HostApp.Id.Sketchup,
                    Guid = Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = snapshot,
                    SwitchbackLink = switchbackLink,
                    Camera = new vim.Switchback.CameraSwitchback
                    {
                        Type = vim.CameraTransform5.CameraType.Perspective,
                        Position = new vim.Vector3d(v(0) / 12.0, v(2) / 12.0, -v(1) / 12.0),
                        Forward = new vim.Vector3((float)v(3), (float)v(5), -(float)v(4)),
                        Up = new vim.Vector3((float)v(6), (float)v(8), -(float)v(7)),
                        FieldOfView = 45f,
                        ViewToWorldScale = 1.0f,
                    },
                };

                var selected = new List<string>();
                if (data_sel is Array sel)
                    foreach (var s in sel)
                        if (s != null)
                            selected.Add(s.ToString());
                if (selected.Count > 0)
                    request.VisualOperations = CreateVisualOperations(switchbackLink, selected);
                return true;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("Exception in CreateNewIssue: {0}", e);
                request = null;
                return false;
            }
        }

        static List<vim.SearchProto.VisualOperation> CreateVisualOperations(vim.SwitchbackLink link, List<string> ids)
        {
            var items = new List<vim.SearchProto.SelectionStorageItemLIILS>();
            foreach (var id in ids)
            {
                var item = new vim.SearchProto.SelectionStorageItemLIILS { authoring_tool_id = id };
                if (link != null && link.Type == 0)
                {
                    item.sceneBindUniqueId = link.LIIL.sceneBindUniqueId;
                    item.cad_id = link.LIIL.cad_id;
                    item.instance_cad_part_id = link.LIIL.instance_cad_part_id;
                }
                items.Add(item);
            }
            var bytes = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(new vim.SearchProto.SelectionStorageItemsLIILS { items = items });
            return new List<vim.SearchProto.VisualOperation>
            {
                new vim.SearchProto.VisualOperation
                {
                    selection = new vim.SearchProto.SmartSelectionCondition { items = new List<vim.SearchProto.Condition> {
                        new vim.SearchProto.Condition { selection_cond = new vim.SearchProto.SelectionCondition { operaion = 0,
                            storage_slot = new vim.SearchProto.SelectionStorageSlot { storage_format = 2, count = items.Count, storage = bytes, storage_hash = (long)vim.Hash.Long(bytes, 0UL) } } } } }
                }
            };
        }

        /// <summary>Shows an issue's (or a clash's) view in SketchUp: the request goes to SketchUp as JSON.</summary>
        public void ShowIssue(object request)
        {
            if (m_onIssue3d == null)
            {
                amazon.lib.Log.Write("OnIssue3dEvent was not subscribed");
                return;
            }
            var options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
            m_onIssue3d(System.Text.Json.JsonSerializer.Serialize(request, request.GetType(), options));
        }
    }
}
