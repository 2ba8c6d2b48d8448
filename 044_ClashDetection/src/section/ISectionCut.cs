/*
 * Contracts for the section cut feature: a mode interface, a context struct bundling the section
 * view, plane and box models and toolbar connection, and view interfaces exposing the buttons for
 * regular, issue-edit and viewport variants of the plane and box UIs.
 */
using System;
using UnityEngine;
using static markup.create.OpenData;
using ui5;
using UnityEngine.UI;
using markup.create;

namespace section
{
    public interface IMode
    {
        bool IsVisible { get; }
        bool AllowsSheetApartFromPlaneCut { get; }
        bool IsClearSectionVisible { get; }
        IGetEventedProperty<RectOffsetStruct> CameraConnection { get; }

        void Activate();
        void Close();
        void HandleClippingModeChanged();

        void ClearCut();
    }

    /// <summary>
    /// A plain struct, so assigning or passing it copies its four fields; setting a field on a copy
    /// leaves the original unchanged.
    /// </summary>
    public struct SectionCutContext
    {
        public SectionUI view;
        public SectionPlaneModel plane;
        public SectionBoxModel box;
        public BottomToolbar.Connection toolbarConnection;
    }

    public interface IBoxUISimple
    {
        ButtonToggle5 togglePlaneCube { get; }
        Button newButton { get; }
        Button clearButton { get; }
        event Action<SectionBoxModel.Mode> OnModeClicked;
        event Action OnMoveBackfaceClicked;

        void Refresh(SectionBoxModel.Mode mode, SectionBoxModel.MoveMode moveMode);
    }

    /// <summary>
    /// Declares the same done and cancel buttons as IBoxUIEditIssue; the two differ in Show, where
    /// the issue variant takes isClash.
    /// </summary>
    public interface IBoxUIEdit : IBoxUISimple
    {
        Button doneIssueEdit { get; }
        Button cancelIssueEdit { get; }
        void Show();
    }

    public interface IBoxUIEditIssue : IBoxUISimple
    {
        Button doneIssueEdit { get; }
        Button cancelIssueEdit { get; }
        void Show(bool isClash);
    }

    public interface IPlaneUISimple
    {
        Button clearButton { get; }
        Button newButton { get; }
        ButtonToggle5 linkSheet { get; }
        ButtonToggle5 togglePlaneCube { get; }
    }

    /// <summary>
    /// Shares addMarker, close and Show with ISectionBoxUIRegular but extends IPlaneUISimple, which
    /// has no Refresh or mode events, while the box version extends IBoxUISimple, which has both.
    /// </summary>
    public interface IPlaneUIRegular : IPlaneUISimple
    {
        AddMarkerButton5 addMarker { get; }
        Button close { get; }
        void Show();
    }

    public interface ISectionBoxUIRegular : IBoxUISimple
    {
        AddMarkerButton5 addMarker { get; }
        Button close { get; }
        void Show();
    }

    public interface ISectionBoxUIEditViewportBounds
    {
        void Show();
        Button cancel { get; }
        Button done { get; }
        Text boundsUpperText { get; }
        Text boundsLowerText { get; }
    }

    public interface ISectionPlaneUIEditIssue : IPlaneUISimple
    {
        Button doneIssueEdit { get; }
        Button cancelIssueEdit { get; }
        void Show();
    }

    public interface ISectionMinimizedUI
    {
        void SetHiddenState();
    }

    /// <summary>
    /// Has only Show, cancel and done; IPlaneUIViewportInit repeats these and adds reset, and the
    /// two share no base interface.
    /// </summary>
    public interface IPlaneUIViewportPosition
    {
        void Show();
        Button cancel { get; }
        Button done { get; }
    }

    public interface IPlaneUIViewportInit
    {
        void Show();
        Button cancel { get; }
        Button done { get; }
        Button reset { get; }
    }
}
