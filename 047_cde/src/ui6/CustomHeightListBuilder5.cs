/*
 * Connects the custom-height list builder to a Unity ScrollRect. Viewport height, top offset and
 * content height are read and written through UIHelperShared.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui6 {
    public class CustomHeightListBuilder5 : CustomHeightListBuilder {
        [SerializeField] public ScrollRect scrollView;
        private float lastAreaHeight = 0f;

        protected override float GetContentHeight() {
            return scrollView.viewport.rect.height;
        }

        protected override float GetScrollPosition() {
            return UIHelperShared.TopOffset(scrollView);
        }

        protected override void SetScrollPosition(float pos) {
            UIHelperShared.SetTopOffset(scrollView, pos);
        }

        public event Action<float> OnAreaHeightChanged;
        protected override void SetAreaHeight(float areaHeight) {
            UIHelperShared.SetAreaHeightNoRebuild(areaHeight, scrollView, scrollView.content, scrollView.transform as RectTransform);
            // OnAreaHeightChanged fires only when the content height changes by more than 0.1. For
            // example, 500 to 500.05 stays silent, while 500 to 501 fires.
            if (Math.Abs(scrollView.content.rect.height - lastAreaHeight) > 0.1f) {
                lastAreaHeight = scrollView.content.rect.height;
                OnAreaHeightChanged?.Invoke(lastAreaHeight);
            }
        }

        /// <summary>
        /// Marks the list dirty only when top or bottom actually changes, so repeated calls with
        /// equal values cause no relayout.
        /// </summary>
        public void SetPadding(int top, int bottom) {
            var isDirty = this.top != top || this.bottom != bottom;

            this.top = top;
            this.bottom = bottom;

            if (isDirty) {
                SetDirty();
            }
        }
    }
   
}
