/*
 * Singleton façade that forwards dialog requests and pointer gestures to the SetUserPropertyDialog
 * component singleton, so callers need no scene reference to it. The request methods call the view
 * directly. The gesture methods first check that the view has been instantiated; when it has not,
 * they return false or do nothing.
 */
using System;
using System.Collections.Generic;

using ralveto;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

using ui5;
using UserProps;
using input2;

using UidTimestamp = System.UInt64;
using aux;
using UnityEngine;
using ralveto.db;




public class SetUserPropertyDialogLogic : IGestureHandler, IEditPropertyWindow
{
    public static SetUserPropertyDialogLogic Instance { get { return LSingleton<SetUserPropertyDialogLogic>.Instance; } }
    /// <summary>
    /// Gesture methods check this first, so input that arrives before the dialog exists never goes
    /// through View.
    /// </summary>
    private bool IsViewExist { get { return Singleton<SetUserPropertyDialog>.IsInstantiated(); } }
    private SetUserPropertyDialog View { get { return Singleton<SetUserPropertyDialog>.Instance; } }


    /// <summary>
    /// Unlike the gesture methods below, the request methods do not check IsViewExist.
    /// </summary>
    public void CreateNewProperty()
    {
        View.CreateNewProperty();
    }

    public void CreateNewPropertyForEntities(List<EntityID> entities, System.Action<bool> hasAnyChangesCallback)
    {
        View.CreateNewPropertyForEntities(entities, hasAnyChangesCallback);
    }

    public void CreateNewPropertyForEntitiesCategory(
        List<EntityID> entities,
        PropertyCondition.NameType categoryNameType,
        System.Action<bool> hasAnyChangesCallback)
    {
        View.CreateNewPropertyForEntitiesCategory(entities, categoryNameType, hasAnyChangesCallback);
    }

    public void RenameCategory(PropertyCondition.NameType categoryNameType)
    {
        View.RenameCategory(categoryNameType);
    }

    public void RenameProperty(UserAttrib attrib)
    {
        View.RenameProperty(attrib);
    }

    #region handle input

    /// <summary>
    /// Example: with no dialog instantiated, Click returns false at once; with a dialog that exists
    /// but is hidden, the view's own IsActive check also gives false.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) => IsViewExist && View.BlockMouseDown(mouse);
    public bool Click(Vector2 mouse)          => IsViewExist && View.Click(mouse);
    public bool DoubleClick(Vector2 mouse)    => IsViewExist && View.DoubleClick(mouse);
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (IsViewExist)
            View.Drag(mouseFrom, delta);
    }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) => IsViewExist && View.DragStart(mouseFrom, delta);
    public void FinishDrag()
    {
        if (IsViewExist)
            View.FinishDrag();
    }
    public bool Hover(Vector2 mouse) => IsViewExist && View.Hover(mouse);
    public bool Press(Vector2 mouse) => IsViewExist && View.Press(mouse);
    public bool Wheel(Vector2 center, float value) => IsViewExist && View.Wheel(center, value);
    public bool ZoomGesture(Vector2 center, float value) => IsViewExist && View.ZoomGesture(center, value);

    #endregion
}
