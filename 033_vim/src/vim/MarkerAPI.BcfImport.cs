using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

using amazon;
using amazon.lib;
using bcf;
using bcf30;

using AsyncUtil = vim.AppOp.AsyncUtil;
using Context = vim.AppOp.Context;
using ProgressReporterCmd = vim.AppOp.ProgressReporterCmd;

namespace vim
{


    public partial class MarkerAPI
    {
        public async Task<(ResultInfo, bcf30.VisualizationInfo)> getVisualizationInfoAsync(SMarker state_s, IEnvBCF env)
        {
            Marker marker = new Marker(state_s, false, true);
            bool b_ok = Marker.api.GetBindTransform(marker.bind3d, out BindTransform bindTransform);

            SMarker.CameraTransform cameraTransform = marker.Camera.createWorldBind(b_ok, bindTransform);
            var clipping = Marker.getSectioncutsWorldBind(marker.Sectioncuts, b_ok, bindTransform);

            var visualizationInfo = new bcf30.VisualizationInfo();
            if (cameraTransform != null) {
                if (cameraTransform.type == SMarker.CameraTransform.CameraType.Perspective) {
                    visualizationInfo.perspectiveCamera = new bcf30.PerspectiveCamera();

                    //Up, Z
                    Vector3d pos = new Vector3d {
                        x = -cameraTransform.position_bind.x,
                        y = -cameraTransform.position_bind.z,
                        z = +cameraTransform.position_bind.y,
                    };
                    Vector3 dir = new Vector3(
                        -cameraTransform.forward_bind.x,
                        -cameraTransform.forward_bind.z,
                        +cameraTransform.forward_bind.y
                        );
                    Vector3 up = new Vector3(
                        -cameraTransform.up_bind.x,
                        -cameraTransform.up_bind.z,
                        +cameraTransform.up_bind.y
                        );
                    PerspectiveCamera perspectiveCamera = visualizationInfo.perspectiveCamera;
                    perspectiveCamera.CameraViewPoint = new bcf30.Point() {
                        X = Foot2M(pos.x), Y = Foot2M(pos.y), Z = Foot2M(pos.z)
                    };
                    perspectiveCamera.CameraDirection = new bcf30.Direction() { X = dir.x, Y = dir.y, Z = dir.z }.Normalise();
                    perspectiveCamera.CameraUpVector = new bcf30.Direction() { X = up.x, Y = up.y, Z = up.z }.Normalise();
                    perspectiveCamera.FieldOfView = cameraTransform.fov;
                    perspectiveCamera.AspectRatio = 1.0;
                } else {
                    visualizationInfo.orthogonalCamera = new bcf30.OrthogonalCamera();

                    //Up, Z
                    Vector3d pos = new Vector3d {
                        x = -cameraTransform.position_bind.x,
                        y = -cameraTransform.position_bind.z,
                        z = +cameraTransform.position_bind.y,
                    };
                    Vector3 dir = new Vector3(
                        -cameraTransform.forward_bind.x,
                        -cameraTransform.forward_bind.z,
                        +cameraTransform.forward_bind.y
                        );
                    Vector3 up = new Vector3(
                        -cameraTransform.up_bind.x,
                        -cameraTransform.up_bind.z,
                        +cameraTransform.up_bind.y
                        );
                    OrthogonalCamera orthogonalCamera = visualizationInfo.orthogonalCamera;
                    orthogonalCamera.CameraViewPoint = new bcf30.Point() {
                        X = Foot2M(pos.x), Y = Foot2M(pos.y), Z = Foot2M(pos.z)
                    };
                    orthogonalCamera.CameraDirection = new bcf30.Direction() { X = dir.x, Y = dir.y, Z = dir.z }.Normalise();
                    orthogonalCamera.CameraUpVector = new bcf30.Direction() { X = up.x, Y = up.y, Z = up.z }.Normalise();
                    orthogonalCamera.ViewToWorldScale = Foot2M(cameraTransform.viewToWorldScale);
                    orthogonalCamera.AspectRatio = 1.0;
                }
            }

            if (env != null) {
                //MT! main thread 
                await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);

                EnvBCFExportResult result = await env.ExportVisualAsync(marker);
                if (!result.Result.IsOk) {
                    return (result.Result, null);
                }

                visualizationInfo.Components = result.Components;
            } else {
                visualizationInfo.Components = bcf30.Components.Default;
            }

            if (clipping != null && clipping.Count > 0) {
                visualizationInfo.ClippingPlanes = new ClippingPlane[clipping.Count];
                for (int index = 0; index < clipping.Count; index++) {
                    Plane plane = clipping[index];

                    Plane planeX = new Plane() {
                        normal_bind = new Vector3(-plane.normal_bind.x, -plane.normal_bind.y, -plane.normal_bind.z),
                        dist_bind = -plane.dist_bind
                    };
                    Vector3 normal = new Vector3(
                        -planeX.normal_bind.x,
                        -planeX.normal_bind.z,
                        +planeX.normal_bind.y
                        ).Normalise();
                    Vector3d location = new Vector3d() {
                        x = -(planeX.normal_bind.x * -planeX.dist_bind),
                        y = -(planeX.normal_bind.z * -planeX.dist_bind),
                        z = +(planeX.normal_bind.y * -planeX.dist_bind),
                    };

                    visualizationInfo.ClippingPlanes[index] = new ClippingPlane() {
                        Direction = new Direction() { X = normal.x, Y = normal.y, Z = normal.z }.Normalise(),
                        Location = new Point() { X = Foot2M(location.x), Y = Foot2M(location.y), Z = Foot2M(location.z) },
                    };
                }
            }

