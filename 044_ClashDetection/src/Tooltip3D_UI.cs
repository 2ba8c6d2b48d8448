/*
 * Shows a hover tooltip of name/value rows next to a screen position, sized to its text and kept
 * on screen. Show copies the pairs into properties, stores the position and raises a repaint flag.
 * Nothing is laid out until the next Update, which sizes and places the panel, fills rowHeights,
 * and then paints rows through PropertyView instances cached by row index. Sizing must run before
 * painting, because Repaint reads the rowHeights, nameWidth and valueWidth that
 * EstimateOverlaySize leaves behind. Setting IsVisible to false clears the data and releases every
 * cached view on the next Update.
 */
using System.Collections.Generic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Area = ui.common.Area;

[RequireComponent(typeof(Area))] // Required for holder
public sealed class Tooltip3D_UI : MonoBehaviour, ITooltip3DView
{
    [Header("Common")] [SerializeField] private Area panel;

    [Header("Properties")] [SerializeField]
    private Area content;

    [SerializeField] private PropertyView itemPrefab;

    /// <summary>
    /// One height per laid-out row, either 15 or 31. It is rebuilt by each EstimateOverlaySize call
    /// and read by Repaint, so it can hold fewer entries than properties.
    /// </summary>
    private readonly List<float> rowHeights = new List<float>();

    private readonly List<Property> properties = new List<Property>();
    /// <summary>
    /// Scratch list for ReleaseObsoleteNodes, because entries can't be removed from model2viewCache
    /// while it is being enumerated.
    /// </summary>
    private List<KeyValuePair<int, PropertyView>> obsoleteNodes = new List<KeyValuePair<int, PropertyView>>();
    /// <summary>
    /// Row index to its spawned view; the extra ellipsis row painted by Repaint is stored under
    /// index + 1.
    /// </summary>
    private Dictionary<int, PropertyView> model2viewCache = new Dictionary<int, PropertyView>();

