/*
 * Controls the scene and scheduler window: it shows and hides by window state, takes head data for
 * its presenters, lists its top-level presenters, and shows the main checkbox state and selection
 * counts. It raises events for presenter clicks, buttons, select-all, the schedule button and the
 * end of search filtering, and key consumers can be added.
 */
using input2;
using System;
using ui6;
using System.Collections.Generic;

namespace ui.screens.SceneAndScheduler
{
    public interface ISceneAndSchedulerController
    {
        bool IsActive { get; }

        /// <summary>
        /// The three presenter events pass the presenter involved; the other events carry no data.
        /// </summary>
        event Action<IScenePresenter>         Presenter_OnCheckboxClicked;
        event Action<IScenePresenter>         Presenter_OnClicked;
        event Action<IScenePresenter>         Presenter_OnRightClicked;
        event Action                          RemoveBtn_OnClicked;
        event Action                          RenameBtn_OnClicked;
        event Action                          AcceptBtn_OnClicked;
        event Action                          CancelBtn_OnClicked;
        event Action                          OnSelectAllHotKeyPressed;
        event Action                          OnButtonScheduleClicked;
        event Action                          InfoBtn_OnClicked;
        event Action                          OnSearchFieldFilteringEnded;
        event Action                          OnMainCheckboxClicked;

        void Show(SceneAndSchedulerHelper.WindowState state);
        void Hide(SceneAndSchedulerHelper.WindowState state);
        void ApplyData(List<HeadData>                 heads);
        IEnumerable<IScenePresenter> GetAllTopLevelPresenters();

        void SetMainCheckboxState(CheckboxState       state);
        void RefreshSelectionStats(int                selected,    int all, int selectedScenes, int selectedModels);
        void AddKeyConsumer(input2.IToggleConsumer    consumer);
    }
}
