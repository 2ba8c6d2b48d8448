/*
 * Updates a project's custom workflow settings in the cache and reopens it, and replays imported
 * marker comments onto a marker. UpdateAndOpenProject checks its arguments, swaps in the given
 * project, opens it in the cache, refreshes custom settings from the web service for cloud
 * projects or locally otherwise, closes it again, and then opens it through OpenProject. Import
 * runs on the UI synchronization context, optionally adds the marker, and applies each comment in
 * order. It then clears the loaded visual fields of s, merges tags, and folds s into the marker.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ralveto.Utils;
using bcf30;
using static vim.AppOp.AsyncUtil;

namespace vim
{
    public partial class MarkerAPI
    {
        public async Task<ResultInfo> UpdateAndOpenProject(AppOp.Context ctx, OpenProjectArgs args)
        {
            // The stopwatch is disposed when the method returns, on every exit path.
            using var stopwatch = new LogStopwatch(nameof(UpdateAndOpenProject), null, true, true, 10);

            if (args.project == null)
                return new ResultInfo(Result.WrongParameters, null, null);

            if (!IsEnable())
                return new ResultInfo(Result.AccessDenied, null, null);

            // project here is the one open before the swap, so a read-only current project blocks
            // the update as well as a read-only request.
            bool read_only = args.is_read_only || (project?.IsReadOnly ?? false);
            if (read_only)
                return new ResultInfo(Result.AccessDenied, "Project is ReadOnly", null);

            if (args.cacheOnlyMem)
                return new ResultInfo(Result.AccessDenied, "Project can't update if cacheOnlyMem", null);

            // The current project is closed before being replaced, and closed again on each
            // failure below, so no half-opened project is left behind.
            CloseProject();
            project = args.project;
            projectReference = args.projectReference ?? project.GetProjectReference();

            var r = cache.OpenProject(projectReference, project, false, false);
            if (!r.IsOk)
            {
                CloseProject();
                return r;
            }

            if (projectReference.IsCloudProject())
            {
                // Cloud projects take their custom settings from the web service by project uuid;
                // if that call fails, its result is returned unchanged.
                var (rs, custom) = await web.MarkerWorkflowSettingsAsync(ctx, project.Params.uuid);
                if (!rs.IsOk)
                {
                    CloseProject();
                    return rs;
                }
                r = cache.UpdateCloudCustom(custom);
            }
            else
            {
                r = cache.UpdateLocalCustom();
            }

            // The project is closed even on success, so that OpenProject below opens it fresh with
            // the updated custom settings.
            CloseProject();
            if (!r.IsOk)
                return r;

            return OpenProject(args);
        }

        public async Task Import(AppOp.Context ctx, SMarker s, Marker marker, Topic author,
            List<Marker.Comment> comments, DateTime last_changes, string file_name,
            bcf30.Topic topic, bool adding)
        {
            // Execution resumes on the UI context, so all marker and cache changes below happen on
            // that thread.
            await AppOp.AsyncUtil.SynchronizationContextUI; // ensure thread

            if (adding)
            {
                add(marker, SMarkerOperation.Src.Import);
            }


            // normalization after import
            {
                var t = s.created;
                var reporter = s.reporter;
                foreach (var comment in comments)
                {
                    // A diff comment carries field changes as flags; each set flag is applied with
                    // the diff's own creation time, and one Change is recorded only if any flag
                    // matched.
                    if ( comment is Marker.DiffComment diff)
                    {
                        var change = false;
                        if ((diff.Fields & Marker.Field.Bind3d) != 0)
                        {
                            marker._setBind3d(diff.New.bind3d, diff.Created);
                            change = true;
                        }

                        if ((diff.Fields & Marker.Field.Camera) != 0)
                        {
                            marker._setCamera(diff.New.Camera, diff.Created);
                            change = true;
                        }

                        if ((diff.Fields & Marker.Field.VisualOperations) != 0)
                        {
                            marker._set_visual_operations(diff.New.visual_operations, diff.Created);
                            change = true;
                        }

                        if ((diff.Fields & Marker.Field.Sectioncuts) != 0)
                        {
                            marker._setSectioncuts(diff.New.Sectioncuts, diff.Created);
                            change = true;
                        }

                        if ((diff.Fields & Marker.Field.InternalProperties) != 0)
                        {
                            marker.internal_properties = diff.New.internal_properties;
                            marker.t_internal_properties = diff.Created;
                            change = true;
                        }

                        if ((diff.Fields & Marker.Field.Snapshot) != 0)
                        {
                            // The snapshot goes into the cache only when present, but _setSnapshot
                            // still runs with null, so a diff can also clear it.
                            if (diff.New.snapshot != null)
                            {
                                cache.addSnapshot(s, diff.New.snapshot.create(), false);
                            }

                            marker._setSnapshot(diff.New.snapshot, diff.Created);
                            change = true;
                        }
                        if (change)
                            Change(marker, true, SMarkerOperation.Src.Import,
                               diff.Created, diff.Reporter, false, false);
                    }
                    else
                    {
                        if (comment is Marker.MarkupsComment)
                            s.t_markups=comment.Created;
                        // addComments takes a list, so each plain comment is wrapped in a
                        // one-element list to keep the original order.
                        List<Marker.Comment> tmp=new List<Marker.Comment>(1);
                        tmp.Add(comment);
                        addComments(marker, tmp, false, SMarkerOperation.Src.Import, false);
                    }

                    // t and reporter end up as those of the last comment in the list, not the
                    // latest one by time.
                    t=comment.Created;
                    reporter=comment.Reporter;
                }

                // t never falls below last_changes; for example, a last comment at 10:00 with
                // last_changes at 12:00 gives t = 12:00.
                if (t<last_changes)
                {
                    t=last_changes; 
                }

                // delete loaded visual settings, snapshot and internal_properties
                s.bind3d = null;
                // These fields are reset after the diffs were replayed onto the marker and before
                // s is merged into it by marker.from.
                s._t_bind3d = DateTime.MinValue;
                s.camera = null;
                s._t_camera = DateTime.MinValue;
                s.sectioncuts = null;
                s._t_sectioncuts = DateTime.MinValue;
                s.visual_operations = null;
                s.t_visual_operations = DateTime.MinValue;
                s.snapshot = null;
                s.t_snapshot = DateTime.MinValue;
                s.internal_properties = null;
                s.t_internal_properties = DateTime.MinValue;

                var ss_tags = bcf_importTags(file_name, topic);
                if (ss_tags?.Any() == true)
                {
                    // Imported tags replace a null tag set, or are otherwise added with time t.
                    if (marker.Tags == null)
                        marker.Tags = ss_tags;
                    else
                        marker._addTags(ss_tags, t);
                }

                // Only a status that already has a time is restamped to t; a status time of
                // MinValue stays unset.
                if (s.t_status != DateTime.MinValue)
                    s.t_status = t;

                marker.from(s, true, false, false, true, false, true);
                Change(marker, true, SMarkerOperation.Src.Import, t, reporter, false, false);
                checkIAmWathcher(marker, SMarkerOperation.Src.Import, false, false);
            }
        }
    }
}
