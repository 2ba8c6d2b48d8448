/*
 * Captures a GUI screenshot of the markups and crops it to the area they occupy, while blocking
 * all gestures and mode clicks like a stub. The constructor makes the markups layer current and
 * disables the other UI items. Activate then starts a coroutine on a new GameObject. The coroutine
 * refreshes the markups rect, waits several frames, fits the markups and asks ScreenBaker for a
 * screenshot. The callback crops the texture and hands it to OnFinish, or destroys it if Close has
 * run by then. Close sets the shared closed flag, clears OnFinish, re-enables the container and
 * destroys the coroutine holder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using issue;
using UnityEngine;

namespace markup.create {
    // Делает скриншот разметки и обрезает его по занятой разметкой области.
    public class TakingShotAtMarkups: IMarkupMode {
        
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => aux.TypeHelperShared.FALSE_PROP;
        
        public bool IsAttachmentOrPhotoTakeAvaliable => false;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => false;
        public bool IsAllowsPinChange => false;
        public bool IsAllowsHalftone => false;

        /// <summary>
        /// Receives the final texture, cropped or not, and null if the screenshot came back null.
        /// Once a texture is handed over here, this class does not destroy it.
        /// </summary>
        public event Action<Texture2D> OnFinish;
        
        /// <summary>
        /// Unity stops a coroutine when the GameObject of its MonoBehaviour is destroyed, so
        /// destroying this in Close also ends the capture.
        /// </summary>
        private GameObject coroutineGameObject;
        private IContext context;
        /// <summary>
        /// Set only by Close. It is checked after the waits and again inside the screenshot
        /// callback, because Close can run at any of those points.
        /// </summary>
        private bool closed;
        private bool overrideModesClick = true;
        private bool gesturesConsumed = true;

        private iGUIContainer otherItemsConteiner;
        
        public TakingShotAtMarkups(IContext context, iGUIContainer otherItemsConteiner) {
            this.context = context;
            this.otherItemsConteiner = otherItemsConteiner;
            context.RefreshCurrentLayer(context.markupsLayer); //чтобы подсветка глаза тоже исчезла
            otherItemsConteiner.setEnabled(false);
        }

        /// <summary>
        /// Nothing is captured until Activate is called; the constructor only prepares the layer
        /// and the UI.
        /// </summary>
        public void Activate() {
            coroutineGameObject = new GameObject("ScreenShot coroutineHolder");
            coroutineGameObject.AddComponent<DummyCoroutineHolder>().StartCoroutine(CreateScreenshotAndFinish());
        }
        private IEnumerator CreateScreenshotAndFinish() {
            // The markups rect is recomputed first, and one frame passes before the first closed
            // check.
            context.currentLayer?.RefreshMarkupsRect();
            yield return null;
            if (closed) yield break;
            
            Vector2? areaOccupied = null;
            // The occupied size comes from fitting the markups. With no current layer,
            // areaOccupied stays null and the screenshot is later passed on uncropped.
            if (context.currentLayer != null) {
                areaOccupied = context.currentLayer.FitMarkupsOnFinish();
            }

            if (areaOccupied != null) {
                // если не ждать, прыгающие пины не успеют встать на место, поэтому еще подождем
                yield return null;
            }

            // Two more frames are always awaited: three frames in total without a fitted area,
            // four with one.
            yield return null;
            yield return null;
            if (closed) yield break;
            
            Action<Texture2D> onScreenshot = screenshot => {
                if (screenshot != null && areaOccupied != null) {
                    Vector2 occupied = areaOccupied.Value;
                    // Cropping happens only when both sizes are positive; a zero or negative size
                    // leaves the full screenshot.
                    if (occupied.x > 0 && occupied.y > 0) {
                        // The size is truncated and clamped to the screenshot, e.g. an occupied
                        // 1200.7x500 on a 1024x768 shot gives 1024x500.
                        int width = Mathf.Min(screenshot.width, (int) occupied.x); 
                        int height = Mathf.Min(screenshot.height, (int) occupied.y);
                        Debug.Log("Create issue: screenshot " + width + "x" + height);
                        // Unity texture rows start at the bottom, so reading from y = height -
                        // cropHeight keeps the top-left region; with 768 and 500 that reads rows
                        // 268 to 767.
                        Texture2D cropped = aux.TextureHelper.CreateFromPixels(
                            screenshot.GetPixels(0, screenshot.height - height, width, height),
                            "issue onScreenshot", width, height
                        );
                        // The uncropped texture is destroyed as soon as its pixels are copied, so
                        // only the cropped copy travels on.
                        aux.TextureHelper.DestroyTexture(screenshot);
                        screenshot = cropped;
                    }
                }

                // After Close, OnFinish has been cleared, so nobody would receive the texture; it
                // is destroyed here instead.
                if (!closed) {
                    OnFinish?.Invoke(screenshot);
                }
                else {
                    aux.TextureHelper.DestroyTexture(screenshot);
                }
            };

            // The callback can run later than this line, which is why it reads closed itself
            // instead of relying on the checks above.
            aux.Singleton<ScreenBaker>.Instance.CreateGUIScreenShot(false, onScreenshot);}

        public void Close() {
            closed = true;
            // Clearing the subscribers means a screenshot that arrives after Close is never
            // delivered.
            OnFinish = null;
            otherItemsConteiner.setEnabled(true);
            if (coroutineGameObject != null) {
                UnityEngine.Object.Destroy(coroutineGameObject);
                coroutineGameObject = null;
            }
        }

        /// <summary>
        /// Every mode-button override returns true, so no mode switch is reported as unhandled
        /// while the shot is taken.
        /// </summary>
        public bool OverrideArrowModeClicked() => overrideModesClick;
        public bool OverrideDeafultModeClicked() => overrideModesClick;
        public bool OverrideCancelAllClicked() => overrideModesClick;
        public bool OverrideFinishAllClicked() => overrideModesClick;
        public bool OverridePinModeClicked() => overrideModesClick;
        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info) => overrideModesClick;
        public bool OverrideTakeSceneScreenshotClicked() => overrideModesClick;
        public bool OverrideTextModeClicked() => overrideModesClick;
        public bool OverrideLineModeClicked() => overrideModesClick;
        public bool OverrideCalloutModeClicked() => overrideModesClick;
        public bool OverrideRectModeClicked() => overrideModesClick;
        public bool OverridePenModeClicked() => overrideModesClick;
        public bool OverridePolygonModeClicked() => overrideModesClick;
        public bool OverridePolylineModeClicked() => overrideModesClick;
        public bool OverrideCropModeClicked() => overrideModesClick;
        public bool OverrideEllipseModeClicked() => overrideModesClick;

        /// <summary>
        /// The bool gesture methods all report the gesture as consumed; the void continuations do
        /// nothing.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse) => gesturesConsumed;
        public bool Click(Vector2 mouse) => gesturesConsumed;
        public bool DoubleClick(Vector2 mouse) => gesturesConsumed;
        public void Drag(Vector2 mouseFrom, Vector2 delta) {}
        public bool DragStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        public void FinishDrag(bool canceled) {}
        public bool Hover(Vector2 mouse) => gesturesConsumed;
        public bool PressPrimary(Vector2 mouse) => gesturesConsumed;
        void IGestureHandler2.PressUpPrimary() {}
        public bool RightClick(Vector2 mouse) => gesturesConsumed;
        public bool ZoomGesture(Vector2 center, float value) => gesturesConsumed;
        public bool Wheel(Vector2 center, float value) => gesturesConsumed;
        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishPan() { }
        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }

        /// <summary>
        /// History events are ignored, there is no per-frame work, and selection and paste return
        /// null.
        /// </summary>
        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape) { }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? issuePosition3D) { }

        public void Tick() { }

        public void HandlePhotoMode(bool v) {
        }
        
        public IEnumerable<IEditableMarkup> GetSelectedMarkups() => null;

        public List<IEditableMarkup> PasteMarkups() => null;
        
        public bool IgnoresProgressScreenStateChange() => false;
    }
}
