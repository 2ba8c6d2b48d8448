/*
 * A crop area markup whose outer shading is made of four pooled iGUIPanel panels under a given
 * container. It spawns the panels only when none exist and recycles them all on release. It places
 * each panel by index and sets their alpha to 0.7 when transparentPanels is set, else to 1. The
 * container's enabled state stands for the outer area's visibility.
 */
using iGUI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace markup.create
{
    public class MPCropArea : MPCropAreaBase
    {
        private iGUIPanel cropPanelPrefab;
        private iGUIContainer outerCropAreaContainer;
        private Transform outerCropAreaTransform;

        public List<iGUIPanel> spawnedPanels = new List<iGUIPanel>();

        protected override bool isOuterCropAreaEnabled
        {
            get => outerCropAreaContainer.enabled;
            set => outerCropAreaContainer.setEnabled(value);
        }

        protected override bool HasDefaultOpacity => false;

        public MPCropArea(CropMarkupData baseData, IUIData auxData,
            iGUIPanel cropPanelPrefab, iGUIContainer outerCropAreaContainer, Vector2 positionCenter, Vector2 pSize) : base(baseData, auxData, positionCenter, pSize)
        {
            this.cropPanelPrefab = cropPanelPrefab;
            this.outerCropAreaContainer = outerCropAreaContainer;
            outerCropAreaTransform = outerCropAreaContainer.transform;
            // Applied after the prefab and container fields are set.
            SetPosition(positionCenter, pSize);
        }

        public override void SetOuterPanelsAlpha(bool transparent)
        {
            base.SetOuterPanelsAlpha(transparent);
            // Every spawned panel gets alpha 0.7 when transparentPanels is set and 1 otherwise.
            for (int i = 0; i < spawnedPanels.Count; i++)
            {
                spawnedPanels[i].color.a = transparentPanels ? 0.7f : 1f;
            }
        }

        /// <summary>
        /// Returns true only when it spawned panels; returns false when panels already exist.
        /// </summary>
        protected override bool TryToSpawnPanels()
        {
            // no need to spawn if they were spawned already
            if (!spawnedPanels.Any())
            {
                // Four panels, indexed 0 to 3 for SetPanelPositionAndSize.
                for (int i = 0; i < 4; i++)
                {
                    spawnedPanels.Add(ObjectPoolExtensions.Spawn(cropPanelPrefab, outerCropAreaTransform));
                    spawnedPanels[i].color.a = transparentPanels ? 0.7f : 1f;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when it recycled panels; returns false when the list was already
        /// empty.
        /// </summary>
        protected override bool TryToReleasePanels()
        {
            // no need to release if there is nothing to release
            if (spawnedPanels.Any())
            {
                foreach (var panel in spawnedPanels)
                    ObjectPoolExtensions.Recycle(panel, true);

                spawnedPanels.Clear();

                return true;
            }

            return false;
        }

        protected override void SetPanelPositionAndSize(int index, Vector2 position, Vector2 size)
        {
            // The index must be below the count of spawned panels, so the panels must be spawned
            // first.
            spawnedPanels[index].setPositionAndSize(new Rect(position, size));
        }
    }
}
