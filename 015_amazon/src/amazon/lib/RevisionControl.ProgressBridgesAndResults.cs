/*
 * Adapts progress and cancellation between the vim.AppOp reporting model and the ralveto
 * ProgressAsyncInterface, and defines the data types for access roles, invite results, sessions
 * and user data that are read from JSON. ProgressMiddleBridge takes reports from vim.AppOp code
 * and forwards them to a ralveto progress object. It also turns that object's cancel requests into
 * cancellation of the token it exposes through ctx. ProgressMiddleContentBridge adds a skip, retry
 * or cancel question answered through a callback. ProgressAsyncBridge runs the other way, turning
 * ralveto-style progress calls into vim.AppOp reporter commands. The JSON types fill their fields
 * through TryGetValue lookups and keep defaults for keys that are absent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using vim;
using ralveto;
namespace amazon.lib;

public static partial class RevisionControl {

    /// <summary>
    /// Its presenter is an empty one that only stores values, so progress reaches a visible target
    /// only through GuiProgressReport, which forwards to progressAsync when one was given.
    /// </summary>
    public class ProgressMiddleBridge : vim.AppOp.ProgressMiddleBase
    {
        /// <summary>
        /// May be null; every use is guarded, and then reports are dropped and no cancel listener
        /// is attached.
        /// </summary>
        private ralveto.ProgressAsyncInterface progressAsync;

        /// <summary>
        /// Owned by this bridge and disposed in Dispose; its token is the one handed out through
        /// ctx.CancellationToken.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Built once in the constructor with the operation name and this bridge's cancellation
        /// token, so code running under ctx sees cancel requests from progressAsync.
        /// </summary>
        public vim.AppOp.Context ctx { get; }

        /// <summary>
        /// Both checks are independent, so one report whose changed flags include Total and
        /// Progress calls setOperation and then set.
        /// </summary>
        protected override void GuiProgressReport(vim.AppOp.IProgressPresenter progressGui, State report)
        {
            if (progressAsync != null)
            {
                // A change to any one of complete, total or custom operation resends all three
                // together; the operation value is cast to int.
                if ((report.changed & (State.ChangedEnum.Complete | State.ChangedEnum.Total | State.ChangedEnum.CustomOperation)) != 0)
                {
                    progressAsync.setOperation((int)report.customOperation, report.complete, report.total);
                }
                if ((report.changed & State.ChangedEnum.Progress) != 0)
                {
                    progressAsync.set(report.progress);
                }
            }
        }

        /// <summary>
        /// Runs on the thread that raises the cancel request; the check keeps a source that is
        /// already cancelled from being cancelled again.
        /// </summary>
        private void CancelListener()
        {
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }

        public override void Dispose()
        {
            // The listener is removed before the source is disposed, because a cancel request
            // arriving after disposal would call Cancel on a disposed CancellationTokenSource,
            // which throws ObjectDisposedException.
            progressAsync?.RemCancelRequestListener(CancelListener);
            cancellationTokenSource.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The listener is attached before isCancelRequest is read, so a request made before
        /// construction is picked up by the check and one made afterwards by the listener; either
        /// way ctx's token ends up cancelled.
        /// </summary>
        public ProgressMiddleBridge(string appOpName, ralveto.ProgressAsyncInterface progress)
            : base(new ProgressPresenterEmpty())
        {
            progressAsync = progress;
            cancellationTokenSource = new CancellationTokenSource();
            vim.AppOp.Context context = new vim.AppOp.Context(appOpName);
            context.CancellationToken = cancellationTokenSource.Token;
            ctx = context;
            if (progress != null)
            {
                progress.AddCancelRequestListener(CancelListener);
            }
            if (progress != null && progress.isCancelRequest())
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Stores what is assigned to it and shows nothing; Dispose has no work to do.
        /// </summary>
        private class ProgressPresenterEmpty : vim.AppOp.IProgressPresenter, IDisposable
        {
            public string LocalizedOperationName { get; set; }

            public float Progress { get; set; }

            public string LocalizedInformation { get; set; }

            public void Dispose()
            {
            }
        }
    }
    /// <summary>
    /// Same bridge as its base, plus a caller-supplied callback that decides whether a content item
    /// that failed is skipped, retried or ends the operation.
    /// </summary>
    internal class ProgressMiddleContentBridge : ProgressMiddleBridge
    {
        protected class ProgressReporterContentImpl : vim.AppOp.ProgressMiddleBase.ProgressReporterImpl, ISkipContentProgressReporter
        {
            /// <summary>
            /// Turns the callback form into a task. THIS is the bridge that created this reporter;
            /// when it is not a content bridge, or it has no callback, the answer is Cancel at
            /// once.
            /// </summary>
            public Task<vim.AppOp.SkipEnum> RequestSkipContentAsync(ralveto.Project prj, ralveto.Project.IContent content, ItemLocation itemLocation, ResultInfo resInfo)
            {
                if (!(THIS is ProgressMiddleContentBridge progressMiddleContentBridge) || progressMiddleContentBridge.requestSkip == null)
                {
                    return Task.FromResult(vim.AppOp.SkipEnum.Cancel);
                }
                // The task finishes only when the callback calls its continuation; if it never
                // does, awaiting callers wait forever. A second call would make SetResult throw
                // InvalidOperationException.
                TaskCompletionSource<vim.AppOp.SkipEnum> tcs = new TaskCompletionSource<vim.AppOp.SkipEnum>();
                progressMiddleContentBridge.requestSkip(prj, content, itemLocation, resInfo, delegate (bool? skip)
                {
                    // Mapping: true gives Skip, null gives Retry, false gives Cancel. For example,
                    // a callback answering null makes the awaiting code retry the item.
                    vim.AppOp.SkipEnum result = vim.AppOp.SkipEnum.Cancel;
                    if (skip == true)
                    {
                        result = vim.AppOp.SkipEnum.Skip;
                    }
                    else if (!skip.HasValue)
                    {
                        result = vim.AppOp.SkipEnum.Retry;
                    }
                    tcs.SetResult(result);
                });
                return tcs.Task;
            }

            public ProgressReporterContentImpl(vim.AppOp.ProgressMiddleBase THIS, float scale)
                : base(THIS, scale)
            {
            }
        }

        /// <summary>
        /// Receives the project, content, location and result info, plus a continuation that must
        /// be called exactly once with the user's choice.
        /// </summary>
        private Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> requestSkip;

        /// <summary>
        /// Overriding the factory makes each reporter from this bridge implement
        /// ISkipContentProgressReporter, which is how RequestSkipContentAsync becomes reachable.
        /// </summary>
        protected override vim.AppOp.IProgressReporter createReporter(float scale)
        {
            return new ProgressReporterContentImpl(this, scale);
        }

        public ProgressMiddleContentBridge(string appOpName, ralveto.ProgressAsyncInterface progress, Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> requestSkip)
            : base(appOpName, progress)
        {
            this.requestSkip = requestSkip;
        }
    }
    /// <summary>
    /// Works opposite to ProgressMiddleBridge: calls made on the ralveto progress interface become
    /// Report commands on a vim.AppOp reporter, and cancelling the context's token raises
    /// CancelRequest on this object.
    /// </summary>
    public class ProgressAsyncBridge : ProgressAsyncBase, IDisposable
    {
        private CancellationTokenRegistration tokenRegistration;

        private vim.AppOp.IProgressReporter pr;

        /// <summary>
        /// The operation argument is not passed on; only complete and total reach the reporter. For
        /// example, setOperation(3, 40, 100) reports 40 of 100.
        /// </summary>
        public override void setOperation(int operation, long complete, long total)
        {
            // Reading the field into a local once means the null check and the Report call both
            // use the same reporter.
            vim.AppOp.IProgressReporter obj = pr;
            if (obj != null)
            {
                vim.AppOp.ProgressReporterCmd progressReporterCmd = default(vim.AppOp.ProgressReporterCmd);
                obj.Report(progressReporterCmd.SetComplete(complete).SetTotal(total));
            }
        }

        public override void set(float value)
        {
            vim.AppOp.IProgressReporter obj = pr;
            if (obj != null)
            {
                vim.AppOp.ProgressReporterCmd progressReporterCmd = default(vim.AppOp.ProgressReporterCmd);
                obj.Report(progressReporterCmd.SetProgress(value));
            }
        }

        /// <summary>
        /// Adds inc_value to the reporter's current progress instead of replacing it as set does.
        /// </summary>
        public override void inc(float inc_value)
        {
            vim.AppOp.IProgressReporter obj = pr;
            if (obj != null)
            {
                vim.AppOp.ProgressReporterCmd progressReporterCmd = default(vim.AppOp.ProgressReporterCmd);
                obj.Report(progressReporterCmd.IncProgress(inc_value));
            }
        }

        /// <summary>
        /// Disposing the registration stops later cancellation of the context token from calling
        /// CancelRequest on this object.
        /// </summary>
        public void Dispose()
        {
            tokenRegistration.Dispose();
        }

        public ProgressAsyncBridge(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr)
            : base(null)
        {
            // CancellationToken.Register runs the callback straight away if the token is already
            // cancelled; otherwise it runs when the token is cancelled later.
            tokenRegistration = ctx.CancellationToken.Register(CancelRequest);
            if (ctx.CancellationToken.IsCancellationRequested)
            {
                CancelRequest();
            }
            // The reporter is stored after cancellation is wired up, so any progress call made
            // during the cancel handling above finds pr still null and is dropped.
            this.pr = pr;
        }
    }
    /// <summary>
    /// Pairs a SemaphoreSlim with the ResultInfo slot it guards.
    /// </summary>
    private class UpdateLicensesResult
    {
        public SemaphoreSlim semaphoreSlim;

        public ResultInfo resultInfo;
    }
    /// <summary>
    /// Identifies a role by Id, Name and System; only Name can be changed from outside, except
    /// through set, which copies all three.
    /// </summary>
    public class EdAccessRoleHeader
    {
        public int Id { get; private set; }

        public string Name { get; set; }

        public int System { get; private set; }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A role read from JSON without an "id", or from a value that is not an object, keeps Id 0
        /// and is invalid.
        /// </summary>
        public bool IsValid()
        {
            return Id > 0;
        }

        /// <summary>
        /// A System value of 0 or below means assignable; for example System 1 makes the role not
        /// assignable.
        /// </summary>
        public bool IsAssignable()
        {
            return System <= 0;
        }

        public void set(EdAccessRoleHeader other)
        {
            Id = other.Id;
            Name = other.Name;
            System = other.System;
        }

        public EdAccessRoleHeader(int id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Name stays null when data is not an object, but becomes empty when an object simply
        /// lacks "name"; Id and System then stay 0.
        /// </summary>
        public EdAccessRoleHeader(JsonElement data)
        {
            if (data.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            if (data.TryGetValue("id", out int value))
            {
                Id = value;
            }
            if (data.TryGetValue("name", out string value2))
            {
                Name = value2;
            }
            if (Name == null)
            {
                Name = string.Empty;
            }
            if (data.TryGetValue("system", out value))
            {
                System = value;
            }
        }
    }
    /// <summary>
    /// Combines a header, its permission flags and usage statistics; each part is set on its own
    /// and held by reference, so set(EdAccessRole) makes both roles share the same objects.
    /// </summary>
    public class EdAccessRole
    {
        /// <summary>
        /// One flag per permission, written and read as JSON numbers 1 or 0 rather than booleans.
        /// </summary>
        public class Permissions
        {
            public bool edit_3d;

            public bool append_3d;

            public bool edit_2d;

            public bool append_2d;

            public bool add_edit_viewpoints;

            public bool add_edit_videotracks;

            public bool view_public_issues;

            public bool create_issue;

            public bool comment_issue;

            public bool edit_issue_status;

            public bool close_issue;

            public bool edit_issue_title;

            public bool edit_issue_priority;

            public bool edit_issue_deadline;

            public bool edit_issue_assignee;

            public bool edit_issue_reporter;

            public bool edit_issue_watchers;

            public bool edit_issue_visibility;

            public bool tag_issue;

            public bool create_new_tags;

            public bool rename_and_remove_tags;

            public bool edit_issue_markup;

            public bool delete_issue;

            public bool manage_project_rights;

            public bool revert_project_to_older_revision;

            public bool edit_issue_filter_preset;

            public bool export_sheets_to_pdf;

            public bool export_project_to_exe;

            public bool manage_issue_preset;

            public bool export_to_ifc;

            public bool manage_favorite_property_set;

            public bool manage_search_set;

            public bool manage_object_properties;

            public bool assign_object_properties;

            public bool manage_appearance_templates;

            public bool allow_clash_sync;

            public bool clash_test_admin;

            public bool create_clash_test;

            public bool view_public_clash_test;

            /// <summary>
            /// Formats one member, e.g. ("edit_3d", true, false) gives "edit_3d":1, with a trailing
            /// comma; the last member gets no comma, so the object stays valid JSON.
            /// </summary>
            private string toJson(string field_name, bool field, bool last)
            {
                return string.Format("\"{0}\":{1}{2}", field_name, field ? 1 : 0, last ? "" : ",");
            }

            /// <summary>
            /// Builds the object by hand in a fixed order; for example all flags false gives
            /// {"edit_3d":0,...,"view_public_clash_test":0}. The key names are fixed strings, so no
            /// escaping is done.
            /// </summary>
            public string toJson()
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                stringBuilder.Append("{");
                stringBuilder.Append(toJson("edit_3d", edit_3d, last: false));
                stringBuilder.Append(toJson("append_3d", append_3d, last: false));
                stringBuilder.Append(toJson("edit_2d", edit_2d, last: false));
                stringBuilder.Append(toJson("append_2d", append_2d, last: false));
                stringBuilder.Append(toJson("add_edit_viewpoints", add_edit_viewpoints, last: false));
                stringBuilder.Append(toJson("add_edit_videotracks", add_edit_videotracks, last: false));
                stringBuilder.Append(toJson("view_public_issues", view_public_issues, last: false));
                stringBuilder.Append(toJson("create_issue", create_issue, last: false));
                stringBuilder.Append(toJson("comment_issue", comment_issue, last: false));
                stringBuilder.Append(toJson("edit_issue_status", edit_issue_status, last: false));
                stringBuilder.Append(toJson("close_issue", close_issue, last: false));
                stringBuilder.Append(toJson("edit_issue_title", edit_issue_title, last: false));
                stringBuilder.Append(toJson("edit_issue_priority", edit_issue_priority, last: false));
                stringBuilder.Append(toJson("edit_issue_deadline", edit_issue_deadline, last: false));
                stringBuilder.Append(toJson("edit_issue_assignee", edit_issue_assignee, last: false));
                stringBuilder.Append(toJson("edit_issue_reporter", edit_issue_reporter, last: false));
                stringBuilder.Append(toJson("edit_issue_watchers", edit_issue_watchers, last: false));
                stringBuilder.Append(toJson("edit_issue_visibility", edit_issue_visibility, last: false));
                stringBuilder.Append(toJson("tag_issue", tag_issue, last: false));
                stringBuilder.Append(toJson("create_new_tags", create_new_tags, last: false));
                // Four flags use a JSON key that differs from the field name: this one,
                // manage_issue_filter_set, manage_export_sheets_to_pdf and
                // manage_export_project_to_exe. The constructor reads the same keys, so writing
                // and reading match.
                stringBuilder.Append(toJson("manage_issue_tags_across_project", rename_and_remove_tags, last: false));
                stringBuilder.Append(toJson("edit_issue_markup", edit_issue_markup, last: false));
                stringBuilder.Append(toJson("delete_issue", delete_issue, last: false));
                stringBuilder.Append(toJson("manage_project_rights", manage_project_rights, last: false));
                stringBuilder.Append(toJson("revert_project_to_older_revision", revert_project_to_older_revision, last: false));
                stringBuilder.Append(toJson("manage_issue_filter_set", edit_issue_filter_preset, last: false));
                stringBuilder.Append(toJson("manage_export_sheets_to_pdf", export_sheets_to_pdf, last: false));
                stringBuilder.Append(toJson("manage_export_project_to_exe", export_project_to_exe, last: false));
                stringBuilder.Append(toJson("manage_issue_preset", manage_issue_preset, last: false));
                stringBuilder.Append(toJson("export_to_ifc", export_to_ifc, last: false));
                stringBuilder.Append(toJson("manage_favorite_property_set", manage_favorite_property_set, last: false));
                stringBuilder.Append(toJson("manage_search_set", manage_search_set, last: false));
                stringBuilder.Append(toJson("manage_object_properties", manage_object_properties, last: false));
                stringBuilder.Append(toJson("assign_object_properties", assign_object_properties, last: false));
                stringBuilder.Append(toJson("manage_appearance_templates", manage_appearance_templates, last: false));
                stringBuilder.Append(toJson("allow_clash_sync", allow_clash_sync, last: false));
                stringBuilder.Append(toJson("clash_test_admin", clash_test_admin, last: false));
                stringBuilder.Append(toJson("create_clash_test", create_clash_test, last: false));
                stringBuilder.Append(toJson("view_public_clash_test", view_public_clash_test, last: true));
                stringBuilder.Append("}");
                return stringBuilder.ToString();
            }

            /// <summary>
            /// The lookup's result is ignored and the flag follows the out value; any nonzero
            /// number counts as true, e.g. 2 gives true.
            /// </summary>
            private void fromJson(JsonElement data, string field_name, ref bool field)
            {
                data.TryGetValue(field_name, out int value);
                field = value != 0;
            }

            public Permissions(JsonElement data)
            {
                fromJson(data, "edit_3d", ref edit_3d);
                fromJson(data, "append_3d", ref append_3d);
                fromJson(data, "edit_2d", ref edit_2d);
                fromJson(data, "append_2d", ref append_2d);
                fromJson(data, "add_edit_viewpoints", ref add_edit_viewpoints);
                fromJson(data, "add_edit_videotracks", ref add_edit_videotracks);
                fromJson(data, "view_public_issues", ref view_public_issues);
                fromJson(data, "create_issue", ref create_issue);
                fromJson(data, "comment_issue", ref comment_issue);
                fromJson(data, "edit_issue_status", ref edit_issue_status);
                fromJson(data, "close_issue", ref close_issue);
                fromJson(data, "edit_issue_title", ref edit_issue_title);
                fromJson(data, "edit_issue_priority", ref edit_issue_priority);
                fromJson(data, "edit_issue_deadline", ref edit_issue_deadline);
                fromJson(data, "edit_issue_assignee", ref edit_issue_assignee);
                fromJson(data, "edit_issue_reporter", ref edit_issue_reporter);
                fromJson(data, "edit_issue_watchers", ref edit_issue_watchers);
                fromJson(data, "edit_issue_visibility", ref edit_issue_visibility);
                fromJson(data, "tag_issue", ref tag_issue);
                fromJson(data, "create_new_tags", ref create_new_tags);
                fromJson(data, "manage_issue_tags_across_project", ref rename_and_remove_tags);
                fromJson(data, "edit_issue_markup", ref edit_issue_markup);
                fromJson(data, "delete_issue", ref delete_issue);
                fromJson(data, "manage_project_rights", ref manage_project_rights);
                fromJson(data, "revert_project_to_older_revision", ref revert_project_to_older_revision);
                fromJson(data, "manage_issue_filter_set", ref edit_issue_filter_preset);
                fromJson(data, "manage_export_sheets_to_pdf", ref export_sheets_to_pdf);
                fromJson(data, "manage_export_project_to_exe", ref export_project_to_exe);
                fromJson(data, "manage_issue_preset", ref manage_issue_preset);
                fromJson(data, "export_to_ifc", ref export_to_ifc);
                fromJson(data, "manage_favorite_property_set", ref manage_favorite_property_set);
                fromJson(data, "manage_search_set", ref manage_search_set);
                fromJson(data, "manage_object_properties", ref manage_object_properties);
                fromJson(data, "assign_object_properties", ref assign_object_properties);
                fromJson(data, "manage_appearance_templates", ref manage_appearance_templates);
                fromJson(data, "allow_clash_sync", ref allow_clash_sync);
                fromJson(data, "clash_test_admin", ref clash_test_admin);
                fromJson(data, "create_clash_test", ref create_clash_test);
                fromJson(data, "view_public_clash_test", ref view_public_clash_test);
            }

            public Permissions()
            {
            }
        }

        /// <summary>
        /// Counts of the projects and members attached to the role, read from "projects" and
        /// "members".
        /// </summary>
        public class Stats
        {
            public int projects;
            public int members;

            public Stats(JsonElement data)
            {
                data.TryGetValue("projects", out projects);
                data.TryGetValue("members", out members);
            }

            public Stats()
            {
            }
        }

        public EdAccessRoleHeader header { get; private set; }

        public Permissions permissions { get; private set; }

        public Stats stats { get; private set; }

        /// <summary>
        /// All three parts must be present and the header Id positive; a role built from a header
        /// alone is invalid until permissions and stats are set.
        /// </summary>
        public bool IsValid()
        {
            if (header != null && permissions != null && stats != null)
            {
                return header.Id > 0;
            }
            return false;
        }

        public void set(EdAccessRoleHeader header)
        {
            this.header = header;
        }

        public void set(Permissions permissions)
        {
            this.permissions = permissions;
        }

        public void set(Stats stats)
        {
            this.stats = stats;
        }

        public void set(EdAccessRole other)
        {
            set(other.header);
            set(other.permissions);
            set(other.stats);
        }

        /// <summary>
        /// Fills only permissions and stats, from the "permissions" and "statistics" objects; the
        /// header is not touched, and parts whose key is missing keep their current value.
        /// </summary>
        public void set(JsonElement data)
        {
            JsonElement value = default;
            if (data.TryGetValue("permissions", ref value))
            {
                permissions = new Permissions(value);
            }
            if (data.TryGetValue("statistics", ref value))
            {
                stats = new Stats(value);
            }
        }

        public EdAccessRole(EdAccessRoleHeader header)
        {
            this.header = header;
        }
    }
    /// <summary>
    /// Holds the answer to an invite: the link, the used and total slots, and one Member entry per
    /// e-mail.
    /// </summary>
    public class ProjectTeamRoleInviteResult
    {
        public class Member
        {
            public enum Category
            {
                Invited,
                Added,
                Guests,
                Changed
            }

            public Category category;

            public string email;

            /// <summary>
            /// Not filled by the JSON constructor, so it stays null for members read from JSON.
            /// </summary>
            public Result result;
        }

        public int slots_busy;

        public int slots_total;

        public string link;

        public List<Member> members = new List<Member>();

        public ProjectTeamRoleInviteResult() { }

        /// <summary>
        /// Reads an invite answer as ProjectTeamRoleInvite2 (RevisionControl.LicenseInviteDevices) does: link, slots
        /// busy/total and the e-mails listed under invited, added, guests and changed, in that order.
        /// </summary>
        public ProjectTeamRoleInviteResult(System.Text.Json.JsonElement data)
        {
            data.TryGetValue("link", out link);
            // When "slots" is missing, slots_busy and slots_total keep their default 0.
            if (data.TryGetValue("slots", out System.Text.Json.JsonElement slots))
            {
                slots.TryGetValue("busy", out slots_busy);
                slots.TryGetValue("total", out slots_total);
            }
            // A category whose value is not an array is skipped, and so is any array entry that is
            // not a string. The same e-mail listed under two categories produces two members.
            foreach (var (tag, cat) in new[] { ("invited", Member.Category.Invited), ("added", Member.Category.Added),
                                               ("guests", Member.Category.Guests), ("changed", Member.Category.Changed) })
                if (data.TryGetValue(tag, out System.Text.Json.JsonElement emails) && emails.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var email in emails.EnumerateArray())
                        if (email.TryGetString(out string str))
                            members.Add(new Member { category = cat, email = str });
        }
    }
    /// <summary>
    /// One login session read from JSON; text fields default to empty and both timestamps to
    /// DateTime.MaxValue when missing or unparsable.
    /// </summary>
    public struct Session
    {
        public struct Place
        {
            public string Country;
            public string City;

            public Place(JsonElement json)
            {
                // Both strings start empty, so a place object lacking "country" or "city" yields
                // empty text rather than null.
                Country = (City = string.Empty);
                if (json.TryGetValue("country", out string value))
                {
                    Country = value;
                }
                if (json.TryGetValue("city", out value))
                {
                    City = value;
                }
            }
        }

        /// <summary>
        /// Client details of a session: operating system, user and device text.
        /// </summary>
        public struct Other
        {
            public string Os;
            public string User;
            public string Device;

            public Other(JsonElement json)
            {
                Os = (User = (this.Device = string.Empty));
                if (json.TryGetValue("os", out string value))
                {
                    Os = value;
                }
                if (json.TryGetValue("user", out value))
                {
                    User = value;
                }
                if (json.TryGetValue("device", out value))
                {
                    this.Device = value;
                }
                // The user values "Unknown" and "mobile" are replaced by an empty string, so
                // callers see the same value as for a missing user.
                if (string.Equals(User, "Unknown") || string.Equals(User, "mobile"))
                {
                    User = string.Empty;
                }
            }
        }

        public string DeviceID;

        public string UUID;

        public DateTime CreatedAt;

        public DateTime UpdatedAt;

        public string Source;

        public string LoginIp;

        public string LastIp;

        public Other other;

        public Place LoginPlace;

        public Place LastPlace;

        public Session(JsonElement json)
        {
            UUID = string.Empty;
            // DateTime.MaxValue marks a time that was absent or failed DateTime.TryParse, which
            // uses the current culture's formats.
            CreatedAt = (UpdatedAt = DateTime.MaxValue);
            Source = (LoginIp = (LastIp = string.Empty));
            // Unlike the nested constructors, default structs hold null strings, so when "other",
            // "loginPlace" or "lastPlace" is absent their text fields are null, not empty.
            other = default(Other);
            LoginPlace = default(Place);
            LastPlace = default(Place);
            // A missing "deviceId" gives the text "Unknown" instead of an empty string.
            if (json.TryGetValue("deviceId", out string value))
            {
                DeviceID = value;
            }
            else
            {
                DeviceID = "Unknown";
            }
            if (json.TryGetValue("uuid", out value))
            {
                UUID = value;
            }
            if (json.TryGetValue("createdAt", out value) && value != null && DateTime.TryParse(value, out var result))
            {
                CreatedAt = result;
            }
            if (json.TryGetValue("updatedAt", out value) && value != null && DateTime.TryParse(value, out result))
            {
                UpdatedAt = result;
            }
            if (json.TryGetValue("source", out value))
            {
                Source = value;
            }
            if (json.TryGetValue("loginIp", out value))
            {
                LoginIp = value;
            }
            if (json.TryGetValue("lastIp", out value))
            {
                LastIp = value;
            }
            // One element is reused for the three nested objects; each nested constructor runs
            // only when its own lookup succeeds.
            JsonElement data = default;
            if (json.TryGetValue("other", ref data))
            {
                other = new Other(data);
            }
            if (json.TryGetValue("loginPlace", ref data))
            {
                LoginPlace = new Place(data);
            }
            if (json.TryGetValue("lastPlace", ref data))
            {
                LastPlace = new Place(data);
            }
        }
    }
    /// <summary>
    /// Profile data for one user as returned by the service, including the two-factor method and
    /// whether the account is still pending.
    /// </summary>
    public class UserDataInfo
    {
        public string email;

        public string firstname;

        public string lastname;

        public string avatar;

        public bool receiveemails;

        public bool is_employee;

        public bool pending;

        public string twoFactorMethod;

        /// <summary>
        /// Copies only the first name, last name and avatar into the team user.
        /// </summary>
        public void Update(global::ralveto.Project.TeamUser teamUser)
        {
            teamUser.Set(firstname, lastname, avatar);
        }

        /// <summary>
        /// Reads all fields from data; text fields are written through their out parameters, while
        /// the two booleans use the ref form of the lookup.
        /// </summary>
        public void set(JsonElement data)
        {
            data.TryGetValue("email", out email);
            data.TryGetValue("firstname", out firstname);
            data.TryGetValue("lastname", out lastname);
            data.TryGetValue("avatar", out avatar);
            data.TryGetValue("receiveemails", ref receiveemails);
            data.TryGetValue("is_employee", ref is_employee);
            // pending is only ever set to true here, never cleared, so calling set again with a
            // different role keeps an earlier true.
            data.TryGetValue("role", out string value);
            if ("pending".Equals(value))
            {
                pending = true;
            }
            data.TryGetValue("twoFactorMethod", out twoFactorMethod);
        }
    }
}
