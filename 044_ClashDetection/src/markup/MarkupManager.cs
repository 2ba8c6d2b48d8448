/*
 * Keeps the editable markup shapes drawn over a sheet image, together with an optional crop area
 * and the container for the crop's outer area. Raw markup items come in through Refresh or
 * PasteMarkup. Each one goes through Convert2EditableMarkup, which refills the shared _auxData
 * with the layer type, width points and image size before asking the raw item for its editable
 * form. The pin helpers find the first markup that reports itself as a 2D pin and swap it, at the
 * same index, for a stamp or a regular pin. LateUpdate collects refresh requests from this drawer,
 * the crop area and the markups, and while visible it applies them one frame later. The bounds
 * helpers merge crop and markup bounds into one box whose vertical values are rescaled by the
 * image aspect ratio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using static aux.MarkupHelper;
using static aux.UnityHelpersShared;
using System.Linq;
using markup.create;

namespace markup
{
    public class MarkupManager : MarkupShapeDrawerWithUI<IEditableMarkup>
    {
        /// <summary>
        /// Set only through AddCropArea and dropped by Clear. NonSerialized keeps Unity from
        /// storing it with the component.
        /// </summary>
        [NonSerialized]
        MPCropArea cropArea;

        /// <summary>
        /// Moved and resized in HandleRectChanged to match the image rect. Every use checks it for
        /// null, so it may be left unassigned.
        /// </summary>
        [SerializeField()]
        public iGUIContainer cropOuterAreaContainer;

        [SerializeField()]
        public iGUIPanel cropPanelPrefab;

        [Header("shape Prefabs")]
        [SerializeField()]
        public iGUIPanel linePrefab;
        [SerializeField()]
        public MarkupHandle handlePrefab;
        [SerializeField()]
        public iGUIPanel snapPrefab;

        /// <summary>
        /// Written by Refresh before any conversion runs, so markups converted during that refresh
        /// get the new value through GetAuxData.
        /// </summary>
        public float widthPoints { get; private set; }

        /// <summary>
        /// A single instance, created in Awake and reused. Each GetAuxData call overwrites its
        /// fields, so an object handed out earlier changes along with it.
        /// </summary>
        AuxData _auxData;

        protected override void Awake()
        {
            base.Awake();
            // Until this runs _auxData is null, and any conversion would throw when GetAuxData
            // writes to it.
            _auxData = new AuxData(markupsContainer, linePrefab, handlePrefab, snapPrefab);
        }
        /// <summary>
        /// Stays null until SetMarkupsType is called. While it is null, GetAuxData logs an error
        /// and falls back to SHEET.
        /// </summary>
        [NonSerialized]
        MarkupLayerType? layerType = null;

        /// <summary>
        /// Raised by AddCropArea only when the new reference differs from the stored one, including
        /// a switch to null.
        /// </summary>
        public event Action OnCropAreaSetted;
        public void SetMarkupsType(MarkupLayerType layerType)
        {
            this.layerType = layerType;
        }

        /// <summary>
        /// Refreshes the shared aux object right before it is used. For example, with no layer type
        /// set, width points 2 and an 800x600 image, it logs an error and returns SHEET, 2 and
        /// (800, 600).
        /// </summary>
        public IUIData GetAuxData()
        {
            if (!this.layerType.HasValue)
            {
                Debug.LogError("layerType is not defined for " + this.FullName());
            }

            _auxData.layerType = layerType ?? MarkupLayerType.SHEET;
            _auxData.widthPoints = widthPoints;
            _auxData.imgSize = currentImageRect.size;
            return _auxData;
        }

        public IEditableMarkup Convert2EditableMarkup(IRawData rawMarkup)
        {
            return rawMarkup.GetEditableMarkup(GetAuxData());
        }

        /// <summary>
        /// The width is stored first, and the conversion loop is wrapped in a closure for the base
        /// Refresh. The loop runs only when that closure is invoked, and a null list adds nothing.
        /// </summary>
        public void Refresh(List<IRawData> markupsList, IVectorTexureView sheetDrawer, Rect rect, float widthPoints, Rect? customVectorDocumentViewportUIRect)
        {
            this.widthPoints = widthPoints;
            Action fillFunc = () => {
                if(markupsList != null) 
                    foreach (var shape in markupsList)
                    {
                        var mp = Convert2EditableMarkup(shape);
                        AddMarkup(mp);
                    }
            };
            Refresh(fillFunc, sheetDrawer, rect, customVectorDocumentViewportUIRect);
        }

        protected override void HandleRectChanged(bool changedPosition, bool changedSize)
        {
            base.HandleRectChanged(changedPosition, changedSize);

            // The crop container follows the image position; the position is passed by ref so the
            // helper can adjust it before it is applied.
            if (changedPosition)
            {
                Vector2 newPosition = currentImageRect.position;
                iGUIHelper.CheckPositionForSmallVaules(ref newPosition);
                if (cropOuterAreaContainer != null)
                {
                    cropOuterAreaContainer.setPosition(newPosition);
                }
            }

            if (changedSize)
            {
                var newSize = currentImageRect.size;
                // Only a size change is passed on to the crop area; a change of position alone
                // leaves it untouched.
                cropArea?.ChangeImageSize(newSize);

                if (cropOuterAreaContainer != null)
                {
                    cropOuterAreaContainer.setWidth(newSize.x);
                    cropOuterAreaContainer.setHeight(newSize.y);
                }
            }
        }

        /// <summary>
        /// If the conversion yields null, nothing is added or recorded and null is returned. A
        /// statistic is recorded only when the markup has a statistics event. The render shape is
        /// flagged for update after the markup is added.
        /// </summary>
        public IEditableMarkup PasteMarkup(CopyPasteMarkups.MarkupInternalFunctionPasteData internalFunctionPasteData)
        {
            var mp = Convert2EditableMarkup(internalFunctionPasteData.rawData);
            if (mp != null)
            {
                AddMarkup(mp);
                if (mp.StatisticsEvent.HasValue)
                {
                    Statistics.AddStat(mp.StatisticsEvent.Value, internalFunctionPasteData.markupModeStatData);
                }
                mp.UpdateRenderShape = true;
            }
            return mp;
        }

        /// <summary>
        /// Does nothing when a pin already exists. Otherwise the pin is placed at half of (screen
        /// width, screen height - 60), mapped to local space. For example, 1920x1080 gives (960,
        /// 510). The pin is inserted at index 0.
        /// </summary>
        public void Create2DPinIfNotCreated(Vector2 sheetSize, bool visible, float scale)
        {
            var pin = GetPinMarkup();
            if (pin == null)
            {
                RegularPinMarkupRaw raw = new RegularPinMarkupRaw(new RegularPinMarkupRaw.MarkupData(this.TransformPointToLocal(
                    new Vector2(ui3ScreenWidth, ui3ScreenHeight - 60) * 0.5f), scale, sheetSize, visible));
                AddMarkup(Convert2EditableMarkup(raw), 0);
            }
        }

        /// <summary>
        /// Only the first pin is replaced. Its index, position, size and visibility carry over, so
        /// the order of markups stays the same. Without a pin this does nothing.
        /// </summary>
        public void ChangePinToStamp(Vector2 sheetSize, vim.ColorTypeEnum color, string abr)
        {
            var index = GetPinMarkup(out IPinMarkup pin);
            if (index >= 0 && pin != null)
            {
                RemoveMarkupAt(index);
                StampMarkupRaw raw = new StampMarkupRaw(new StampMarkupRaw.MarkupData(pin.PinPosition, pin.PinSize, color, abr, sheetSize, pin.PinVisible));
                AddMarkup(Convert2EditableMarkup(raw), index);
            }
        }

        public void ChangePinToRegular(Vector2 sheetSize)
        {
            var index = GetPinMarkup(out IPinMarkup pin);
            if (index >= 0 && pin != null)
            {
                RemoveMarkupAt(index);
                RegularPinMarkupRaw raw = new RegularPinMarkupRaw(new RegularPinMarkupRaw.MarkupData(pin.PinPosition, pin.PinSize, sheetSize, pin.PinVisible));
                AddMarkup(Convert2EditableMarkup(raw), index);
            }
        }

        public IPinMarkup GetPinMarkup()
        {
            GetPinMarkup(out IPinMarkup pin);
            return pin;
        }
        /// <summary>
        /// Returns the index of the first markup whose As2DPin is non-null, with that pin.
        /// Otherwise it returns -1 and pin ends up null, including for an empty list.
        /// </summary>
        public int GetPinMarkup(out IPinMarkup pin)
        {
            pin = null;
            for (int i = 0; i < markups.Count; i++)
            {
                pin = markups[i].As2DPin();
                if (pin != null)
                    return i;
            }
            return -1;
        }

        public List<IRawData> GetCurrentMarkupsCopyInRawFormat()
        {
            // Builds a new list in the same order as markups, one raw copy per markup.
            return markups.ConvertAll(m => m.Convert2Raw());
        }

        /// <summary>
        /// Walks backwards so each removal leaves the indices still to be visited unchanged. The
        /// records come out in descending index order, and each index is the one valid at the
        /// moment of its removal. Every markup for which Is2DPin is true is kept.
        /// </summary>
        public List<MarkupsHistory.MarkupDeleted> DeleteAllButPin(MarkupLayerType layerType)
        {
            List<MarkupsHistory.MarkupDeleted> deletedMarkupsCopy = new List<MarkupsHistory.MarkupDeleted>();
            for (var i = markups.Count - 1; i >= 0; i--)
            {
                var mp = markups[i];

                if (mp.Is2DPin())
                    continue;

                IRawData copy = mp.Convert2Raw();
                deletedMarkupsCopy.Add(new MarkupsHistory.MarkupDeleted(aux.MarkupHelper.GetViewType(mp, layerType), i, copy));
                RemoveMarkupAt(i);
            }
            return deletedMarkupsCopy;
        }

        public void AddCropArea(MPCropArea cropArea)
        {
            // Setting the same reference again does nothing. Otherwise doRefreshRect schedules a
            // rect refresh in LateUpdate.
            if (this.cropArea != cropArea)
            {
                doRefreshRect = true;

                this.cropArea = cropArea;
                OnCropAreaSetted?.Invoke();
            }
        }

        public MPCropArea GetCropArea()
        {
            return cropArea;
        }

        public override void Clear()
        {
            base.Clear();
            ClearCropArea();
        }

        void ClearCropArea()
        {
            // Turns off outer-area drawing before dropping the reference, so the crop that was
            // removed stops drawing its outer area.
            if (cropArea != null)
            {
                cropArea.drawOuterArea = false;
                cropArea = null;
            }
        }

        public void RefreshRect()
        {
            doRefreshRect = true;
        }

        /// <summary>
        /// Second stage of the refresh: set in one visible frame and acted on in the next.
        /// </summary>
        [NonSerialized]
        bool refreshNow = false;

        void LateUpdate()
        {
            // While hidden, any pending refresh is applied at once and both flags are reset, with
            // no drawing work.
            if (!Visible)
            {
                if (doRefreshRect || refreshNow)
                {
                    RefreshContainerRect();
                    if (cropOuterAreaContainer != null)
                    {
                        cropOuterAreaContainer.refreshRect();
                    }
                    doRefreshRect = false;
                    refreshNow = false;
                }
                return;
            }
            // The outer area and selection are redrawn only when the crop area reports a selection
            // change.
            if (cropArea != null && cropArea.selectionChanged)
            {
                cropArea.RefreshOuterArea();
                if (cropArea.ShowSelection)
                    cropArea.DrawSelection();
            }

            InnerMarkupsDrawer<IEditableMarkup>.DrawSelection(markups);

            bool changed = doRefreshRect;

            if (cropArea != null)
            {
                // The crop flag is read and then cleared, so each request from the crop area is
                // counted once.
                changed = changed || cropArea.refreshRect;
                cropArea.refreshRect = false;
            }

            // A compound |= evaluates its right side every time, so the markups' refresh flags are
            // consumed every frame even when changed is already true.
            changed |= InnerMarkupsDrawer<IEditableMarkup>.ConsumeMarkupsRefreshRect(markups);

            // Applies a request from the previous frame. It runs before the new flag is set, so a
            // change in frame N is applied in frame N+1.
            if (refreshNow)
            {
                RefreshContainerRect();
                if (cropOuterAreaContainer != null)
                {
                    cropOuterAreaContainer.refreshRect();
                }
                refreshNow = false;
            }

            if (changed)
            {
                doRefreshRect = false;
                refreshNow = true;
            }
        }

        /// <summary>
        /// Bounds are measured with x in image widths and y in the same unit. Without a crop, the
        /// image itself spans (0,0) to (1, h/w). Multiplying y and height by w/h turns them into
        /// fractions of the image height. For example, an 800x400 image with no markups gives
        /// (0,0,1,0.5), which rescaled by 2 becomes (0,0,1,1).
        /// </summary>
        public Rect GetUVRectOfCropAndMarkups(out bool isCropArea)
        {
            var potins = new List<Vector2>();
            if (cropArea == null)
            {
                isCropArea = false;
                potins.Add(new Vector2(0, 0));
                potins.Add(new Vector2(1f, currentImageRect.height / currentImageRect.width));
            }
            else
            {
                isCropArea = true;
                var cropRect = cropArea.GetBounds();
                potins.Add(cropRect.min);
                potins.Add(cropRect.max);
            }
            for (int i = 0; i < markups.Count; i++)
            {
                var r = markups[i].GetBounds();
                potins.Add(r.min);
                potins.Add(r.max);
            }
            var ret = Math2d.CalculateAABB(potins.ToArray());
            var ratio = currentImageRect.width / currentImageRect.height;
            ret.height *= ratio;
            ret.y *= ratio;
            return ret;
        }

        /// <summary>
        /// Returns an empty Rect when there are no markups. Otherwise it uses the same y rescaling
        /// as GetUVRectOfCropAndMarkups, but without the crop or image extent.
        /// </summary>
        public Rect GetMarkupsAABB()
        {
            if (!markups.Any())
                return new Rect();
            var potins = new List<Vector2>();
            for (int i = 0; i < markups.Count; i++)
            {
                var r = markups[i].GetBounds();
                potins.Add(r.min);
                potins.Add(r.max);
            }
            var ret = Math2d.CalculateAABB(potins.ToArray());
            var ratio = currentImageRect.width / currentImageRect.height;
            ret.height *= ratio;
            ret.y *= ratio;
            return ret;
        }

        public void GetMarkupsInArea(Vector2 pointA, Vector2 pointB, List<IEditableMarkup> list)
        {
            // The corners may come in any order; Min and Max turn them into a valid rect before
            // the overlap test.
            var min = Vector2.Min(pointA, pointB);
            var max = Vector2.Max(pointA, pointB);
            var selectionAreaRect = new Rect(min, max - min);
            GetMarkupsByCondition(list, mp => selectionAreaRect.Overlaps(mp.GetBounds()));
        }

        public void GetMarkupsByCondition(List<IEditableMarkup> list, Predicate<IEditableMarkup> condition)
        {
            // With a null list or condition, the list is left as it was. Otherwise it is cleared
            // and filled in markups order.
            if (list == null || condition == null)
                return;

            list.Clear();
            foreach (var mp in markups)
            {
                if (condition(mp))
                {
                    list.Add(mp);
                }
            }
        }
    }
}
