/*
 * Runs calibration for a sheet's custom viewports by keeping one active submode at a time
 * (default, pick-from-sheet or create-viewport) and forwarding gestures and input to it.
 * ChangeCurrentMode is the single switch point: it closes the old submode, builds the new one and
 * then activates it. Calibration dialogs return CalibrationData, and only when it is Done does the
 * mode build or update CustomViewport objects. It then raises
 * OnSaveUserViewportsToCurrentSheetRequested with a complete list converted to vim.SUserViewPort,
 * leaving storage to the subscriber. The viewport list given to the constructor is held by
 * reference and read in place.
 */
using aux;
using input2;
using static SheetMeasurement;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using static ralveto.Project;

namespace Measurements2D
{
    public partial class CalibrationMode : IMode
    {
        /// <summary>
        /// Controls what Activate shows: DEFAULT shows nothing, and the other two open the
        /// new-viewport type popup with different captions.
        /// </summary>
        public enum eOpenType
        {
            DEFAULT,
            SHOWNOVIEWPORTSMESSAGE,
            SHOWCREATENEWVIEWPORTMESSAGE,
        }

        /// <summary>
        /// This is a localization key, not display text; StartCreatingEntireSheetViewport localizes
        /// it to name a whole-sheet viewport.
        /// </summary>
        public static string DEFAULT_WHOLE_PAGE_VIEWPORT_NAME_LOCKEY = "DefaultViewportName.EntireSheet";

        public event System.Action OnCloseClick;
        /// <summary>
        /// Always carries the full viewport list the sheet should end up with, not a change set, so
        /// a removal is expressed by leaving viewports out.
        /// </summary>
        public event System.Action<List<vim.SUserViewPort>> OnSaveUserViewportsToCurrentSheetRequested;

        private MeasurementContext _measurementContext;
        private List<CustomViewport> customViewports;
        private ICalibrationSubmode currentSubmode;
        /// <summary>
        /// True only while ChangeCurrentMode closes the old submode and builds the new one, so a
        /// submode change started from inside that step is detected.
        /// </summary>
        private bool IsChangingState;
        private Vector2 sheetSize;
        private eOpenType openType;

        public CalibrationMode(List<CustomViewport> customViewports, Vector2 sheetSize, MeasurementContext ctx, eOpenType openType)
        {
            this.customViewports = customViewports;
            this.sheetSize = sheetSize;
            _measurementContext = ctx;
            this.openType = openType;
            // The default submode is entered in the constructor, so currentSubmode is set before
            // any forwarded gesture or input arrives.
            EnterToDefaultSubmode();
            InitHotkeys();
        }

        public void Activate()
        {
            switch (openType)
            {
                case eOpenType.SHOWNOVIEWPORTSMESSAGE:
                    ShowSelectionTypeOfNewViewportPopup(UserText.Measurements_NoAnyViewportsOnSheet);
                    break;
                case eOpenType.SHOWCREATENEWVIEWPORTMESSAGE:
                    ShowSelectionTypeOfNewViewportPopup(UserText.Measurements_CreateEntireSheetOrSpecificRegionViewport);
                    break;
            }
        }

        public void Close()
        {
            currentSubmode?.Close();
        }

        private void CalibrationPopup_OnPickFromSheetRequested()
        {
            // After a length is picked on the sheet, the mode first returns to the default submode
            // and only then reopens the calibration dialog with the picked value.
            EnterToPickFromSheetSubmode((float value) =>
            {
                EnterToDefaultSubmode();
                Singleton<CalibrationDialog>.Instance.OpenAndSetSheetData(value);
            });
        }

        private void EnterToDefaultSubmode()
        {
            ChangeCurrentMode(DefaultSubmodeGetter);
        }

        private CalibrationDefaultSubmode DefaultSubmodeGetter()
        {
            // Wires the default submode's requests back to this mode: exit goes to OnCloseClick,
            // and removing, saving and calibrating all end in a save request.
            CalibrationDefaultSubmode mode = new CalibrationDefaultSubmode(this.customViewports, _measurementContext);
            mode.OnCreateNewViewportRequested += TryToStartCreatingViewport;
            mode.OnExitFromModeRequested += ReturnToDefaultMode;
            mode.OnRemoveCustomViewportsRequested += DefaultMode_OnRemoveCustomViewportsRequested;
            mode.OnSaveCustomViewportsRequested += DefaultMode_OnSaveCustomViewportsRequestedHandler;
            mode.OnCalibrateCustomViewportsRequested += DefaultMode_OnCalibrateCustomViewportsRequestedHandler;
            return mode;
        }

