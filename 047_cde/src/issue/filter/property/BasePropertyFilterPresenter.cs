/*
 * List filter presenter for filters backed by a single marker property. It keeps the property it
 * serves and rebuilds its items when that property changes, when the clash-existence flag changes
 * or when another project is loaded.
 */
using vim;

namespace issue.filter.property
{
    public abstract class BasePropertyFilterPresenter : BaseListFilterPresenter<LocalizableData>
    {
        private Marker.PropEnum thisProp;

        public BasePropertyFilterPresenter(IssueFilterRuleType ruleType, IssueFilterSet filterSet, Marker.PropEnum prop) : base(ruleType, filterSet)
        {
            this.thisProp = prop;
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            Marker.api.OnPropChanged += HandlePropChanged;
            Marker.api.OnClashesExistChanged += RefreshFromData;
            Markers2.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
        }

        /// <summary>
        /// Must detach the same three handlers Subscribe attached.
        /// </summary>
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            Marker.api.OnPropChanged -= HandlePropChanged;
            Marker.api.OnClashesExistChanged -= RefreshFromData;
            Markers2.Instance.OnLoadedProjectChanged -= HandleLoadedProjectChanged;
        }

        /// <summary>
        /// Changes to other properties are ignored, so each subclass refreshes only for its own
        /// property.
        /// </summary>
        private void HandlePropChanged(Marker.PropEnum prop)
        {
            if (prop == thisProp)
            {
                RefreshFromData();
            }
        }

        private void HandleLoadedProjectChanged(ralveto.Project p)
        {
            RefreshFromData();
        }
    }
}
