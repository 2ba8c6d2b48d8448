// The other half of StampCategoryPresenter (StampCategoryPresenter.cs calls it): taking a category's data,
// keeping one stamp presenter per stamp of the category and drawing the category view.
using System.Collections.Generic;

public abstract partial class StampCategoryPresenter<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA>
{
    /// <summary>
    /// Presenters of stamps still in the category get the new data, the ones gone are released and the new
    /// ones are made by createFunc; the list is then kept in the category's order.
    /// </summary>
    public void RefreshData(CATEGORY_DATA category)
    {
        this.category = category;
        List<int> newIndices = UIHelperShared.CheckNewAndDeleted(stampPresenters, category,
            (STAMP_PRESENTER presenter, STAMP_DATA data) => presenter.id == data.id,
            (STAMP_PRESENTER presenter, STAMP_DATA data, int index) =>
            {
                presenter.RefreshData(data);
                presenter.Order = index;
            });

        stampPresenters.RemoveAll(presenter =>
        {
            if (presenter.isExist)
                return false;
            presenter.Release();
            return true;
        });

        foreach (int index in newIndices)
        {
            var presenter = createFunc(new StampTypePresenterCreateData<STAMP_DATA>
            {
                stampData = category.Get(index),
                layoutMode = layoutMode,
                prefab = stampPrefab,
                viewMode = viewMode,
                isMultiSelected = isMultiSelected
            });
            presenter.Order = index;
            presenter.isExist = true;
            Subscribe(presenter);
            stampPresenters.Add(presenter);
        }

        stampPresenters.Sort(CompareElements);
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
            View.Refresh(layoutMode, category.type, category.nameStr, IsOpen, isSelected, isHighlighted, viewMode, isMultiSelected, CheckNeedShowBroken());
    }

    void Subscribe(STAMP_PRESENTER presenter)
    {
        presenter.OnClick += () => StampModel_OnClick(presenter);
        presenter.OnMultiselectClick += () => StampModel_OnMultiselectClick(presenter);
        presenter.OnPointerDownWasOccurred += eventData => StampModel_OnPointerDownWasOccurred(eventData, presenter);
        presenter.OnPointerUpWasOccurred += eventData => StampModel_OnPointerUpWasOccurred(eventData, presenter);
        presenter.OnDropWasOccurred += OnDropWasOccurredHandler;
        presenter.OnReadyToDropWasOccurred += OnReadyToDropWasOccurredHandler;
        presenter.OnBrokenClick += () => FireOnStampBrokenClick(presenter);
    }
}
