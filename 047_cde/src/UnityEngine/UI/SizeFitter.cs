using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Resizes a RectTransform to fit a maximum size.
    /// </summary>
    [ExecuteAlways, RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class SizeFitter : UIBehaviour, ILayoutSelfController
    {
        /// <summary>
        /// Cached on first use through the RectTransform property so GetComponent runs once per
        /// component.
        /// </summary>
        private RectTransform _rect;
        private bool delayedSetDirty = false;
        private DrivenRectTransformTracker m_Tracker;
        private bool ignoreRectChanges = false;
        /// <summary>
        /// The size to clamp against.
        /// </summary>
        public Vector2 MaxSize
        {
            get { return _maxSize; }
            set
            {
                // Only a real change triggers a resize, so setting the same value every frame
                // costs nothing.
                if (SetPropertyUtility.SetStruct(ref _maxSize, value)) UpdateRect();
            }
        }
        [SerializeField] private Vector2 _maxSize = Vector2.zero;
        /// <summary>
        /// Anchor used for both anchorMin and anchorMax on each clamped axis; the default (0, 1)
        /// pins the rect to the parent's top-left.
        /// </summary>
        [SerializeField] private Vector2 _anchor = new Vector2(0f, 1f);

        protected SizeFitter()
        {
        }

        /// <summary>
        /// Called when the object is enabled.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateRect();
        }
        /// <summary>
        /// Inactive unless at least one MaxSize axis is positive, so UpdateRect does nothing when
        /// no limit is set.
        /// </summary>
        public override bool IsActive()
        {
            return base.IsActive() && (MaxSize.x > 0 || MaxSize.y > 0);
        }
        /// <summary>
        /// Disables the component when it sits on a root canvas that is not in world space.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            // A root screen-space canvas has its size set by the screen, so the component switches
            // itself off there instead of fighting it.
            if (!IsComponentValidOnObject())
            {
                enabled = false;
            }
        }
        /// <summary>
        /// Called when the object is disabled.
        /// </summary>
        protected override void OnDisable()
        {
            // Releasing the driven properties makes the anchors and size editable again; the
            // rebuild lets the layout system restore its own values.
            m_Tracker.Clear();
            LayoutRebuilder.MarkLayoutForRebuild(RectTransform);
            base.OnDisable();
        }
        private RectTransform RectTransform
        {
            get
            {
                if (_rect == null)
                    _rect = GetComponent<RectTransform>();
                return _rect;
            }
        }
        /// <summary>
        /// Update the rect based on the delayed dirty.
        /// Got around the issue of calling sendMessage from OnValidate or OnEnable functions.
        /// </summary>
        protected virtual void Update()
        {
            // Resize work queued here runs on the next frame instead of inside the callback that
            // requested it.
            if (delayedSetDirty)
            {
                delayedSetDirty = false;
                UpdateRect();
            }
        }
        /// <summary>
        /// Method called when the underlying RectTransform dimensions change.
        /// </summary>
        protected override void OnRectTransformDimensionsChange()
        {
            UpdateRect();
        }
        /// <summary>
        /// Method called when the parent of the underlying RectTransform changes.
        /// </summary>
        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            UpdateRect();
        }
        /// <summary>
        /// Method called when needs to update the RectTransform.
        /// </summary>
        private void UpdateRect()
        {
            // ignoreRectChanges blocks re-entry: setting the size inside UpdateSize raises
            // OnRectTransformDimensionsChange, which would otherwise recurse.
            if (!IsActive() || !IsComponentValidOnObject() || ignoreRectChanges)
            {
                return;
            }
            UpdateSize();
        }
        /// <summary>
        /// Updates the size of the rect.
        /// </summary>
        private void UpdateSize()
        {
            ignoreRectChanges = true;
            // Clearing first drops drivers for an axis whose MaxSize has since become zero, so
            // that axis is editable again.
            m_Tracker.Clear();
            Vector2 parentSize = GetParentSize();
            // Both anchors on an axis are set to the same value so sizeDelta equals the real
            // width; for example, a 800 wide parent with MaxSize.x 500 gives width 500, and a 300
            // wide parent gives 300.
            if (MaxSize.x > 0)
            {
                m_Tracker.Add(this, RectTransform, DrivenTransformProperties.AnchorMinX);
                m_Tracker.Add(this, RectTransform, DrivenTransformProperties.AnchorMaxX);
                m_Tracker.Add(this, RectTransform, DrivenTransformProperties.SizeDeltaX);
                RectTransform.anchorMin = new Vector2(_anchor.x, RectTransform.anchorMin.y);
                RectTransform.anchorMax = new Vector2(_anchor.x, RectTransform.anchorMax.y);
                // With no RectTransform parent, parentSize is zero and the clamped size becomes
                // zero.
                float x = Mathf.Min(parentSize.x, MaxSize.x);
                RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, x);
            }
            if (MaxSize.y > 0)
            {
                m_Tracker.Add(this, RectTransform, DrivenTransformProperties.AnchorMinY);
                m_Tracker.Add(this, RectTransform, DrivenTransformProperties.AnchorMaxY);
                m_Tracker.Add(this, RectTransform, DrivenTransformProperties.SizeDeltaY);
                RectTransform.anchorMin = new Vector2(RectTransform.anchorMin.x, _anchor.y);
                RectTransform.anchorMax = new Vector2(RectTransform.anchorMax.x, _anchor.y);
                float y = Mathf.Min(parentSize.y, MaxSize.y);
                RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y);
            }
            // Not reset in a finally block, so an exception above would leave later updates
            // ignored.
            ignoreRectChanges = false;
        }
        private Vector2 GetParentSize()
        {
            RectTransform parent = RectTransform.parent as RectTransform;
            if (parent)
            {
                return parent.rect.size;
            }
            return Vector2.zero;
        }
        /// <summary>
        /// Called by the layout system.
        /// </summary>
        public virtual void SetLayoutHorizontal()
        {
        }
        /// <summary>
        /// Called by the layout system.
        /// </summary>
        public virtual void SetLayoutVertical()
        {
        }
        /// <summary>
        /// Only a Canvas on this same GameObject is checked, not one on a parent.
        /// </summary>
        private bool IsComponentValidOnObject()
        {
            Canvas canvas = this.gameObject.GetComponent<Canvas>();
            if (canvas && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace)
            {
                return false;
            }
            return true;
        }
    }
}