            return (ResultInfo.Ok, visualizationInfo);
        }

        public async Task<(ResultInfo, ImportStats)> bcf_import_02Async(Context ctx, vim.AppOp.IProgressReporter pr, IEnvBCF env, BCFImportCustom importCustom, ITypeAndStatusMappingUI importCustomGui, string file_name, BCFFile bcfFile)
        {
            var project = projectReference;
            uploading_disabled = true;
            try {
                var stats = default(ImportStats);
                if (bcfFile.folders == null) return (ResultInfo.Ok, stats);

                if (!IsEnable(null, Marker.OP.CreateMarker)) {
                    stats.Rejected = bcfFile.folders.Count;
                    return (new ResultInfo(Result.AccessDenied), stats);
                }

                ResultInfo r = await ImportBcfXmlWithTypeAndStatusMappingAsync(ctx, importCustom, importCustomGui, bcfFile);
                if (!r.IsOk) return (r, stats);

                Dictionary<Guid, Marker> marker_guids = new Dictionary<Guid, Marker>();
                foreach (Marker m in markersList) {
                    Guid guid;
                    if (m.InternalPropertyTryGet("BcfGuid", out guid)) {
                        if (!marker_guids.ContainsKey(guid)) marker_guids.Add(guid, m);
                    }
                }

                var now_time = ralveto.Utils.NowWithLocalClockOffset;
                int max_num = bcfFile.folders.Count;
                int num = 0;
                foreach (var folder in bcfFile.folders) {
                    if (ctx.CancellationToken.IsCancellationRequested) return (ResultInfo.UserCancel, stats);

                    vim.AppOp.IProgressReporter pr_1 = pr;
                    if (pr_1 != null)
                        pr_1.Report(new ProgressReporterCmd().SetProgress(((float)num) / max_num));
                    ++num;

                    try {
                        {
                            try {
                                new Guid(folder.Name);
                            } catch (Exception exp) {
#if DEBUG
                                Debugger.Break();
#endif
                                Log.Write(exp.ToString());
                                continue;
                            }

                            if (folder.markup?.Topic == null) continue;

                            (SMarker state_s, DateTime now_time1) = bcf_create(importCustom, now_time, folder);
                            List<object> comments = bcf_orderComments(folder);

                            marker_guids.TryGetValue(new Guid(folder.Name), out var marker);
                            bool is_create = marker == null;
                            if (is_create) {
                                marker = new Marker(state_s, false, true);
                            }

                            List<Marker.Comment> state_ss = new List<Marker.Comment>();
                            SMarker state_new = new SMarker();
                            if (comments.Count > 0) {
                                bcf30.ViewPoint bcfViewport = comments[0] as bcf30.ViewPoint;
                                DateTime start_time = state_s.created;
                                int start = 0;
                                if (bcfViewport != null) {
                                    ResultInfo r1 = await bcf_importViewpointAsync(env, state_s, start_time, folder.viewpoints, folder.snapshots, bcfViewport, true);
                                    if (r1.IsUserCancel) return (ResultInfo.UserCancel, stats);
                                    if (r1.IsOk) {
                                        state_s.InternalPropertySet("BcfViewGuid", new Guid(bcfViewport.Guid));
                                        bcf_copyViewAndSnapshot(state_s, state_new);
                                        if (is_create) {
                                            marker = new Marker(state_s, false, true);
                                        }
                                        if (state_s.snapshot != null)
                                            state_ss.Add(bcf_importMarkups(state_s, start_time));

                                        start_time = start_time.AddTicks(1);
                                        start = 1;
                                    }
                                }

                                for (int index = start; index < comments.Count; index++) {
                                    bcfViewport = comments[index] as bcf30.ViewPoint;
                                    if (bcfViewport != null) {
                                        try {
                                            new Guid(bcfViewport.Guid);
                                        } catch (Exception exp) {
#if DEBUG
                                            Debugger.Break();
#endif
                                            Log.Write(exp.ToString());
                                            continue;
                                        }

                                        SMarker state_v = new SMarker();
                                        state_v.version = 1;
                                        state_v.title = state_s.title;

                                        ResultInfo r1 = await bcf_importViewpointAsync(env, state_v, start_time, folder.viewpoints, folder.snapshots, bcfViewport, false);
                                        if (r1.IsUserCancel) return (ResultInfo.UserCancel, stats);

                                        var img_diff = bcf_importDiff(state_s, state_v, bcfViewport, start_time);
                                        state_ss.Add(img_diff);
                                        start_time = start_time.AddTicks(1);

                                        if (state_s.snapshot?.data_original != null && (img_diff.Fields & Marker.Field.Snapshot) != 0) {
                                            state_ss.Add(bcf_importMarkups(state_s, start_time));
                                            start_time = start_time.AddTicks(1);
                                        }
                                        continue;
                                    }

                                    bcf30.Comment bcfComment = comments[index] as bcf30.Comment;
                                    if (!string.IsNullOrEmpty(bcfComment.Comment1)) {
                                        try {
                                            new Guid(bcfComment.Guid);
                                        } catch (Exception exp) {
#if DEBUG
                                            Debugger.Break();
#endif
                                            Log.Write(exp.ToString());
                                            continue;
                                        }

                                        start_time = bcfComment.Date.ToUniversalTime();
                                        if (start_time > now_time) start_time = now_time;
                                        state_ss.Add(bcf_importComment(bcfComment, start_time));
                                        if (state_ss.Count > 1) {
                                            bool once = true;
                                            DateTime dateTime = start_time;
                                            for (int i = state_ss.Count - 2; i >= 0; --i) {
                                                object o = state_ss[i];
                                                if (o is Marker.TextComment) break;

                                                dateTime = dateTime.Subtract(new TimeSpan(1));
                                                state_ss[i].SetCreated(dateTime);
                                                if (state_ss[i] is Marker.MarkupsComment) {
                                                    if (once) {
                                                        once = false;
                                                        state_s.t_markups = dateTime;
                                                    }
                                                }
                                            }
                                        }

                                        start_time = start_time.AddTicks(1);
                                    }
                                }
                            }

                            if (!is_create) {
                                state_s.GUID = marker.GUID;
                                state_s.update_guid();

                                bool set_changes = false;
                                for (; !set_changes;) {
                                    if (state_ss.Count > 0) {
                                        if (marker.orderComments.Count > 0) {
                                            int remove = bcf_remove_count(marker, state_ss, marker.orderComments);
                                            if (remove == 0 && state_ss[0] is Marker.MarkupsComment) {
                                                Marker.MarkupsComment markups = state_ss[0] as Marker.MarkupsComment;
                                                if (marker.snapshot == null || !string.Equals(marker.snapshot.Filename, markups.sub_markups)) {
                                                    state_ss.Insert(0, bcf_importFirstDiff(marker, state_new, markups));
                                                }
                                            }

                                            bool set = remove < state_ss.Count;
                                            if (set) {
                                                set = false;
                                                for (int i = remove; i < state_ss.Count; ++i) {
                                                    if (state_ss[i] is Marker.DiffComment) {
                                                        set = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (set) {
                                                bcf_importApplyDiff(state_new, state_ss, remove);
                                            }

                                            state_ss.RemoveRange(0, remove);
                                        }
                                    }

                                    DateTime age = marker.Created;
                                    foreach (var c in marker.orderComments) {
                                        if (age < c.Created) age = c.Created;
                                    }

                                    for (int index = 0; index < state_ss.Count; ++index) {
                                        var c = state_ss[index];
                                        if (c.Created < age) {
                                            c.SetCreated(now_time);
                                            age = now_time;
                                        }
                                    }

                                    {
                                        var m_body_cur = cache.GetBody(marker.GUID, marker.db_id);
                                        for (int index = 0; index < state_ss.Count; ++index) {
                                            Marker.DiffComment diff = state_ss[index] as Marker.DiffComment;
                                            if (diff != null) {
                                                bcf_importUpdateFirstDiff(m_body_cur, state_new, diff);
                                                break;
                                            }

                                            Marker.MarkupsComment markups = state_ss[index] as Marker.MarkupsComment;
                                            if (markups != null) {
                                                if (m_body_cur.snapshot != null) {
                                                    var markups1 = markups.create();
                                                    markups1.sub_markups = m_body_cur.snapshot.filename;
                                                    markups.@from(markups1);
                                                }
                                            }
                                        }
                                    }

                                    await bcf_applyChangesAsync(false, file_name, folder.markup.Topic, marker, state_s, state_ss, now_time1);
                                    set_changes = true;
                                }
                                stats.Updated++;
                            } else {
                                ignoreEvents.TryAdd(marker.GUID, marker);

                                await bcf_applyChangesAsync(true, file_name, folder.markup.Topic, marker, state_s, state_ss, now_time1);

                                stats.Created++;
                            }
                        }
                    } catch (Exception exp) {
#if DEBUG
                        Debugger.Break();
#endif
                        Log.Write("{0}", exp.ToString());
                        stats.Rejected++;
                    }
                }

                pr?.Report(new ProgressReporterCmd().SetProgress(1.0f));
                return (ResultInfo.Ok, stats);
            } finally {
                if (project == projectReference) {
                    if (enable_events) {
                        var list = ignoreEvents.Values.ToList();
                        ignoreEvents.Clear();
                        postOnMarkersAdded(list);
                    }

                    uploading_disabled = false;

                    if (projectReference.IsCloudProject()) {
                        //MT
                        await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
                        if (project == projectReference)
                            uploadStep(0);
                    }
                }

                ignoreEvents.Clear();
            }
        }
    }
}