        private void DefaultMode_OnSaveCustomViewportsRequestedHandler()
        {
            SaveCurrentViewports();
        }

        private void DefaultMode_OnCalibrateCustomViewportsRequestedHandler(List<CustomViewport> viewports)
        {
            // A null or empty selection does nothing. The dialog is prefilled from the first
            // viewport only; for example, two selected viewports with different scales open at the
            // first one's scale, and on Done both receive the chosen data.
            if(viewports != null && viewports.Count > 0)
            {
                var first = viewports[0];
                CalibrationData data = new CalibrationData()
                {
                    UsePreset = first.IsUsingPresetScale,
                    PresetScale = first.PresetScale,
                    CustomScale = first.CustomScale,
                };
                Singleton<CalibrationDialog>.Instance.OpenWithData(data, (CalibrationData data) =>
                {
                    if (data.Done)
                    {
                        foreach (var port in viewports)
                        {
                            port.ApplyCalibrationData(data);
                        }

                        // Saves only after the dialog is confirmed; cancelling leaves the
                        // viewports untouched because ApplyCalibrationData also runs only on Done.
                        SaveCurrentViewports();
                    }

                }, CalibrationPopup_OnPickFromSheetRequested, CollectRecentlyUsedPresetScales);
            }
        }

        private void DefaultMode_OnRemoveCustomViewportsRequested(List<CustomViewport> ports)
        {
            List<vim.SUserViewPort> viewports = new();
            // Builds the remaining list by skipping every viewport contained in ports; for
            // example, three viewports with one selected raise the event with two. customViewports
            // itself is not changed here.
            customViewports.ForEach((CustomViewport port) =>
            {
                if (!ports.Contains(port))
                {
                    viewports.Add(port.Convert2VimUserViewport());
                }
            });
            OnSaveUserViewportsToCurrentSheetRequested?.Invoke(viewports);
        }

        private void EnterToPickFromSheetSubmode(System.Action<float> callback)
        {
            ChangeCurrentMode(() =>
            {
                return PickFromSheetSubmodeGetter(callback);
            });
        }

        private PickFromSheetSubmode PickFromSheetSubmodeGetter(System.Action<float> callback)
        {
            // The pick submode gets the sheet size and the context's create-viewport toolbar, and
            // it reports the picked value through callback.
            return new PickFromSheetSubmode(callback, sheetSize, _measurementContext, _measurementContext.GetCreateViewportToolbar());
        }

        private void EnterToCreateViewportSubmode()
        {
            ChangeCurrentMode(CreateViewportSubmodeGetter);
        }

        private CreateViewportMode CreateViewportSubmodeGetter()
        {
            CreateViewportMode mode = new CreateViewportMode(sheetSize, _measurementContext, _measurementContext.GetCreateViewportToolbar());
            mode.OnDone += CreateViewportSubmode_OnDoneHandler;
            return mode;
        }

        private void CreateViewportSubmode_OnDoneHandler(CreateViewportMode.CreatingViewportRectResult result)
        {
            // Returns to the default submode before anything else, whether or not the rectangle
            // was completed, so cancelling also ends the create submode.
            EnterToDefaultSubmode();
            if (result.Done)
            {
                // The name is made unique before the calibration dialog opens, but the viewport is
                // added only if that dialog is confirmed.
                result.Name = GetUniqName(result.Name);
                Singleton<CalibrationDialog>.Instance.Open((CalibrationData data) =>
                {
                    if (data.Done)
                    {
                        CustomViewport newViewport = new CustomViewport()
                        {
                            IsUsingPresetScale = data.UsePreset,
                            PresetScale = data.PresetScale,
                            CustomScale = data.CustomScale,
                            IsWholePage = false,
                            UV = result.UV,
                            Name = result.Name,
                        };
                        AddNewViewport(newViewport);
                    }
                }, CalibrationPopup_OnPickFromSheetRequested, CollectRecentlyUsedPresetScales);
            }
        }

