/*
 * Shows a large tiled image with several mip levels inside a UI viewport, and lets the user pan
 * and zoom it with gestures, the wheel and zoom buttons. Refresh opens the image, stores the
 * viewport size and margins, and places the sheet. Placing the sheet splits the zoom into a mip
 * level and a leftover scale, builds one tile object per grid cell of that level, and then scales
 * and offsets tilesRect. Moves only request a tile update; Update culls tiles against the viewport
 * at most once per frame, showing tiles that overlap it and releasing the rest. Zoom is measured
 * against the smallest mip level: zoom = localScale.x × 2^(levels−1−currentMip).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class LegacySheetPreview5 : MonoBehaviour, IBasicSheetView, IGestureHandler2, IGestureHandlerBase, IZoomButtonsHandler
{
        /// <summary>
        /// Root object whose active state is the Visible property; setting Visible also turns
        /// gestures on or off.
        /// </summary>
        [SerializeField] private GameObject container;

        [SerializeField] private RectTransform sheetArea;

        /// <summary>
        /// Moved and scaled as one to pan and zoom: its anchoredPosition is the sheet offset in the
        /// viewport, and localScale.x is the scale left over on top of the current mip level.
        /// </summary>
        [SerializeField] private RectTransform tilesRect;

        [SerializeField] private RectTransform tilesContainer;

        /// <summary>
        /// Its world position is watched in Update, and its bounds relative to sheetArea give where
        /// the sheet origin sits in the viewport.
        /// </summary>
        [SerializeField] private Transform tilesHolderAnchor;

        /// <summary>
        /// The centre of its bounds relative to sheetArea is the point the zoom buttons zoom around
        /// and whose UV GetUVPosition reports.
        /// </summary>
        [SerializeField] private Transform sheetAreaCenterAnchor;

        [SerializeField] private Image tilePrefab;

        /// <summary>
        /// Sized in CreateVirtualTiles to the part of the tile grid that lies past the sheet's
        /// pixel size at the current mip level.
        /// </summary>
        [SerializeField] private RectTransform topOverlay;

        [SerializeField] private RectTransform rightOverlay;

        [SerializeField] private Material halftoneMaterialPrefab;

        /// <summary>
        /// Set once the old-format warning is shown and reset on every project change, so the
        /// warning appears at most once per project.
        /// </summary>
        bool userSeenWarningOfOldSheetFormat;

        string sheetGuid;
        vim.TiledImage desc;

        bool poolCreated;
        /// <summary>
        /// Index into desc.mip; 0 is the largest level, since the sheet size at a level is width
        /// &gt;&gt; currentMip.
        /// </summary>
        int currentMip;
        List<LegacySheetTile5> tiles = new List<LegacySheetTile5>();
        /// <summary>
        /// Set by RequestTilesUpdate and consumed in Update, so culling runs at most once per frame
        /// however many moves happen in it.
        /// </summary>
        bool updateTiles = false;

        /// <summary>
        /// Zoom limits are in units where 1 means the smallest level at scale 1; zoomKff is both
        /// the zoom button step and the switching margin in GetBestMip.
        /// </summary>
        const float maxZoomOut = 0.3f;
        const float maxZoomIn = 16f;
        const float zoomKff = 0.3f;

        private const bool wheelIsZoomDefault = true;
        private bool wheelIsZoom = wheelIsZoomDefault;

        /// <summary>
        /// Null until SetMargins; GetFitRect and the margin-relative zoom methods read it without a
        /// null check and need it set.
        /// </summary>
        private RectOffset lastMargins = null;
        private Coroutine movingRoutine = null;
        public bool IsPDVF() => false;


        public bool Visible
        {
            get => container.activeSelf;
            set
            {
                container.SetActive(value);
                ToggleGestures(value);
            }
        }

        public string SheetPath => desc?.Name;

        public void SetWheelIsZoom(bool wheelIsZoom)
        {
            this.wheelIsZoom = wheelIsZoom;
        }
                

        public virtual void Init(bool canUseHalftone)
        {
            // Registers this view with the texture cache; the returned id goes to every tile's
            // Show so textures are requested under this owner.
            this._ownerId = LSingleton<LegacyTilesTextureCache>.Instance.RegisterOwner(this.GetHashCode());

            LoadedProject.OnProjectWasChanged += (_, __) => { userSeenWarningOfOldSheetFormat = false; };

            if (topOverlay == null || rightOverlay == null)
                UnityEngine.Debug.LogError("overlay's null");


            // The halftone material is a per-instance copy of the prefab, made only when halftone
            // can be used.
            if (canUseHalftone)
            {
                halftoneMaterial = new Material(halftoneMaterialPrefab);
            }
        }

        Material halftoneMaterial;
        
        bool isUsingHalftone = false;

        private int _ownerId;



        Vector3 oldTilesHolderAnchorPosition;

        void Update()
        {
            // Nothing to cull or track while hidden or before an image is open.
            if (!Visible || desc == null)
                return;

            // Reports any change of the anchor's world position through HandlePositionChanged,
            // then stores it so the hook fires once per change.
            if (tilesHolderAnchor.position != oldTilesHolderAnchorPosition)
            {
                TypeHelperShared.LogTask("REV-23069");
                HandlePositionChanged();
                oldTilesHolderAnchorPosition = tilesHolderAnchor.position;
            }

            // Culling runs here, after all of this frame's moves, rather than inside each move.
            if (updateTiles)
            {
                updateTiles = false;
                UpdateTiles();
            }
        }
        
        
        /// <summary>
        /// Maps each tile's unscaled rect into viewport space by multiplying by localScale.x and
        /// adding anchoredPosition, then shows the tile if it overlaps the viewport with positive
        /// area and releases it otherwise. Example: a tile at (252,0) of size 256, scale 0.5 and
        /// offset (-100,20) becomes (26,20) with size 128. Show on an already shown tile only
        /// reapplies the material, which is how a halftone toggle reaches visible tiles.
        /// </summary>
        void UpdateTiles()
        {
            Vector2 tilesPosition = tilesRect.anchoredPosition;
            Rect viewportRectOriginal = new Rect(sheetArea.rect.position, viewportUiSize);
            for (int i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];
                Rect rectRelative = tile.rect;
                var scale = tilesRect.localScale;

                rectRelative.position *= scale.x;
                rectRelative.size *= scale.x;
                rectRelative.position += tilesPosition;

                Rect intersection = SceneSheet.Intersect(viewportRectOriginal, rectRelative);

                // Tiles that only touch the viewport edge have zero width or height and count as
                // not visible.
                bool visible = intersection.width > 0 && intersection.height > 0;

                if (visible)
                {
                    tile.Show(this._ownerId, isUsingHalftone ? halftoneMaterial : null);
                }
                else
                {
                    tile.Release();
                }
            }
        }

        private Bounds GetRelative2UiViewportBounds(Transform obj)
        {
            return UIHelperShared.GetRelaviteBounds(sheetArea, obj);
        }

        /// <summary>
        /// On a null document it logs and keeps the current image. Otherwise it closes the old
        /// image and clears its tiles while sheetGuid still holds the old sheet's guid, so the
        /// cache is told about the right sheet. It then opens the new image and places UV (0,0),
        /// shifted by the margins, at the viewport centre at zoom 1.
        /// </summary>
        public void Refresh(string sheetPath, MySheetTiles sheetDoc, Vector2 viewportUiSize, RectOffset margins)
        {
            if (sheetDoc == null || sheetDoc.sheet == null)
            {
                UnityEngine.Debug.LogError("sheet is wrong");
                return;
            }

            if (desc != null)
            {
                desc.Close(false);
                desc = null;
            }

            ClearTiles();

            // If Open returns null, the old image is already closed and the view stays empty.
            desc = vim.TiledImage.Open(sheetPath);

            vim.SSheet sheet = sheetDoc.sheet;

            if (desc != null && sheet != null)
            {
                ChangeViewport(viewportUiSize);

                SetMargins(margins);

                sheetGuid = sheet.guid;

                PositionSheet(Vector2.zero, 1f, true);
            }
        }

        /// <summary>
        /// Offsets the tiles so the middle of the sheet, at the current level and scale, lands on
        /// the given viewport point.
        /// </summary>
        void CenterSheetOnPoint(Vector2 center, bool callPosChange)
        {
            if (desc != null)
            {
                var currentSheetSize = CurrentSheetPixelSize;
                var halfPixelSize = currentSheetSize * 0.5f;
                var harborNewAnchoredPos = center - halfPixelSize;

                SetTilesPositionInternal(harborNewAnchoredPos, callPosChange);
            }
        }

        public void Clear()
        {
            StopMovingAnimation();

            if (desc != null)
            {
                desc.Close(false);
                desc = null;
            }

            ClearTiles();
        }

        public Vector2 GetPixelSize()
        {
            if (desc != null)
            {
                return new Vector2((float)desc.width, (float)desc.height);
            }
            else
            {
                return Vector2.one;
            }
        }

        /// <summary>
        /// Sheet size in viewport units: the image size at the current level times the leftover
        /// scale. Example: width 4000, mip 2 and scale 0.5 give 500. Needs an open image.
        /// </summary>
        Vector2 CurrentSheetPixelSize
        {
            get
            {
                return new Vector2(desc.width >> currentMip, desc.height >> currentMip) * tilesRect.localScale.x;
            }
        }

        /// <summary>
        /// Minimum corner of the tiles anchor relative to sheetArea, which is the sheet origin in
        /// viewport space.
        /// </summary>
        Vector2 UiViewportToSheetOffset => GetRelative2UiViewportBounds(tilesHolderAnchor).min;
        Vector2 SheetAreaCenterScreenPos => GetRelative2UiViewportBounds(sheetAreaCenterAnchor).center;

        Vector2 viewportUiSize;

        /// <summary>
        /// Returns the sheet area inside its border, with y flipped so it is measured from the
        /// other edge of the viewport. With no image it returns the whole viewport.
        /// </summary>
        public Rect GetDocumentRect()
        {
            if (desc == null)
            {
                return new Rect(Vector2.zero, viewportUiSize);
            }

            var sheetPixelSize = CurrentSheetPixelSize;
            var aa = UiViewportToSheetOffset + new Vector2(desc.borderSize, desc.borderSize) * tilesRect.localScale.x;

            // Example: viewport height 800, bottom at 100 and sheet height 300 give y = 400.
            aa.y = viewportUiSize.y - aa.y - sheetPixelSize.y;

            return new Rect(aa, CurrentSheetPixelSize);
        }

        public void ChangeViewport(Vector2 viewportUiSize)
        {
            this.viewportUiSize = viewportUiSize;

            RequestTilesUpdate();
        }

        /// <summary>
        /// Hook called after the sheet moves or zooms; empty here and overridden by
        /// LegacySheetView5.
        /// </summary>
        protected virtual void HandlePositionChanged()
        {
        }

        /// <summary>
        /// Undoes the margin shift, so callers get the UV they would pass back to PositionSheet.
        /// </summary>
        public Vector2 GetCurrentUVPositionAdjustedByMargins()
        {
            Vector2 pos = GetUVPosition();
            pos = InverseAdjustUVPosByMargins(pos);
            return pos;
        }

        /// <summary>
        /// Current zoom divided by the zoom that fits the whole sheet into the viewport minus
        /// margins; 1 means fitted.
        /// </summary>
        public float GetCurrentRelativeZoomAdjustedByMargins()
        {
            float zoom = GetCurrentZoom();
            var fitSize = viewportUiSize - new Vector2(lastMargins.horizontal, lastMargins.vertical);

            float proportionalRelativeZoom = zoom / GetZoomToFit(fitSize);

            return proportionalRelativeZoom;
        }


        /// <summary>
        /// Zero or negative zoom does nothing. The level and scale must be set before
        /// AdjustUVPosByMargins and PositionTiles, because both read CurrentSheetPixelSize.
        /// </summary>
        void PositionSheet(Vector2 centerOnUV, float zoom, bool callPosChange)
        {
            if (desc != null && (zoom > 0f))
            {
                GetBestMip(desc, zoom, out int mip, out float scale);

                CreateVirtualTiles(mip);

                tilesRect.localScale = new Vector3(scale, scale, 1f);

                centerOnUV = AdjustUVPosByMargins(centerOnUV);

                PositionTiles(centerOnUV, callPosChange);
            }
        }

        /// <summary>
        /// Subtracts the shift that AdjustUVPosByMargins adds.
        /// </summary>
        private Vector2 InverseAdjustUVPosByMargins(Vector2 posUVWithMargins)
        {
            var pixels = CurrentSheetPixelSize;
            Vector2 posUV = posUVWithMargins;
            if (lastMargins != null)
            {
                posUV.x -= 0.5f * ((lastMargins.right - lastMargins.left) / pixels.x);
                posUV.y += 0.5f * ((lastMargins.bottom - lastMargins.top) / pixels.y);
            }

            return posUV;
        }

        /// <summary>
        /// Shifts the centre UV by half the difference between opposite margins, so the sheet
        /// centres in the space the margins leave free. Example: left 0, right 200 and a sheet 1000
        /// wide add 0.1 to x; y moves the opposite way, because bottom minus top is subtracted.
        /// </summary>
        private Vector2 AdjustUVPosByMargins(Vector2 posUVWithoutMargins)
        {
            var pixels = CurrentSheetPixelSize;
            Vector2 posUV = posUVWithoutMargins;
            if (lastMargins != null)
            {
                posUV.x += 0.5f * ((lastMargins.right - lastMargins.left) / pixels.x);
                posUV.y -= 0.5f * ((lastMargins.bottom - lastMargins.top) / pixels.y);
            }

            return posUV;
        }

        /// <summary>
        /// Offsets the tiles so the sheet point at centerOnUV sits at the viewport centre. Example:
        /// a sheet of 1000x500, UV (0.5,0.5) and a viewport of 800x600 give an offset of (-100,50).
        /// </summary>
        void PositionTiles(Vector2 centerOnUV, bool callPosChange)
        {
            if (desc != null)
            {
                Vector2 sheetSizeInSpace = CurrentSheetPixelSize;

                var centerInSheet = new Vector2(sheetSizeInSpace.x * centerOnUV.x, sheetSizeInSpace.y * centerOnUV.y);
                var offset = viewportUiSize * 0.5f - centerInSheet;

                SetTilesPositionInternal(offset, callPosChange);
            }
        }

        /// <summary>
        /// Absolute moves end here: set the offset, notify if asked, and leave culling to Update.
        /// </summary>
        void SetTilesPositionInternal(Vector2 offset, bool callPosChange)
        {
            tilesRect.anchoredPosition = offset;
            if (callPosChange)
            {
                HandlePositionChanged();
            }

            RequestTilesUpdate();
        }

        /// <summary>
        /// Rebuilds the tile grid for one mip level; an out-of-range level is ignored and the
        /// current tiles stay. Every row takes its column count from row 0. Each new tile is shown
        /// at once, and the culling pass requested at the end releases those outside the viewport.
        /// </summary>
        void CreateVirtualTiles(int zoom)
        {
            if (zoom < 0 || zoom >= desc.mip.Count)
                return;

            currentMip = zoom;

            ClearTiles();

            // The Image pool is created only on first use, with 10 items.
            if (!poolCreated)
            {
                tilePrefab.CreatePool(10);
                poolCreated = true;
            }

            LegacySheetTile5.CommonData data = new LegacySheetTile5.CommonData
            {
                descriptor = desc,
                prefab = tilePrefab,
                sheetGuid = sheetGuid,
                tilesHolder = tilesContainer,
                imageBorder = desc.borderSize
            };

            var mip = desc.mip[zoom];
            var rows = mip.row.Count;
            var rTiles = mip.row[0].tileId.Count;

            for (int i = 0; i < rows; i++)
            {

                for (int j = 0; j < rTiles; j++)
                {
                    LegacySheetTile5 tile = new LegacySheetTile5(data, zoom, i, j);
                    tile.Show(_ownerId, isUsingHalftone ? halftoneMaterial : null);
                    tiles.Add(tile);
                }
            }

            Vector2 currSheetSize = new Vector2(desc.width >> currentMip, desc.height >> currentMip);

            // Grid size in unscaled units, plus one border on each outer side.
            Vector2 tilesSize = new Vector2(rTiles * desc.tileSize + 2 * desc.borderSize, rows * desc.tileSize + 2 * desc.borderSize);
            tilesRect.sizeDelta = tilesSize;

            // The overlays cover the grid area past the sheet edge, less one border. Example: 3
            // columns of 256, border 2 and width 700 at this level give a grid of 772, an overflow
            // of 72 and a right overlay of 70.
            var overlaySize = tilesSize - currSheetSize;
            topOverlay.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, overlaySize.y - desc.borderSize);
            
            rightOverlay.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, overlaySize.x - desc.borderSize);

            RequestTilesUpdate();
        }

        /// <summary>
        /// Releases each tile's image and texture and tells the cache the tile is no longer used
        /// under the current sheetGuid, so it must run before sheetGuid changes.
        /// </summary>
        void ClearTiles()
        {
            foreach (var tile in tiles)
            {
                tile.Release();
                LSingleton<LegacyTilesTextureCache>.Instance.UnuseTile(sheetGuid, 0, 0, tile.TileId);
            }

            tiles.Clear();
        }

        /// <summary>
        /// Turns a viewport point into a point relative to the sheet origin, then zooms around it.
        /// </summary>
        void RawZoom(Vector2 uiPos, float value, bool callPosChange)
        {
            Rect sheetRectUI = UIHelperShared.ToUiRect(sheetArea, true);

            Vector2 inSheet = uiPos - UiViewportToSheetOffset - sheetRectUI.position;

            RawZoomInSheet(inSheet, value, callPosChange);
        }

        /// <summary>
        /// Multiplies the scale by (1 + value) and moves the offset so the given sheet point stays
        /// put. A point p from the origin moves to p(1 + value), so the offset drops by p × value;
        /// for example, p (100,50) with value 0.3 shifts it by (-30,-15). A step is refused if it
        /// would pass maxZoomIn or maxZoomOut in its own direction. The mip level is not changed
        /// here.
        /// </summary>
        void RawZoomInSheet(Vector2 inSheet, float value, bool callPosChange)
        {
            float willBeScale = tilesRect.localScale.x * (1f + value);
            float willBeZoom = GetZoom(desc, currentMip, willBeScale);
            if (value > 0f && willBeZoom > maxZoomIn || value < 0f && willBeZoom < maxZoomOut)
                return;

            Vector2 sumDelta = inSheet * value;

            tilesRect.localScale *= (1f + value);
            tilesRect.anchoredPosition -= sumDelta;

            if (callPosChange)
            {
                HandlePositionChanged();
            }

            RequestTilesUpdate();
        }

        /// <summary>
        /// The scale returned by GetBestMip is ignored here, because ChangeMip rescales to keep the
        /// total zoom.
        /// </summary>
        void ChangeToBetterMip(bool callPosChange)
        {
            var currentZoom = GetCurrentZoom();
            GetBestMip(desc, currentZoom, out int mip, out float scale);

            if (currentMip != mip)
            {
                ChangeMip(mip, callPosChange);
            }
        }

        /// <summary>
        /// Each finer level doubles the image size, so the scale is divided by 2^(current − target)
        /// to keep the total zoom. The offset also shifts by 2 × scale for a finer level, or by −4
        /// × scale for a coarser one, using the scale from before the division.
        /// </summary>
        void ChangeMip(int toMip, bool callPosChange)
        {
            int deltaMip = currentMip - toMip;
            if (deltaMip != 0)
            {
                Vector2 posDelta = 4f * tilesRect.localScale;
                if (deltaMip < 0)
                {
                    posDelta = -posDelta;
                }
                else
                {
                    posDelta /= 2f;
                }

                float kff = Mathf.Pow(2f, deltaMip);

                CreateVirtualTiles(toMip);

                tilesRect.localScale /= kff;
                tilesRect.anchoredPosition += posDelta;

                if (callPosChange)
                {
                    HandlePositionChanged();
                }

                RequestTilesUpdate();
            }
        }


        protected float GetCurrentZoom()
        {
            return GetZoom(desc, currentMip, tilesRect.localScale.x);
        }

        /// <summary>
        /// Example: 5 levels, mip 2 and scale 0.75 give 0.75 × 4 = 3.
        /// </summary>
        float GetZoom(vim.TiledImage desc, int currMip, float holderScale)
        {
            int deltaMip = desc.mip.Count - 1 - currMip;
            return holderScale * Mathf.Pow(2f, deltaMip);
        }

        /// <summary>
        /// Halves or doubles the zoom, one level per step, until it lies between 0.65 and 1.4. The
        /// level is then clamped to the list, and the rest becomes the scale, clamped to 0.3..16.
        /// Example: 5 levels and zoom 3 go 3 → 1.5 → 0.75, giving mip 2 and scale 3 / 4 = 0.75. A
        /// zoom near zero skips the loop and stays at the smallest level.
        /// </summary>
        void GetBestMip(vim.TiledImage desc, float zoom, out int mip, out float scale)
        {
            int bestMip = desc.mip.Count - 1;

            mip = bestMip;
            float threshold = zoomKff;
            bool inLoop = !Mathf.Approximately(zoom, 0f);
            float lZoom = zoom;
            while (inLoop)
            {
                if (lZoom > 2f * (1f - threshold))
                {
                    mip--;
                    lZoom /= 2f;
                }
                else if (lZoom < 0.5f * (1f + threshold))
                {
                    mip++;
                    lZoom *= 2f;
                }
                else
                {
                    inLoop = false;
                }
            }

            mip = Mathf.Clamp(mip, 0, desc.mip.Count - 1);
            int mipDelta = bestMip - mip;

            scale = zoom / Mathf.Pow(2f, mipDelta);
            scale = Mathf.Clamp(scale, zoomKff, maxZoomIn);
        }

        /// <summary>
        /// Mouse down, click and double click are accepted without further action; Hover shows the
        /// hand cursor.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool OnMouseDown(Vector2 mouse)
        {
            return true;
        }

        public bool Click(Vector2 mouse)
        {
            return true;
        }

        public virtual bool DoubleClick(Vector2 mouse)
        {
            return true;
        }

        public bool Hover(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eHAND);

            return true;
        }

        /// <summary>
        /// Zooms around the gesture point, switches level if needed, and notifies listeners once,
        /// after both steps.
        /// </summary>
        public bool ZoomGesture(Vector2 screenPos, float value)
        {
            if (gesturesEnabled == false)
            {
                return false;
            }

            RawZoom(screenPos, value, false);
            ChangeToBetterMip(false);
            HandlePositionChanged();

            return true;
        }

        public bool Wheel(Vector2 screenPos, float value)
        {
            if (gesturesEnabled == false)
            {
                return false;
            }

            // Hands the wheel setting to SheetsHelper.WheelStrategy together with the zoom and
            // drag callbacks.
            SheetsHelper.WheelStrategy(wheelIsZoom, screenPos, value, WheelZoom, DragStart, FinishDrag);

            return true;
        }

        void WheelZoom(Vector2 screenPos, float value)
        {
            if (gesturesEnabled == false)
            {
                return;
            }

            RawZoom(screenPos, value, false);
            ChangeToBetterMip(false);
            HandlePositionChanged();
        }

        /// <summary>
        /// Stops any running animation so it cannot overwrite the drag, then applies the first
        /// delta.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (gesturesEnabled == false)
            {
                return false;
            }

            CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);

            StopMovingAnimation();

            Drag(mouseFrom, delta);

            return true;
        }

        /// <summary>
        /// Relative move used by pans, drags and MoveByDocumentDelta; it notifies at once and
        /// leaves culling to Update.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            tilesRect.anchoredPosition += delta;

            HandlePositionChanged();

            RequestTilesUpdate();
        }

        public void FinishDrag(bool canceled)
        {
            RequestTilesUpdate();
        }

        protected void RequestTilesUpdate()
        {
            updateTiles = true;
        }

        /// <summary>
        /// Right click is declined; a primary press shows the grabbing cursor.
        /// </summary>
        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        bool IGestureHandler2.PressPrimary(Vector2 mouse)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
            return true;
        }

        void IGestureHandler2.PressUpPrimary()
        {
        }

        /// <summary>
        /// Pans and secondary drags reuse the primary drag path.
        /// </summary>
        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return DragStart(mouseFrom, delta);
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
        {
            Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishPan()
        {
            FinishDrag(false);
        }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return DragStart(mouseFrom, delta);
        }

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishDragSecondary(bool canceled)
        {
            FinishDrag(canceled);
        }

        public void SetMargins(RectOffset margins)
        {
            lastMargins = margins;
        }

        public RectOffset GetMargins()
        {
            return lastMargins;
        }

        public bool IsMoving => movingRoutine != null;

        /// <summary>
        /// Ignored without an image; a new request replaces any running animation.
        /// </summary>
        public void AnimateToPosition(Vector2 pos)
        {
            if (desc == null)
                return;

            StopMovingAnimation();

            movingRoutine = StartCoroutine(MoveTilesWithAnimation(pos));
        }

        void StopMovingAnimation()
        {
            if (movingRoutine != null)
            {
                StopCoroutine(movingRoutine);
                movingRoutine = null;
            }
        }

        /// <summary>
        /// Works out the current centre UV from the tiles offset and applies the same margin shift
        /// as AdjustUVPosByMargins to the target. It then interpolates linearly over 0.5 s, placing
        /// the tiles each frame, and snaps to the target at the end. The disposer clears
        /// movingRoutine when the iterator finishes.
        /// </summary>
        IEnumerator MoveTilesWithAnimation(Vector2 posUV)
        {
            using var _ = new ActionDisposer(() => { movingRoutine = null; });

            Vector2 viewCenterInSheet = sheetArea.rect.size * 0.5f - tilesRect.anchoredPosition;
            Vector2 sheetPixelSize = CurrentSheetPixelSize;
            var startOffsetUV = new Vector2(viewCenterInSheet.x / sheetPixelSize.x, viewCenterInSheet.y / sheetPixelSize.y);

            if (lastMargins != null)
            {
                posUV.x += 0.5f * ((lastMargins.right - lastMargins.left) / sheetPixelSize.x);
                posUV.y -= 0.5f * ((lastMargins.bottom - lastMargins.top) / sheetPixelSize.y);
            }

            float duration = 0.5f;
            float durationLeft = duration;
            while (durationLeft > 0f)
            {
                durationLeft -= Time.deltaTime;
                PositionTiles(Vector2.Lerp(startOffsetUV, posUV, 1f - durationLeft / duration), true);
                yield return null;
            }

            PositionTiles(posUV, true);
        }

        /// <summary>
        /// Turns a fit-relative zoom into an absolute one, the inverse of
        /// GetCurrentRelativeZoomAdjustedByMargins, and then places the sheet.
        /// </summary>
        public void FocusOnPositionWithRelativeZoomAdjustedByMargins(Vector2 position, float zoom)
        {
            var fitSize = viewportUiSize - new Vector2(lastMargins.horizontal, lastMargins.vertical);
            float zoomAllowingMargins = zoom * GetZoomToFit(fitSize);
            PositionSheet(position, zoomAllowingMargins, true);
        }

        /// <summary>
        /// Viewport minus margins, with y flipped to measure from the other edge.
        /// </summary>
        Rect GetFitRect()
        {
            Rect fitRect = new Rect(Vector2.zero, viewportUiSize);
            fitRect = lastMargins.Remove(fitRect);

            fitRect.y = viewportUiSize.y - fitRect.y - fitRect.height;
            return fitRect;
        }

        /// <summary>
        /// Zooms so the UV rect fills the fit area, times zoomKoeff, but never past the zoom at
        /// which 200 points span the fit area, then centres on the rect. The rect size is scaled by
        /// the smallest level's pixel size, because zoom is measured at that level. Needs an open
        /// image.
        /// </summary>
        public void FocusOnRect(Rect rect, float zoomKoeff)
        {
            const float points = 200f;

            var maxZoomPts = GetZoomForPts(points);
            Rect fitRect = GetFitRect();

            int mipLevels = desc.mip.Count - 1;
            Vector2 rectInSheeet = new Vector2(desc.width >> mipLevels, desc.height >> mipLevels);

            rectInSheeet.Scale(rect.size);

            float zoom = Mathf.Min(fitRect.width / rectInSheeet.x, fitRect.height / rectInSheeet.y);
            zoom *= zoomKoeff;
            zoom = Math.Min(zoom, maxZoomPts);

            PositionSheet(rect.center, zoom, true);
        }

        /// <summary>
        /// Points become pixels by dividing by 0.75, the same factor WidthInPoints uses, and then
        /// smallest-level pixels by dividing by 2^(levels−1). Example: 200 pt, 4 levels and a fit
        /// of 800x600 give 266.7 / 8 ≈ 33.3, so the zoom is min(24, 18) = 18.
        /// </summary>
        public float GetZoomForPts(float pts)
        {
            int mipLevels = desc.mip.Count - 1;
            var fitRect = GetFitRect();
            float maxZoomPts = pts / 0.75f / (1 << mipLevels);
            return Mathf.Min(fitRect.width / maxZoomPts, fitRect.height / maxZoomPts);
        }

        public void FocusOnPosition(Vector2 pos, float points)
        {
            float zoom = GetZoomForPts(points);
            PositionSheet(pos, zoom, true);
        }

        /// <summary>
        /// Warns once per project when the first viewport has a cropBoxScale of 0.
        /// </summary>
        void CheckForOldFormatWarning(vim.SSheet sheet)
        {
            if (!userSeenWarningOfOldSheetFormat && sheet.viewPorts != null && sheet.viewPorts.Count > 0 && sheet.viewPorts[0].cropBoxScale == 0f)
            {
                userSeenWarningOfOldSheetFormat = true;
                Trace.Warning(UserText.oldSheetFormatWarning);
            }
        }

        /// <summary>
        /// Cleared when Visible is set false; the zoom, wheel and drag entry points check it.
        /// </summary>
        bool gesturesEnabled = true;

        public void ToggleGestures(bool state)
        {
            gesturesEnabled = state;
        }

        /// <summary>
        /// Button zoom steps by zoomKff around the sheet area centre, so the scale goes ×1.3 on
        /// zoom in and ×0.7 on zoom out.
        /// </summary>
        public void ZoomIn()
        {
            if (gesturesEnabled == false)
            {
                return;
            }

            RawZoom(SheetAreaCenterScreenPos, zoomKff, false);
            ChangeToBetterMip(false);
            HandlePositionChanged();
        }

        public void ZoomOut()
        {
            if (gesturesEnabled == false)
            {
                return;
            }

            RawZoom(SheetAreaCenterScreenPos, -zoomKff, false);
            ChangeToBetterMip(false);
            HandlePositionChanged();
        }

        /// <summary>
        /// Picks the level and scale for the fit zoom and switches level if needed. It then sets
        /// the scale directly, replacing the one ChangeMip left, and centres the sheet on the fit
        /// rect.
        /// </summary>
        public void Fit()
        {
            if (desc == null)
            {
                return;
            }

            Rect fitRect = GetFitRect();

            float zoom = GetZoomToFit(fitRect.size);
            GetBestMip(desc, zoom, out int mip, out float scale);
            if (currentMip != mip)
            {
                ChangeMip(mip, false);
            }

            tilesRect.localScale = new Vector3(scale, scale, 1f);
            CenterSheetOnPoint(fitRect.center, false);

            HandlePositionChanged();
        }

        /// <summary>
        /// Fits the smallest level's pixel size into the given size on the tighter axis. Example:
        /// 250x125 into 800x600 gives min(3.2, 4.8) = 3.2.
        /// </summary>
        private float GetZoomToFit(Vector2 fitRectSize)
        {
            int mipLevels = desc.mip.Count - 1;
            Vector2 sheetInPixel = new Vector2(desc.width >> mipLevels, desc.height >> mipLevels);

            return Mathf.Min(fitRectSize.x / sheetInPixel.x, fitRectSize.y / sheetInPixel.y);
        }

        /// <summary>
        /// Returns (u, v, zoom) for the view centre, or (0, 0, 1) without an image.
        /// </summary>
        public Vector3 GetSheetParams()
        {
            if (desc == null)
            {
                return new Vector3(0f, 0f, 1f);
            }

            Vector2 positionUV = GetUVPosition();
            float zoom = GetCurrentZoom();
            return new Vector3(positionUV.x, positionUV.y, zoom);
        }

        /// <summary>
        /// UV of the sheet area centre: its offset from the sheet origin divided by the sheet's
        /// current size.
        /// </summary>
        private Vector2 GetUVPosition()
        {
            Vector2 positionXY = SheetAreaCenterScreenPos - UiViewportToSheetOffset;
            Vector2 sheetPixelSize = CurrentSheetPixelSize;
            positionXY.x /= sheetPixelSize.x;
            positionXY.y /= sheetPixelSize.y;
            return positionXY;
        }

        public Rect GetSheetRect()
        {
            if (desc == null)
            {
                return new Rect(0, 0, UnityHelpersShared.ui3ScreenWidth, UnityHelpersShared.ui3ScreenHeight);
            }
            else
            {
                Vector2 pixelSize = CurrentSheetPixelSize;
                return new Rect(UiViewportToSheetOffset, pixelSize);
            }
        }
        /// <summary>
        /// Width in points at 0.75 points per pixel, or 1 without an image.
        /// </summary>
        public float WidthInPoints => desc == null ? 1f : desc.width * 0.75f;
        public bool HasExtents => Extents.HasValue;

        public Vector2 SheetExtents => Extents ?? Vector2.one;

        /// <summary>
        /// Null without an image, so SheetExtents falls back to (1,1).
        /// </summary>
        private Vector2? Extents
        {
            get
            {
                if (desc == null)
                {
                    return null;
                }

                return SheetsHelper.GetExtents(desc);
            }
        }

        /// <summary>
        /// Only a real change requests a culling pass, which reapplies the material on visible
        /// tiles.
        /// </summary>
        public void ToggleHalftone(bool active)
        {
            if (isUsingHalftone != active)
            {
                isUsingHalftone = active;
                RequestTilesUpdate();
            }
        }
}
