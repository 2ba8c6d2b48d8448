/*
 * Decides whether a field can be edited when several issues are selected at once. Each checker
 * first requires the project to be changeable, reading the injected flag on every call. The
 * parameterless HasAccess then needs at least one issue in the shared IssuesHolder to pass the
 * checker's own per-issue test. HasAccess(issue) applies that same test to one issue only. The
 * concrete checkers differ only in that per-issue test: a given operation, watcher editing, issue
 * type, status change, or a stamp operation on stamp issues.
 */
using vim;

namespace info
{
    /// <summary>
    /// Basic multiple issue access checker for editable fields.
    /// Summary:
    /// - Checks if project can be changed
    /// - Checks if one of the issues has the same access
    /// </summary>
    public abstract class IssueMultipleInfoAccessCheckerBase : IAccessChecker
    {
        /// <summary>
        /// Kept as the holder rather than its list, and issues.list is read on each check, so a
        /// list swapped in through IssuesHolder.Refresh is used by the next check.
        /// </summary>
        protected IssuesHolder issues;
        /// <summary>
        /// Value is read at check time and not stored here, so a change in the project flag affects
        /// the next call.
        /// </summary>
        private readonly IHasValue<bool> projectChangeable;

        public abstract bool HasAccess();
        protected abstract bool HasFieldAccess(MarkerComponent issue);
        
        protected IssueMultipleInfoAccessCheckerBase(IssuesHolder issues, IHasValue<bool> projectChangeable)
        {
            this.issues = issues;
            this.projectChangeable = projectChangeable;
        }

        /// <summary>
        /// Tells whether an issue carries this field at all; every issue does unless a subclass
        /// narrows it, as the stamp checker does.
        /// </summary>
        protected virtual bool IssueHasField(MarkerComponent issue)
        {
            return true;
        }
    
        protected bool HasProjectAccess() {
            return projectChangeable.Value;
        }

        /// <summary>
        /// List.Exists stops at the first issue that passes. Example: with three issues where only
        /// the second passes, the result is true. With an empty selection it returns false, so
        /// HasAccess denies access even when the project is changeable.
        /// </summary>
        protected bool HasFieldAccessForAtLeastOneIssue() {
            return issues.list.Exists(HasFieldAccess);
        }
    }
    
    /// <summary>
    /// Checks multiple issue access for editable fields
    /// </summary>
    public sealed class IssueMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccessChecker
    {
        private readonly Marker.OP operation;

        public IssueMultipleInfoAccessChecker(IssuesHolder issues, IHasValue<bool> projectChangeable, Marker.OP operation) : base(issues, projectChangeable)
        {
            this.operation = operation;
        }

        protected override bool HasFieldAccess(MarkerComponent issue)
        {
            // The per-issue test is the single operation fixed at construction, checked against
            // the issue's data.
            return MarkersHelperShared.IsEnabled(operation, issue.data);
        }

        public override bool HasAccess() {
            return HasProjectAccess() && HasFieldAccessForAtLeastOneIssue();
        }

        /// <summary>
        /// Public rather than an explicit interface member, so callers holding this concrete type
        /// can test one issue directly; the at-least-one rule does not apply here.
        /// </summary>
        public bool HasAccess(MarkerComponent issue) {
            return HasProjectAccess() && HasFieldAccess(issue);
        }
    }

    /// <summary>
    /// Checks multiple issue watchers access for editable fields
    /// </summary>
    public sealed class IssueIAmWatcherMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccessChecker
    {
        public IssueIAmWatcherMultipleInfoAccessChecker(IssuesHolder issues, IHasValue<bool> projectChangeable) : base(issues, projectChangeable)
        {
        }

        public override bool HasAccess()
        {
            return HasProjectAccess() && HasFieldAccessForAtLeastOneIssue();
        }

        protected override bool HasFieldAccess(MarkerComponent issue)
        {
            // Either the general watcher-edit right or EditIAmWathcher is enough for an issue to
            // count.
            return MarkersHelperShared.IsEnabled(Marker.OP.EditWatchers, issue.data) 
                || MarkersHelperShared.IsEnabled(Marker.OP.EditIAmWathcher, issue.data);
        }

        bool IIssueFieldAccessChecker.HasAccess(MarkerComponent issue)
        {
            return HasProjectAccess() && HasFieldAccess(issue);
        }
    }

    /// <summary>
    /// Checks multiple issue type access for editable fields
    /// </summary>
    public sealed class IssueTypeMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccessChecker
    {
        public IssueTypeMultipleInfoAccessChecker(IssuesHolder issues, IHasValue<bool> projectChangeable) : base(issues, projectChangeable)
        {
        }

        public override bool HasAccess() {
            return HasProjectAccess() && HasFieldAccessForAtLeastOneIssue();
        }
        
        protected override bool HasFieldAccess(MarkerComponent issue) {
            // A new IssueTypeAccessChecker is built for each issue and asked through the
            // IAccessChecker interface.
            return ((IAccessChecker)new IssueTypeAccessChecker(issue.data)).HasAccess();
        }

        bool IIssueFieldAccessChecker.HasAccess(MarkerComponent issue) {
            return HasProjectAccess() && HasFieldAccess(issue);
        }
    }

    /// <summary>
    /// Checks multiple issue status access for editable fields
    /// </summary>
    public sealed class IssueStatusMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccessChecker {
        public IssueStatusMultipleInfoAccessChecker(IssuesHolder issues, IHasValue<bool> projectChangeable) : base(issues, projectChangeable) {
        }
        
        public override bool HasAccess() {
            return HasProjectAccess() && HasFieldAccessForAtLeastOneIssue();
        }
        
        protected override bool HasFieldAccess(MarkerComponent issue) {
            return MarkersHelperShared.CanChangeStatus(issue.data);
        }

        bool IIssueFieldAccessChecker.HasAccess(MarkerComponent issue) {
            return HasProjectAccess() && HasFieldAccess(issue);
        }
    }

    /// <summary>
    /// Checks multiple stamp instance access for editable fields
    /// </summary>
    public sealed class StampInstanceMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccessChecker
    {
        private readonly Marker.OP stampOperation;

        public StampInstanceMultipleInfoAccessChecker(Marker.OP stampOperation, IssuesHolder issues, IHasValue<bool> projectChangeable) : base(issues, projectChangeable)
        {
            this.stampOperation = stampOperation;
        }

        public override bool HasAccess()
        {
            return HasProjectAccess() && HasFieldAccessForAtLeastOneIssue();
        }
        
        /// <summary>
        /// The stamp operation must be enabled and the issue must be a stamp; a non-stamp issue
        /// never grants access, even when the operation is enabled on it.
        /// </summary>
        protected override bool HasFieldAccess(MarkerComponent issue) {
            return 
                Marker.api.IsEnable(issue.data, stampOperation)
                && StampsHelperShared.IsStamp(issue.data);
        }

        /// <summary>
        /// Narrows the field to stamp issues only, replacing the default that every issue has it.
        /// </summary>
        protected override bool IssueHasField(MarkerComponent issue) {
            return StampsHelperShared.IsStamp(issue.data);
        }

        bool IIssueFieldAccessChecker.HasAccess(MarkerComponent issue) {
            return HasProjectAccess() && HasFieldAccess(issue);
        }
    }
}