        private string GetUniqName(string name)
        {
            List<string> existNames = new();
            customViewports.ForEach((CustomViewport p) =>
            {
                existNames.Add(p.Name);
            });
            // GenerateNewName receives the proposed name together with the names of all current
            // viewports.
            return DocumentHelperShared.GenerateNewName(name, existNames);
        }

        private void AddNewViewport(CustomViewport vp)
        {
            List<vim.SUserViewPort> viewports = new();
            customViewports.ForEach((CustomViewport port) =>
            {
                viewports.Add(port.Convert2VimUserViewport());
            });
            if (vp.IsWholePage)
            {
                //Make it first element, cuz should not be overlapped by other viewports
                viewports.Insert(0, vp.Convert2VimUserViewport());
            }
            else
            {
                // A region viewport goes after all existing ones, so apart from the whole-page
                // case the list keeps insertion order.
                viewports.Add(vp.Convert2VimUserViewport());
            }
            OnSaveUserViewportsToCurrentSheetRequested?.Invoke(viewports);
        }

        /// <summary>
        /// This is a lazy iterator. It yields preset scales from this mode's viewports first, then
        /// from the user viewports of every other sheet, keeps duplicates and skips custom-scale
        /// viewports.
        /// </summary>
        private IEnumerable<ePresetScale> CollectRecentlyUsedPresetScales()
        {
            for (int i = 0; i < this.customViewports.Count; i++)
            {
                var port = this.customViewports[i];
                if (port.IsUsingPresetScale)
                {
                    yield return port.PresetScale;
                }
            }

            // The current sheet is matched by UUID and skipped in the second loop; with no current
            // sheet the key is null.
            var key = _measurementContext.CurrentSheet?.UUID;
            // The pooled list is released when the iteration finishes or its enumerator is
            // disposed, not when the method returns.
            using var _ = SheetsHelper.GetSheetsPooled(out var list);
            for (int i = 0; i < list.Count; i++)
            {
                var sheet = list[i];
                if(sheet.UUID == key)
                {
                    continue;
                }

                // A sheet whose data or viewport list is null contributes nothing.
                var viewports = sheet?.sheet?.userViewports;
                if (viewports == null)
                {
                    continue;
                }

                for (int j = 0; j < viewports.Count; j++)
                {
                    vim.SUserViewPort p = viewports[j];
                    if (!p.isUsingPresetScale)
                    {
                        continue;
                    }

                    // Stored preset values are ints, and any int that TryFromInt rejects is
                    // skipped rather than yielded.
                    if(!EnumUtil.TryFromInt(p.presetScale, ePresetScale.X1_8, out ePresetScale scale))
                    {
                        continue;
                    }

                    yield return scale;
                }
            }
        }

        private void ChangeCurrentMode(System.Func<ICalibrationSubmode> modeGetter)
        {
            // A nested change is logged as an error, but it is not stopped.
            if (IsChangingState)
            {
                Debug.LogError("Change ISectionMode recursive");
            }
            IsChangingState = true;
            // The old submode is closed before the getter builds the new one, and the flag is
            // cleared before Activate, so a submode that changes mode from its own Activate does
            // not log the error.
            currentSubmode?.Close();
            currentSubmode = modeGetter.Invoke();
            IsChangingState = false;
            currentSubmode.Activate();
        }

        private void SaveCurrentViewports()
        {
            List<vim.SUserViewPort> viewports = new();
            customViewports.ForEach((CustomViewport port) =>
            {
                viewports.Add(port.Convert2VimUserViewport());
            });
            OnSaveUserViewportsToCurrentSheetRequested?.Invoke(viewports);
        }

