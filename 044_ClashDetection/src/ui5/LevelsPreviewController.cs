/*
 * Lays out levels as rows of elemHeight and spawns level views only for rows overlapping the band
 * from minY to maxY. Assigning a different OrderedLevels list clears the height cache and requests
 * a refresh; RefreshNodes then returns the content height, which only grows for a given list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
    public sealed class LevelsPreviewController : ListController
    {
        private float heightCache;

        private IReadOnlyList<SceneBuilder.LevelMem> _orderedLevels = null;

        protected override float RefreshNodes(float minY, float maxY)
        {
            return RefreshNodesImpl(minY, maxY);
        }

        /// <summary>
        /// y is the running top edge; with elemHeight 30 and three levels it ends at 90.
        /// </summary>
        private float RefreshNodesImpl(float minY, float maxY)
        {
            int siblingIndex = 0;
            float y = 0;

            if (OrderedLevels != null)
            {
                for (int i = 0; i < OrderedLevels.Count; i++)
                {
                    var level = OrderedLevels[i];
                    y = RefreshNode(i, level, y, minY, maxY, ref siblingIndex);
                }
            }
            // Height never shrinks while rows exist: 90 then 60 still returns 90; with no list or
            // only null levels y stays 0 and the cache resets.
            if (y > 0)
            {
                heightCache = Mathf.Max(y, heightCache);
            }
            else
            {
                ResetHeight();
            }
            return heightCache;
        }

        private float RefreshNode(int id, vim.LevelDef level, float y, float minY, float maxY, ref int siblingIndex)
        {
            // A null level takes no row and no sibling index.
            if (level == null)
            {
                return y;
            }

            var y1 = y;
            var y2 = y + elemHeight;

            // With elemHeight 30, minY 50 and maxY 100, rows starting at 30, 60 and 90 overlap and
            // are drawn; rows at 0 and 120 are not.
            if (!(y2 < minY || y1 > maxY))
            {
                RepaintNode(id, level, y, siblingIndex);
            }

            y = y2;
            siblingIndex++;
            return y;
        }

        private void RepaintNode(int id, vim.LevelDef level, float y, int siblingIndex)
        {
            LevelView levelView = Spawn(id, 0) as LevelView;
            if (levelView == null)
            {
                return;
            }

            bool isRoot = false;

            levelView.Refresh(-y, siblingIndex, 0, isRoot);
            levelView.Refresh(id);
            levelView.Repaint(level, false);
        }

        public IReadOnlyList<SceneBuilder.LevelMem> OrderedLevels
        {
            get
            {
                return _orderedLevels;
            }

            set
            {
                // Compared by reference, so editing the same list in place starts no refresh.
                if (_orderedLevels != value)
                {
                    _orderedLevels = value;

                    ResetCaches();
                    FireRefreshRequest();
                }
            }
        }

        private void ResetHeight()
        {
            heightCache = 0;
        }

        protected override void ResetCaches()
        {
            ResetHeight();
        }

        protected override void Start()
        {
            base.Start();
        }

        public override void ResetController()
        {
            base.ResetController();
        }

        protected override void Initialize(NodeView view)
        {
            LevelView levelView = view as LevelView;
            if (levelView == null)
            {
                return;
            }
            levelView.Controller = this;
        }
    }
}
