/*
 * Resizes an iGUI area to fit its active children by summing their sizes with padding and margins,
 * then clamping the result between minimalSize and a maximum set from outside. Start requests a
 * refresh, which Update carries out once the holder is visible, and each rect refresh of the
 * holder recomputes the size directly. SetMaxSize passes a size limit down through nested fitters;
 * the horizontal layout group uses it to share its width. Subclasses override Width and Height to
 * measure other content.
 */
using System.Collections.Generic;
using System.Linq;
using iGUI;
using UnityEngine;

namespace ui.common
{
    public class ui3ContentSizeFitter : AreaController
    {
        /// <summary>
        /// Read by the horizontal layout group: when true, this fitter is kept at its preferred
        /// width instead of being shrunk first.
        /// </summary>
        public bool DoNotShrinkIfPossible => doNotShrinkIfPossible;
        
        [SpaceAttribute, SerializeField]
        protected bool fitByX = true;
        [SerializeField]
        protected bool fitByY = true;
        [SerializeField]
        protected Vector2 minimalSize;
        [SerializeField]
        private bool doNotShrinkIfPossible = false;
        
        /// <summary>
        /// Upper bound used by ClampWidth and ClampHeight; it stays unlimited until SetMaxSize is
        /// called.
        /// </summary>
        private Vector2 maxSize = new Vector2(float.MaxValue, float.MaxValue);
        /// <summary>
        /// Counts size-changing passes since the last Update. RefreshLayout stops after 100, so a
        /// chain of rect refreshes that re-enters it cannot run on without end.
        /// </summary>
        private int updatesInFrame;
        private bool _doesNeedRefresh;
        
        protected override void Start()
        {
            Holder.OnRectDidRefresh += () =>
            {
                RefreshLayout();
            };
           
            FireRepaintRequest();
        }

        public void FireRepaintRequest()
        {
            _doesNeedRefresh = true;
        }

        void Update()
        {
            updatesInFrame = 0;

            // While the holder is hidden, the pending request stays set and runs on the first
            // visible frame.
            if (!Holder.IsVisible())
            {
                return;
            }

            if (_doesNeedRefresh)
            {
                Refresh();
                _doesNeedRefresh = false;
            }
            
        }

        [ContextMenu("Refresh")]
        protected virtual bool Refresh()
        {
            if (!Holder.IsVisible())
            {
                return false;
            }

            return RefreshLayout();
        }

        private bool RefreshLayout()
        {
            bool contentPositionOrSizeWasChanged = false;
            
            // A new size is written and refreshed only when it differs beyond Mathf.Approximately,
            // so the rect refresh handler settles once the size stops changing.
            Rect positionAndSize = Holder.positionAndSize;
            var width = Width;
            if (!Mathf.Approximately(positionAndSize.width, width))
            {
                Holder.positionAndSize.width = width;
                contentPositionOrSizeWasChanged = true;
            }

            var height = Height;
            if (!Mathf.Approximately(positionAndSize.height, height))
            {
                Holder.positionAndSize.height = height;
                contentPositionOrSizeWasChanged = true;
            }

            if (contentPositionOrSizeWasChanged)
            {
                updatesInFrame++;
                if (updatesInFrame > 100)
                {
                    Debug.LogError($"Potential StackOverFlow at {gameObject.name}({GetType().Name}). Updates per frame {updatesInFrame}. Wrong component setup, check comment!", this);
                    return false;
                }
                // The holder is refreshed first and then its container, so the parent lays out
                // around the new size.
                Holder.refreshRectSelf();
                Holder.container.refreshRect();
            }

            return contentPositionOrSizeWasChanged;
        }

