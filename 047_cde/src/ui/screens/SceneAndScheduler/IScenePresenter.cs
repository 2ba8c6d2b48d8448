/*
 * A row in the scene tree: it holds its HeadData and parent, selection and expansion state and a
 * checkbox state, resizes from a float array, and enumerates its children.
 */
using ui6;

namespace ui.screens.SceneAndScheduler
{
    public interface IScenePresenter : IDrawableCustomHeight, IFilterable, IHasHeight
    {
        HeadData      data                   { get; }
        IScenePresenter        Parent                 { get; }
        bool          IsSelected             { get; }
        /// <summary>
        /// Selection is kept both as a bool and as a CheckboxState, each with its own setter.
        /// </summary>
        CheckboxState SelectionState { get; }
        bool          IsExpanded             { get; }

        void SetIsSelected(bool           value);
        void SetIsExpanded(bool           value, bool byUser);
        void SetSelectionState(CheckboxState state);
        void RefreshSize(float[]          array);
        System.Collections.Generic.IEnumerable<IScenePresenter> GetEnumerationOfChildren();
    }
}
