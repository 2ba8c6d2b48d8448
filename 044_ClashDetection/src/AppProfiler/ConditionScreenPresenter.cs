/*
 * Declares the condition and filter kinds and the contracts for visual operation rows and dropdown
 * entries. A visual operation converts to and from SceneBuilder operation data through
 * GetOperation and SetOperation, and adds the rect transforms that should block gestures to a list
 * the caller passes in.
 */
using System;
using System.Collections.Generic;
using AppSetPicker;
using ui6;
using UnityEngine;
using vim;
using ViewerData.GUI_5.Common.DragNDrop;
using Object = UnityEngine.Object;

namespace AppProfiler {
    public enum ConditionType {
        CustomSelection,
        SearchSet,
        PropertyCondition,
        AppearanceTemplate,
    }

    public enum FilterEnum {
        All,
        Hide,
        Transparency,
        Color,
    }

    public interface IVisualOperation : IDrawableCustomHeight, IDragNDropItem {
        bool NeedRemoveBeforeApply { get; }
        ConditionType ConditionType { get; set; }
        SceneBuilder.VisualOperationEnum visualOperation { get; }

        SceneBuilder.VisualOperation GetOperation ();
        void SetOperation (SceneBuilder.VisualOpData opData);
        void GetActiveGesturesBlockers (List<RectTransform> list);
        void RefreshLayout ();
    }

    /// <summary>
    /// GetPreferredWidth reports a width and SetWidth applies one. GetClickContent returns the rect
    /// transform that takes clicks.
    /// </summary>
    public interface IDropdownElement : IDrawableCustomHeight {
        string Caption { get; }
        bool CanBeFilteredBySearch { get; }

        float GetPreferredWidth();
        void SetWidth(float width);
        RectTransform GetClickContent();
    }
}
