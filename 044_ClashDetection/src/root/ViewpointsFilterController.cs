/*
 * Shows scene-change-type toggles that edit the flag filter of the viewpoints manager. When an
 * item is actioned, its type's flag is flipped in the filter; if no scene root is loaded, nothing
 * changes. Refresh hides the panel when it is not visible. Otherwise it copies the current filter
 * onto the items and blocks interaction while no root is loaded. Setting IsVisible raises
 * VisibilityWasChanged only on an actual change and does not call Refresh itself.
 */
using System;
using aux;
using documents;
using UnityEngine;

namespace root
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class ViewpointsFilterController : MonoBehaviour
    {
        [NonSerialized] private RectTransform holder;

        [Header("Scene change types")]
        [SerializeField] private CanvasGroup sceneChangeTypeGroupBlocker;
        [SerializeField] private ui5.RadioGroupItem5[] sceneChangeTypeGroup;

        private bool _isVisible;
        public event Action VisibilityWasChanged;
        
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                {
                    return;
                }
                _isVisible = value;
                VisibilityWasChanged?.Invoke();
            }
        }

        private void Start()
        {
            // RequireComponent ensures this object has a RectTransform, so the cast yields the
            // panel's own rect.
            holder = transform as RectTransform;

            foreach (var item in sceneChangeTypeGroup)
            {
                item.OnAction += id =>
                {
                    if (Scene.vimRoot == null)
                    {
                        return;
                    }
                    
                    var vpManager = Scene.vimRoot.ViewpointsManager;
                    var filter = vpManager.SceneChangeTypeFilter;
                    var choice = EnumUtil.FromInt<SceneChangeTypeEnum>(id);
                    // If the filter already holds the chosen flag, it is removed; otherwise it is
                    // added. Clicking the same item twice therefore restores the original filter.
                    vpManager.SceneChangeTypeFilter = filter.HasInt(choice) ? filter.RemoveInt(choice) : filter.AddInt(choice);
                };
            }

            // Each scene load clears the filter to None, so no change type stays selected.
            SceneLoader.Instance.SceneLoaded += () => Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
        }

        public void Refresh()
        {
            // The active state follows IsVisible before the early return, so the panel is also
            // hidden when Refresh runs after visibility turns off.
            holder.gameObject.SetActive(IsVisible);
            if (!IsVisible) return;

            sceneChangeTypeGroupBlocker.interactable = Scene.vimRoot != null;
            // With no loaded root, the filter is treated as All and the items are shown against
            // it, while the blocker above stops any edits.
            var sceneChangeTypeFilter = Scene.vimRoot != null
                ? Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter
                : SceneChangeTypeEnum.All;
            
            foreach (var item in sceneChangeTypeGroup)
            {
                // Item ids that do not map to a valid type fall back to every flag except
                // None.
                var typeEnum = EnumUtil.FromInt<SceneChangeTypeEnum>(item.Id, ~SceneChangeTypeEnum.None);
                item.IsSelected.Value = sceneChangeTypeFilter.HasInt(typeEnum);
            }
        }
    }
}