        protected virtual float Width
        {
            get
            {
                if (Holder == null)
                {
                    return 0f;
                }

                if (!fitByX)
                {
                    return Holder.positionAndSize.width;
                }

                // Example: padding 10 and two counted children 50 wide, each with margin 4 and
                // itemsMargin 6, give 10 + 2 × (6 + 4 + 50) = 130. Inactive children and children
                // whose ui3ElementLayout sets ignore add nothing.
                float num = Holder.padding.horizontal;
                for (int i = 0; i < Holder.itemCount; i++)
                {
                    var child = Holder.items[i];
                    if (child != null && child.isActiveAndEnabled)
                    {
                        var layout = child.GetComponent<ui3ElementLayout>();
                        if (layout == null || !layout.ignore)
                        {
                            num += Holder.itemsMargin.horizontal;
                            num += child.margin.horizontal;
                            num += child.rect.width;
                        }
                        
                    }
                }
                
                return ClampWidth(num);
            }

            
        }

        protected virtual float Height
        {
            get
            {
                if (Holder == null)
                {
                    return 0f;
                }

                if (!fitByY)
                {
                    return Holder.positionAndSize.height;
                }

                float num = Holder.padding.vertical;
                for (int i = 0; i < Holder.itemCount; i++)
                {
                    var child = Holder.items[i];
                    if (child != null && child.isActiveAndEnabled)
                    {
                        var layout = child.GetComponent<ui3ElementLayout>();
                        if (layout == null || !layout.ignore)
                        {
                            num += Holder.itemsMargin.vertical;
                            num += child.margin.vertical;
                            num += child.rect.height;
                        }
                    }
                }

                return ClampHeight(num);
            }
        }

        protected float ClampWidth(float width)
        {
            // The minimum wins over the maximum: with minimalSize.x 100 and maxSize.x 80 the
            // result is 100.
            return Mathf.Max(minimalSize.x, Mathf.Min(maxSize.x, width));
        }

        protected float ClampHeight(float height)
        {
            return Mathf.Max(minimalSize.y, Mathf.Min(maxSize.y, height));
        }

        public Vector2 MinSize => minimalSize;
        public Vector2 PreferredSize => new Vector2(Width, Height);

        public void SetMaxSize(Vector2 size)
        {
            // Each child fitter gets the whole remaining size, not a share. Example: width 300,
            // padding 10, three items with itemsMargin 5 and one plain child 80 wide leave 300 −
            // (10 + 10 + 80) = 210 for every child fitter.
            maxSize = size;

            var (contentSizeFitters, fittersFixedSize) = GetFittersAndFixedSize();
            size -= fittersFixedSize;
            foreach (var contentSizeFitter in contentSizeFitters)
            {
                contentSizeFitter.SetMaxSize(size);
            }
        }

        private (IReadOnlyCollection<ui3ContentSizeFitter> fitters, Vector2 fixedSize) GetFittersAndFixedSize()
        {
            var fitters = new List<ui3ContentSizeFitter>();
            // Margins are counted between items over itemCount, inactive items included. Child
            // fitters' own sizes are left out because those children receive the limit instead.
            var paddingSize = new Vector2(
                Holder.padding.horizontal + Holder.itemsMargin.horizontal * (Holder.itemCount - 1),
                Holder.padding.vertical + Holder.itemsMargin.vertical * (Holder.itemCount - 1));

            for (var i = 0; i < Holder.itemCount; i++)
            {
                iGUIElement child = Holder.items[i];
                if (child == null || !child.isActiveAndEnabled)
                {
                    continue;
                }

                var fitter = child.GetComponent<ui3ContentSizeFitter>();
                if (fitter != null)
                {
                    fitters.Add(fitter);
                    continue;
                }

                paddingSize += child.rect.size;
            }

            return (fitters, paddingSize);
        }
        
        protected override void OnValidate()
        {
            base.OnValidate();
        }
        
        [ContextMenu("Refresh and update minimal size")]
        protected virtual void RefreshAndUpdateMinimalSize()
        {
            if (Holder == null)
            {
                Initialize();
            }
            
            // The minimum is zeroed so that the refresh measures bare content, and the measured
            // size then becomes the new minimum. If the holder is hidden, Refresh does nothing and
            // the current size is kept.
            minimalSize.x = 0;
            minimalSize.y = 0;

            Refresh();
            
            minimalSize.x = Holder.positionAndSize.width;
            minimalSize.y = Holder.positionAndSize.height;
        }
    }
}
