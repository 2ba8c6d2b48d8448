/*
 * Draws issue markups on the current sheet through two drawers, one for opaque markups and one for
 * markups drawn with a user-set transparency. The constructor initialises both drawers, applies
 * the current transparency setting and subscribes to its changes. ShowMarkupsOnSheet unpacks
 * markup data against the sheet extents, can focus the sheet on the opaque markups' bounds, and
 * can fade the transparent layer in by running a coroutine on the supplied MonoBehaviour. The
 * viewport and rect setters forward the same value to both drawers so they stay aligned.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MarkupsOnSheetViewLogic
{
    /// <summary>
    /// Called on every access, so the logic always works with whichever sheet view is current
    /// rather than one captured at construction.
    /// </summary>
    readonly Func<ISheetView> currentSheetViewGetter;
    readonly markup.MarkupShapeDrawer5 markupsOpaqueView5;
    readonly markup.MarkupShapeDrawer5 markupsTransparentView5;

    readonly MonoBehaviour animCoroutineHolder;
    /// <summary>
    /// Holds the running fade, so a new show or a settings change can stop it before it overwrites
    /// the opacity.
    /// </summary>
    Coroutine animationCoroutine;

    settings.ApplicationOptionsBase settings => Singleton<SettingsServiceBase>.Instance.CurrentSettings;
    ISheetView currentSheetView => currentSheetViewGetter();

    public MarkupsOnSheetViewLogic(markup.MarkupShapeDrawer5 markupsOpaqueView5,
        markup.MarkupShapeDrawer5 markupsTransparentView5, Func<ISheetView> currentSheetViewGetter,
        MonoBehaviour animCoroutineHolder)
    {
        this.markupsOpaqueView5 = markupsOpaqueView5;
        this.markupsTransparentView5 = markupsTransparentView5;
        this.currentSheetViewGetter = currentSheetViewGetter;
        this.animCoroutineHolder = animCoroutineHolder;

        //prepare markups drawing comps
        markupsOpaqueView5.Init(MarkupsViewDecorator.TextureType.Default);
        markupsTransparentView5.Init(MarkupsViewDecorator.TextureType.Auxillary);

        //set current transparency
        Settings_OnOtherMarkupsTransparencyChanged(settings.OtherMarkupsTransparency);
        settings.OnOtherMarkupsTransparencyChanged += Settings_OnOtherMarkupsTransparencyChanged;
    }

    /// <summary>
    /// Returns false and changes nothing when there is no sheet view or it has no extents, because
    /// markups are unpacked in sheet-size coordinates.
    /// </summary>
    public bool ShowMarkupsOnSheet(List<IssueAndMarkupsPack> markupsOpaque, List<IssueAndMarkupsPack> markupsTransparent,
        bool animateTransparent, bool focusOnMarkups, Rect? customVectorDocumentViewportUIRect)
    {
        //prepare markups data
        //if we have no sheet data then there is no reason to add markups
        var SheetIsValidForShowMarkups = currentSheetView != null && currentSheetView.HasExtents;
        if (SheetIsValidForShowMarkups)
        {
            Vector2 sheetSize = currentSheetView.SheetExtents;
            var opaque = markupsOpaque.ConvertAll(pack => pack.Unpack(sheetSize));
            var transparent = markupsTransparent.ConvertAll(pack => pack.Unpack(sheetSize));

            //focus sheet
            if (focusOnMarkups)
            {
                Rect bounds = GetSheetMarkupsBounds(opaque, currentSheetView.AspectRatio);
                // An empty list leaves min at +infinity and max at -infinity, so the size is
                // negative and no focus happens; a single point gives size zero and is skipped as
                // well.
                if (bounds.size.x > 0 || bounds.size.y > 0)
                    currentSheetView.FocusOnRect(bounds, 0.9f);
            }

            Rect documentRect = currentSheetView.GetDocumentRect();
            IVectorTexureView vectorView = currentSheetView.GetVectorTexureView();

            //show opaque
            this.markupsOpaqueView5.Show(opaque, vectorView, documentRect, customVectorDocumentViewportUIRect);
            this.markupsOpaqueView5.Visible = true;

            //show transparent
            StopTransparencyAnimation();
            float settingsOpacity = AplhaToOpacity(settings.OtherMarkupsTransparency);
            if (animateTransparent)
                animationCoroutine = animCoroutineHolder.StartCoroutine(AnimateMarkupsOpacity(0, settingsOpacity));
            else
                markupsTransparentView5.SetMarkupsOpacity(settingsOpacity);

            this.markupsTransparentView5.Show(transparent, vectorView, documentRect, customVectorDocumentViewportUIRect);
            this.markupsTransparentView5.Visible = true;
        }
        return SheetIsValidForShowMarkups;
    }

    public void ClearMarkups()
    {
        markupsOpaqueView5.Clear();
        markupsOpaqueView5.Visible = false;

        markupsTransparentView5.Clear();
        markupsTransparentView5.Visible = false;
    }

    public void SetImageRect(Rect rect)
    {
        markupsOpaqueView5.SetImageRect(rect);
        markupsTransparentView5.SetImageRect(rect);
    }

    public void ChangeViewport(Vector2 viewportUiSize)
    {
        markupsOpaqueView5.ChangeViewport(viewportUiSize);
        markupsTransparentView5.ChangeViewport(viewportUiSize);
    }

    public void SetVectorDocumentViewportUIRect(Rect rect)
    {
        markupsOpaqueView5.SetVectorDocumentViewportUIRect(rect);
        markupsTransparentView5.SetVectorDocumentViewportUIRect(rect);
    }
        
    /// <summary>
    /// Unions the bounds of every drawable markup, skipping markups with no drawable form, then
    /// scales only the y range by the aspect ratio; for example y from 0.2 to 0.4 with ratio 1.5
    /// becomes 0.3 to 0.6.
    /// </summary>
    static Rect GetSheetMarkupsBounds(List<IssueAndMarkups> issueAndMarkups, float docAspectRatio)
    {
        Rect result = Rect.MinMaxRect(
            float.PositiveInfinity,
            float.PositiveInfinity,
            float.NegativeInfinity,
            float.NegativeInfinity);

        foreach (var item in issueAndMarkups)
        {
            foreach (var rawMarkup in item.rawMarkups)
            {
                var dm = rawMarkup.GetDrawbleMarkup();
                if (dm != null)
                {
                    Rect bounds = dm.GetBounds();
                    result.min = Vector2.Min(result.min, bounds.min);
                    result.max = Vector2.Max(result.max, bounds.max);
                }
            }
        }

        result.yMin *= docAspectRatio;
        result.yMax *= docAspectRatio;

        return result;
    }

    /// <summary>
    /// A settings change cancels any running fade so the new value is not replaced by the fade's
    /// end value.
    /// </summary>
    void Settings_OnOtherMarkupsTransparencyChanged(float transparency)
    {
        StopTransparencyAnimation();
        markupsTransparentView5.SetMarkupsOpacity(AplhaToOpacity(transparency));
    }

    void StopTransparencyAnimation()
    {
        if (animationCoroutine != null)
        {
            animCoroutineHolder.StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }
    }

    /// <summary>
    /// Sets opacity to 0 at once, waits 0.4 s, then eases over 0.2 s using 1 - sqrt(timeLeft/time):
    /// with 0.05 s left the factor is 1 - sqrt(0.25) = 0.5, so the fade starts slowly and finishes
    /// fast.
    /// </summary>
    IEnumerator AnimateMarkupsOpacity(float fromOpacity, float toOpacity)
    {
        var delayBeforeAnimation = 0.4f;
        var animtime = 0.2f;
        var maxNotAnimatingDelay = 1.0f;
        markupsTransparentView5.SetMarkupsOpacity(0);
        yield return new WaitForSeconds(delayBeforeAnimation);

        float time = animtime;
        float timeLeft = time;
        float maxNotAnimationTimeLeft = maxNotAnimatingDelay;
        while (timeLeft > 0)
        {
            float opacity = fromOpacity + (toOpacity - fromOpacity) * (1 - Mathf.Sqrt(timeLeft / time));
            markupsTransparentView5.SetMarkupsOpacity(opacity);

            //do not animate opacity if sheet is moving, it helps to identify moments when ISheetView.IsMoving is stuck
            if (currentSheetView != null && currentSheetView.IsMoving && maxNotAnimationTimeLeft > 0)
            {
                maxNotAnimationTimeLeft -= Time.deltaTime;
                if (maxNotAnimationTimeLeft <= 0)
                {
                    Debug.LogError("sheet moving too long, probably IsMoving variable stuck");
                }

                yield return null;
                continue;
            }

            timeLeft -= Time.deltaTime;
            yield return null; //schedule to the next frame
        }

        // Sets the exact target, since the last in-loop value is computed before the final time
        // step.
        markupsTransparentView5.SetMarkupsOpacity(toOpacity);
        animationCoroutine = null;
    }

    /// <summary>
    /// Turns a percentage transparency into opacity: 30 becomes 0.7, 0 becomes fully opaque and 100
    /// becomes invisible.
    /// </summary>
    static float AplhaToOpacity(float alpha)
    {
        return 1f - alpha / 100f;
    }
}