        #region Create Viewport 
        private void TryToStartCreatingViewport()
        {
            // A region viewport is started directly only when a whole-page viewport already
            // exists; otherwise the user is first asked which type to create.
            if (_measurementContext.ViewportList.HasWholePageViewport())
            {
                StartCreatingNewViewport();
            }
            else
            {
                ShowSelectionTypeOfNewViewportPopup(UserText.Measurements_CreateEntireSheetOrSpecificRegionViewport);
            }
        }
        private void ReturnToDefaultMode()
        {
            // Exiting the default submode is handed to the owner through OnCloseClick, and this
            // class does not close itself.
            OnCloseClick?.Invoke();
        }
        private void ShowSelectionTypeOfNewViewportPopup(string caption)
        {
            // Offers three choices: entire sheet, specific region (enters the create-viewport
            // submode), and cancel, which does nothing and is also bound to Escape.
            async.InterruptionViewParams param = new()
            {
                DecisionTitle1 = UserText.Measurements_CustomViewport_EntireSheet,
                DecisionReaction1 = StartCreatingEntireSheetViewport,
                DecisionTitle2 = UserText.Measurements_CustomViewport_SpecificRegion,
                DecisionReaction2 = StartCreatingNewViewport,
                DecisionTitle3 = UserText.Cancel,
                DecisionReaction3 = () => { },
                DecisionHotkey3 = KeyCode.Escape
            };
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(caption, param);
        }
        private void StartCreatingEntireSheetViewport()
        {
            Singleton<CalibrationDialog>.Instance.Open((CalibrationData data) =>
            {
                if (data.Done)
                {
                    // The whole-page viewport covers UV from 0 to 1 on both axes, and
                    // AddNewViewport places it first.
                    CustomViewport newViewport = new CustomViewport()
                    {
                        IsUsingPresetScale = data.UsePreset,
                        PresetScale = data.PresetScale,
                        CustomScale = data.CustomScale,
                        IsWholePage = true,
                        UV = new Rect(0, 0, 1, 1),
                        Name = DEFAULT_WHOLE_PAGE_VIEWPORT_NAME_LOCKEY.LocalizeString(),
                    };
                    AddNewViewport(newViewport);
                }

            }, CalibrationPopup_OnPickFromSheetRequested, CollectRecentlyUsedPresetScales);
        }
        private void StartCreatingNewViewport()
        {
            EnterToCreateViewportSubmode();
        }
        #endregion

        #region Gestures
        /// <summary>
        /// Mouse-down is never blocked; the other gestures go straight to the current submode,
        /// which the constructor has already set.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }
        public bool Click(Vector2 mouse)
        {
            return currentSubmode.Click(mouse);
        }
        public bool DoubleClick(Vector2 mouse)
        {
            return currentSubmode.DoubleClick(mouse);
        }
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            currentSubmode.Drag(mouseFrom, delta);
        }
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return currentSubmode.DragStart(mouseFrom, delta);
        }
        public void FinishDrag(bool canceled)
        {
            currentSubmode.FinishDrag(canceled);
        }
        public bool Hover(Vector2 mouse)
        {
            return currentSubmode.Hover(mouse);
        }
        public bool PressPrimary(Vector2 mouse)
        {
            return currentSubmode.PressPrimary(mouse);
        }
        public void PressUpPrimary()
        {
            currentSubmode.PressUpPrimary();
        }
        public bool RightClick(Vector2 mouse)
        {
            return currentSubmode.RightClick(mouse);
        }
        public bool Wheel(Vector2 center, float value)
        {
            return currentSubmode.Wheel(center, value);
        }
        public bool ZoomGesture(Vector2 center, float value)
        {
            return currentSubmode.ZoomGesture(center, value);
        }

        /// <summary>
        /// When called through IGestureHandler2, these explicit implementations take precedence:
        /// right-click returns false there, and pan and secondary drag are ignored, while the
        /// public RightClick still forwards to the submode.
        /// </summary>
        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
        {
        }

        void IGestureHandler2.FinishPan()
        {
        }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
        }

        void IGestureHandler2.FinishDragSecondary(bool canceled)
        {
        }
        #endregion

        #region Hotkeys
        /// <summary>
        /// Holds the mode-level hotkeys, checked in Consume after the submode has seen the input.
        /// </summary>
        List<TriggerData> triggers;
        private void InitHotkeys()
        {
            triggers = new()
            {
                new TriggerData("Escape", EscapeKeyHandler, new HotKeyConfig(KeyCode.Escape,HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }
        private void EscapeKeyHandler()
        {
            // Escape leaves calibration by asking the context for its default mode, not by
            // switching submodes here.
            _measurementContext.EnterToDefaultMode();
        }
        public void Consume(IReusableData inputData)
        {
            // The current submode sees each input before Strategy.Consume checks this mode's
            // Escape trigger.
            currentSubmode?.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }
        #endregion
    }
}
