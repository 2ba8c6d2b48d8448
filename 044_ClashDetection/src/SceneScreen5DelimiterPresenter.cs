/*
 * Presenter for a delimiter row. It gets line visibility from a caller-supplied check on the
 * group's order, and the caption from the group's visible caption. It keeps height up to date so
 * rows can be measured without a bound view, using the prefab's serialized label and line heights.
 */
using System;
using UnityEngine;
using ui;
using ui.groups_list;
using ui6;

/// <summary>
/// Логика поведения UI-примитива "разделитель", который используются в плоском списке, который проецируется из дерева групп.
/// </summary>
public class SceneScreen5DelimiterPresenter : Presenter<SceneScreen5Delimiter>, IDelimeterInGroup, IDrawableCustomHeight
{
    SceneScreen5Delimiter heightProvider;

    System.Func<string, bool> shouldShowLineChecker;

    string visibleCaption;
    bool visibleLine;

    public string orderInGroup => string.Empty;
    public float height { get; private set; }

    public SceneScreen5DelimiterPresenter(SceneScreen5Delimiter prefab, System.Func<string,bool> shouldShowLineChecker) : base(prefab)
    {
        this.shouldShowLineChecker = shouldShowLineChecker;
        heightProvider = prefab;
        // With no caption and no line yet, height starts at 0 until Refresh is called.
        RefreshHeight();
    }

    private void RefreshHeight()
    {
        height = GetEstimateHeightByState(!string.IsNullOrEmpty(visibleCaption), visibleLine);
    }

    public void Refresh(Group group)
    {
        visibleLine = shouldShowLineChecker(group.order);
        visibleCaption = group.visibleCaption;
        // Height is updated before the view, so it is correct even when no view is bound.
        RefreshHeight();
        RefreshView();
    }

    public float GetEstimateHeightByState(bool visibleLabel, bool visibleLine)
    {
        return heightProvider.GetHeightByState(visibleLabel, visibleLine);
    }

    protected override void RefreshView()
    {
        if(View != null)
            View.Refresh(visibleCaption, visibleLine);
    }

    #region Override abstract methods.
    protected override void SubscribeForView() { }
    protected override void UnsubscribeFromView() { }
    #endregion
}