    private bool _isVisible;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            FireRepaintRequest();
        }
    }

    private void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    /// <summary>
    /// Row budget counted in lines: a row taller than minLineHeight counts as two.
    /// </summary>
    private const int maxVisibleLines = 10;
    private const float minLineHeight = 15;
    private const float maxLineHeight = 31;
    private bool doesNeedRepaint;

    /// <summary>
    /// Paints rows until 10 lines are used. A row that would push the total past 10 is drawn as an
    /// ellipsis at single-line height. A row that lands exactly on 10 is handled by its size: a
    /// one-line row is itself replaced by an ellipsis, while a two-line row is squeezed to one line
    /// and an ellipsis is painted at index + 1. Example: with ten 15-high rows, index 9 brings the
    /// count to 10 and is painted as the ellipsis.
    /// </summary>
    private void Repaint()
    {
        for (int visibleLines = 0, index = 0; index < rowHeights.Count && visibleLines < maxVisibleLines; index++)
        {
            float lineHeight = rowHeights[index];
            var linesEquivalent = lineHeight > minLineHeight ? 2 : 1;
            int remainingLines = visibleLines + linesEquivalent;
            var dontFitMoreLines = remainingLines > maxVisibleLines;
            bool fitSingleElementOnly = remainingLines == maxVisibleLines && index < maxVisibleLines;
            var hasTwoLinesThatNeedEllipsis = fitSingleElementOnly && linesEquivalent == 1;
            var hasSingleLineThatNeedEllipsis = fitSingleElementOnly && linesEquivalent == 2;
            Property p = dontFitMoreLines || hasTwoLinesThatNeedEllipsis ? Property.Ellipsis : properties[index];
            float currentLineHeight = dontFitMoreLines || hasSingleLineThatNeedEllipsis ? minLineHeight : lineHeight;
            GetView(index)
                .Repaint(index, nameWidth, valueWidth, currentLineHeight, p);
            if (hasSingleLineThatNeedEllipsis)
            {
                GetView(index + 1)
                    .Repaint(index + 1, nameWidth, valueWidth, minLineHeight, Property.Ellipsis);
            }

            visibleLines += linesEquivalent;
        }
    }

    /// <summary>
    /// Size is computed before position because AdoptScreenPosition shifts the panel by its width
    /// and height. holder is set even when hidden, which is what makes the panel disappear.
    /// </summary>
    private void UpdateLayout()
    {
        if (IsVisible)
        {
            Vector2 size = EstimateOverlaySize(properties);
            Vector2 position = AdoptScreenPosition(initialPosition, size);
            Rect r = new Rect(position, size);
            panel.positionAndSize = r;
        }

        holder.enabled = IsVisible;
    }

    public static Tooltip3D_UI Instance => Singleton<Tooltip3D_UI>.Instance;

    private Area holder;

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    /// <summary>
    /// Work is deferred to at most one pass per frame, so several Show or IsVisible changes in one
    /// frame cost a single layout. ReleaseObsoleteNodes runs after Repaint so that views painted in
    /// this pass are kept.
    /// </summary>
    private void Update()
    {
        if (doesNeedRepaint)
        {
            UpdateLayout();
            if (IsVisible)
            {
                Repaint();
                ReleaseObsoleteNodes();
                panel.refreshRect();
            }
            else ResetView();

            doesNeedRepaint = false;
        }
    }

    public void Show(Vector2 positionUI, List<(string, string)> properties)
    {
        ActualizeData(properties);
        Show(positionUI);
    }

    private void Show(Vector2 position)
    {
        this.initialPosition = position;
        this.IsVisible = true;
        // Raised again even when IsVisible was already true, so new data on an already visible
        // tooltip still repaints.
        FireRepaintRequest();
    }

    Vector2 initialPosition;

    /// <summary>
    /// Puts the panel 24 units below the pointer, in ui3 coordinates. Every test below checks the
    /// unadjusted rectangle. A left edge under 24 moves to 24, and a right edge past the screen
    /// moves left to end 24 short of it. A top under 24 moves to 24. A bottom past the screen, or a
    /// rectangle covering the pointer, flips the panel to sit above the pointer.
    /// </summary>
    private Vector2 AdoptScreenPosition(Vector2 initialPosition, Vector2 size)
    {
        initialPosition = UnityHelpersShared.screen2ui3(initialPosition);
        const float TOOLTIP_OFFSET = 24f;

        // Basically we think about top left position of the holder.
        Vector2 result = initialPosition;
        result.y += TOOLTIP_OFFSET;
        Rect resultRect = new Rect(result, size);

        if (resultRect.xMin < TOOLTIP_OFFSET)
        {
            result.x = TOOLTIP_OFFSET;
        }

        if (resultRect.xMax > UnityHelpersShared.ui3ScreenWidth)
        {
            result.x = UnityHelpersShared.ui3ScreenWidth - size.x - TOOLTIP_OFFSET;
        }

        if (resultRect.yMin < TOOLTIP_OFFSET)
        {
            result.y = TOOLTIP_OFFSET;
        }

        if (resultRect.yMax > UnityHelpersShared.ui3ScreenHeight || resultRect.Contains(initialPosition))
        {
            result.y = initialPosition.y - size.y - TOOLTIP_OFFSET;
        }

        return result;
    }

    float nameWidth;
    float valueWidth;

    /// <summary>
    /// Width is 250 by default, grows to fit the longest name plus the longest value plus 18
    /// padding, and is capped at 386. When capped, the inner 368 is split in the name/value ratio
    /// clamped to 1/3..3, and names never get more than they need. Example: names 300 and values
    /// 200 give cell 518 and ratio 1.5, so nameWidth is 220.8 and valueWidth is 147.2. Below the
    /// cap, values get all the width left after the longest name.
    /// </summary>
    private Vector2 EstimateOverlaySize(IList<Property> properties)
    {
        // Has to run first: ComputeHeights appends to rowHeights, so otherwise rows left from the
        // previous show would be painted too.
        ResetLayoutData();
        float maxNameWidth, maxValueWidth;

        IList<Vector2> figureSizes = GetMaxWidth(properties, out maxNameWidth, out maxValueWidth);
        var cell = maxNameWidth + maxValueWidth + 2 * 9;
        float width = 250f;
        nameWidth = maxNameWidth;
        if (cell > 386f)
        {
            width = 386f;
            float @ratio = maxNameWidth / maxValueWidth;
            ratio = Mathf.Clamp(ratio, 1.0f / 3.0f, 3f);
            nameWidth = Mathf.Min((width - 2 * 9) * ratio / (1f + ratio), nameWidth);
        }
        else if (cell > 250f)
        {
            width = cell;
        }

        valueWidth = width - nameWidth - 2 * 9;
        float height = ComputeHeights(figureSizes, nameWidth, valueWidth) + 10;
        return new Vector2(width, height);
    }

    /// <summary>
    /// Measures only the first 10 properties, the most that can be shown. Each vector holds the
    /// name width in x and the value width in y.
    /// </summary>
    private IList<Vector2> GetMaxWidth(IList<Property> properties, out float maxNameWidth, out float maxValueWidth)
    {
        maxNameWidth = 0;
        maxValueWidth = 0;
        List<Vector2> figures = new List<Vector2>();
        for (int i = 0; i < properties.Count && i < maxVisibleLines; i++)
        {
            Property property = properties[i];
            float nameWidth = itemPrefab.EstimateNameWidth(property.name);
            float valueWidth = itemPrefab.EstimateValueWidth(property.value);
            maxNameWidth = Mathf.Max(maxNameWidth, nameWidth);
            maxValueWidth = Mathf.Max(maxValueWidth, valueWidth);

            var sizes = new Vector2(nameWidth, valueWidth);
            figures.Add(sizes);
        }

        return figures;
    }

    /// <summary>
    /// A row gets 31 when its name or value is wider than its column, otherwise 15, with 2 between
    /// rows. Rows stop once 10 lines are counted. The sum is capped at 168, which ten single-line
    /// rows reach exactly (10 × 15 + 9 × 2).
    /// </summary>
    private float ComputeHeights(IList<Vector2> widths, float nameWidth, float valueWidth)
    {
        int linesTotal = 0;
        float result = 0;
        for (int i = 0; i < widths.Count && linesTotal < maxVisibleLines; i++)
        {
            Vector2 sizes = widths[i];
            var needMoreThanOneLine = sizes.x > nameWidth
                                      || sizes.y > valueWidth;
            float rowHeight = needMoreThanOneLine ? maxLineHeight : minLineHeight;
            rowHeights.Add(rowHeight);
            result += rowHeight;
            if (i > 0)
            {
                result += 2;
            }

            linesTotal += needMoreThanOneLine ? 2 : 1;
        }

        result = Mathf.Min(result, 168f);
        return result;
    }

    private void ResetLayoutData()
    {
        nameWidth = 0;
        valueWidth = 0;
        rowHeights.Clear();
    }

    private void ActualizeData(List<(string, string)> properties)
    {
        this.properties.Clear();
        foreach ((string, string) p in properties)
        {
            AddProperty(p.Item1, p.Item2);
        }
    }

    private void AddProperty(string name, string value)
    {
        Property prop = new Property(name, value);
        this.properties.Add(prop);
    }

    /// <summary>
    /// Releases and removes from the cache every view whose WasRenderedInFrame is below the current
    /// Time.renderedFrameCount.
    /// </summary>
    private void ReleaseObsoleteNodes()
    {
        foreach (var kvp in model2viewCache)
        {
            if (kvp.Value.WasRenderedInFrame < Time.renderedFrameCount)
                obsoleteNodes.Add(kvp);
        }

        if (obsoleteNodes.Count != 0)
        {
            foreach (var kvp in obsoleteNodes)
            {
                kvp.Value.Release();
                this.model2viewCache.Remove(kvp.Key);
            }

            obsoleteNodes.Clear();
        }
    }

    /// <summary>
    /// Runs on hide: clears the data and releases all cached views, so the next Show spawns fresh
    /// rows.
    /// </summary>
    private void ResetView()
    {
        this.properties.Clear();
        ReleaseNodes();
    }

    private void ReleaseNodes()
    {
        foreach (var kvp in model2viewCache)
        {
            kvp.Value.Release();
        }

        model2viewCache.Clear();
    }

    private PropertyView GetViewFromCache(int nodeId)
    {
        if (model2viewCache.TryGetValue(nodeId, out var view))
            return view;
        return null;
    }

    /// <summary>
    /// Reuses the cached view for this row index, or spawns one from itemPrefab and parents it
    /// under content. A null spawn is returned without being cached.
    /// </summary>
    private PropertyView GetView(int id)
    {
        var treeNodeView = GetViewFromCache(id);
        if (treeNodeView != null)
        {
            return treeNodeView;
        }

        treeNodeView = Build();
        if (treeNodeView == null) return null;

        treeNodeView.transform.SetParent(content.transform, false);
        model2viewCache.Add(id, treeNodeView);
        return treeNodeView;
    }

    private PropertyView Build()
    {
        PropertyView view = itemPrefab.Spawn();
        return view;
    }
}
