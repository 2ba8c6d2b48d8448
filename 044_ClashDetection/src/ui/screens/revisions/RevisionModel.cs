/*
 * Wraps one revision's raw data, state and display order, and owns a pooled RevisionView under the
 * holder element. Repaint(y, width) spawns the view on first use and lays it out. The
 * parameterless Repaint only refreshes a view that already exists, so changes to Raw or State
 * before layout create nothing. The view's single and double clicks come out as OnWasSelected and
 * OnWasOpened. Release detaches the view and returns it to the pool.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.screens.revisions
{
    public sealed class RevisionModel
    {
        private RawData _raw;
        private RevisionModelStateEnum _state;
        private readonly iGUIElement holder;
        private readonly RevisionView viewPrefab;
        private RevisionView _view;

        public RawData Raw
        {
            get
            {
                return _raw;
            }
            private set
            {
                // RawData is a class, so this is a reference compare: assigning a new object with
                // equal fields still repaints.
                if (_raw == value)
                {
                    return;
                }
                _raw = value;
                Repaint();
            }
        }
        public long Revision
        {
            get
            {
                // Throws if Raw is null, since Raw is read without a check. The same holds for
                // Author, Date and Version.
                return Raw.Revision;
            }
        }
        public string Author
        {
            get
            {
                return Raw.Author;
            }
        }
        public DateTime Date
        {
            get
            {
                return Raw.Date;
            }
        }

        public string Version
        {
            get
            {
                return Raw.Version;
            }
        }

        public RevisionModelStateEnum State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state == value)
                {
                    return;
                }
                _state = value;
                Repaint();
            }
        }

        public int Order { get; set; }

        public RevisionModel(RawData raw, iGUIElement parent, RevisionView prefab)
        {
            this.holder = parent;
            this.viewPrefab = prefab;
            // Going through the setter calls Repaint, which does nothing here because no view
            // exists yet.
            Raw = raw;
        }

        private void Select()
        {
            OnWasSelected?.Invoke(this);
        }

        public event Action<RevisionModel> OnWasSelected;

        private void Open()
        {
            OnWasOpened?.Invoke();
        }

        public event Action OnWasOpened;

        public RevisionView View
        {
            get
            {
                return this._view;
            }
            // The old view is unparented, its click handlers are removed and it is returned to the
            // pool. This stops a reused view from still calling this model.
            private set
            {
                if (_view == value)
                {
                    return;
                }

                if (_view != null)
                {
                    _view.transform.parent = null;
                    _view.OnSingleClick -= Select;
                    _view.OnDoubleClick -= Open;
                    ElementsPool.Release(_view);
                }
                _view = value;
            }
        }

        private RevisionView Spawn()
        {
            // Taken from the pool, so Reset clears whatever state an earlier owner left on it.
            var view = ElementsPool.Spawn(viewPrefab, holder.transform);
            view.Reset();
            // For example, Order 3, revision 12 and author "dev" give the name "3#12.dev".
            view.name = string.Format("{0}#{1}.{2}", Order, Revision, Author);
            view.OnSingleClick += Select;
            view.OnDoubleClick += Open;
            
            return view;
        }

        /// <summary>
        /// The first call spawns the view. Each call then passes position, width and order along
        /// with the data.
        /// </summary>
        public void Repaint(float y, float width)
        {
            if (View == null)
            {
                View = Spawn();
            }
            View.Refresh(Revision, State, Author, Date, y, width, Order);
        }

        public void Repaint()
        {
            if (View == null)
            {
                return;
            }
            View.Refresh(Revision, State, Author, Date);
        }

        public void Release()
        {
            View = null;
        }

        public class RawData
        {
            public long Revision;
            public string Author;
            public DateTime Date;
            public string Version;
        }
    }
}
