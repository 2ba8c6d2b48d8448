/*
 * Drives a drop-down in which a title toggle button opens or closes an item container, and opening
 * it triggers Refresh. Refresh runs BuildList as a coroutine, which asks the assigned ListBuilder
 * to recreate the items only when a rebuild is pending, parents each new item under the container
 * and then reselects the item whose Id matches the title shown before the build. SelectedItem
 * unselects the previous item, selects the new one and mirrors its Id into the title.
 */
using System;
using System.Collections;
using iGUI;
using UnityEngine;

namespace DropDownList
{
    [RequireComponent(typeof(iGUIElement))]
    public abstract class iGUIListManager : MonoBehaviour
    {
        public iGUIToggleButtonExtented titleButton;
        public iGUIContainer itemList;
        private iGUIElement holder;
        private bool _needRebuild = true;
        private iGUIListItem _selectedItem;
        public ListBuilder ListBuilder;
        private Coroutine coroutine;

        public bool Visible
        {
            get
            {
                if (itemList == null)
                {
                    return false;
                }
                return itemList.enabled;
            }
            set
            {
                // Both references are required; showing also sets the title button's state to 1
                // and hiding sets it to 0, keeping the toggle in step with the list.
                if (itemList == null || titleButton == null)
                {
                    return;
                }
                if (itemList.enabled == value)
                {
                    return;
                }
                itemList.setEnabled(value);
                titleButton.CurrentState = value ? 1 : 0;

                // Only opening refreshes, and Refresh itself skips the rebuild when none is
                // pending.
                if (value)
                {
                    Refresh();
                }
            }
        }

        public string Title
        {
            get
            {
                if (titleButton == null)
                {
                    return string.Empty;
                }
                return titleButton.label.text;
            }
            set
            {
                if (titleButton == null)
                {
                    return;
                }
                titleButton.label.text = value;
            }
        }

        protected virtual void Awake()
        {
            holder = GetComponent<iGUIElement>();
            // Whenever the holder raises its enable callback, the list is collapsed.
            holder.enableCallback += (element) =>
            {
                Visible = false;
            };
            if (titleButton != null)
            {
                titleButton.clickCallback += clickCallback;
            }
        }

        /// <summary>
        /// The base handling only collapses the list.
        /// </summary>
        public virtual void ProcessItem(iGUIListItem item)
        {
            Visible = false;
        }

        public iGUIListItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (_selectedItem == value)
                {
                    return;
                }
                if (_selectedItem != null)
                {
                    _selectedItem.UnSelect();
                }

                _selectedItem = value;

                if (_selectedItem != null)
                {
                    _selectedItem.Select();
                }

                // With no selection the title falls back to the placeholder text from
                // aux.UserText.
                Title = _selectedItem != null ? _selectedItem.Id : aux.UserText.selectDropDownListItem;
            }
        }

        protected bool NeedRebuild
        {
            get
            {
                // The flag is sticky: a Dirty report ORs it to true and only a finished build
                // clears it, e.g. false with Dirty true gives true, which stays true even if Dirty
                // later reads false.
                _needRebuild |= ListBuilder != null ? ListBuilder.Dirty : false;
                return _needRebuild;
            }
        }

        protected IEnumerator BuildList(Action<bool> finishCallBack)
        {
            if (NeedRebuild == false)
            {
                finishCallBack?.Invoke(false);
                yield break;
            }
            // Clearing comes before the ListBuilder check, so a missing builder leaves an empty
            // list, reports false and keeps the rebuild pending.
            ClearList();
            if (ListBuilder == null)
            {
                finishCallBack?.Invoke(false);
                yield break;
            }
            Action<iGUIListItem> action = (item) =>
            {
                AddItem2Gallery(item);
            };

            IEnumerator listBuilder = ListBuilder.BuildList(action);
            // Forwarding each yielded value lets the builder's own waits run inside this
            // coroutine.
            while (listBuilder.MoveNext())
            {
                yield return listBuilder.Current;
            }
            iGUIElement root = itemList;
            root.refreshRect();

            // Only a completed build clears the pending flag and reports true.
            _needRebuild = false;
            finishCallBack?.Invoke(true);
        }

        protected void Select(string id)
        {
            iGUIListItem item = Find(id);
            SelectedItem = item;
        }

        protected virtual void clickCallback(iGUIElement caller)
        {
            Visible = !Visible;
        }

        protected iGUIListItem Find(string id)
        {
            if (itemList == null || itemList.itemCount == 0)
            {
                return null;
            }
            foreach (var item in itemList.items)
            {
                var listItem = item.GetComponent<iGUIListItem>();
                if (listItem == null)
                {
                    continue;
                }

                // Ids match without regard to case, and the first matching child wins.
                if (listItem.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                {
                    return listItem;
                }
            }
            return null;
        }

        public void Refresh()
        {
            // A build that is already running is not started a second time.
            if (coroutine != null)
            {
                return;
            }
            // Title is captured before the build, since ClearList resets it to the placeholder.
            string selectId = Title;
            bool finished = false;
            Action<bool> action = (result) =>
            {
                if (result)
                {
                    // Selection is restored only after a real rebuild; when nothing was rebuilt
                    // the items and the selection stay as they were.
                    Select(selectId);
                }
                finished = true;
                coroutine = null;
            };

            var buildListEnumerator = BuildList(action);
            Coroutine started = StartCoroutine(buildListEnumerator);
            // A builder that never yields, such as ResolutionListBuilder, lets the whole build
            // finish inside StartCoroutine; the callback has then already cleared coroutine, and
            // storing the returned handle would leave it set, making every later Refresh return
            // early.
            if (!finished)
            {
                coroutine = started;
            }
        }

        private void AddItem2Gallery(iGUIListItem item)
        {
            if (item == null)
            {
                return;
            }
            item.controller = this;
            item.transform.parent = itemList.transform;
        }

        private void ClearList()
        {
            // When an item was selected, resetting first unselects it and puts the placeholder
            // into the title; with nothing selected the setter returns early and the title is
            // kept.
            SelectedItem = null;
            if (itemList != null && itemList.itemCount > 0)
            {
                itemList.removeAll();
            }
        }

        private static void ArrangeItems(iGUIContainer container)
        {
            float Y = 0f;
            foreach (var item in container.items)
            {
                item.setY(Y);
                Rect rect = item.getAbsoluteRectNonScaled();
                Y = Y + rect.height;
            }
            container.refreshRect();
        }
    }
}
