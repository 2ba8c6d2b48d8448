/*
 * Drives the toggle view of an issue-object row. It keeps its own IsSelected so the state persists
 * while no view exists, and it applies that state and the platform height when it subscribes to a
 * view. View clicks are forwarded as OnClick.
 */
using System;
using aux;
using ui6;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectTogglePresenter : Presenter<IssueObjectToggleElement>, IDrawableCustomHeight
	{
    public event Action OnClick;

    public bool IsSelected;
    public float height
    {
      get{
        return RuntimePropertiesShared.IsTablet.Value?
          32:
          24;
      }
    }

    public IssueObjectTogglePresenter(IssueObjectToggleElement prefab) : base(prefab)
    { }
    
    /// <summary>
    /// This is empty, so the view state is applied only in SubscribeForView and SetIsSelected.
    /// </summary>
    protected override void RefreshView() {}

    protected override void SubscribeForView()
    {
      // Applying the stored state here lets a newly created view show a selection made before the
      // view existed.
      this.View.SetIsSelected(this.IsSelected);

      View.OnClick += OnClick_Handler;

      View.SetHeight(height);
    }

    protected override void UnsubscribeFromView()
    {
      View.OnClick -= OnClick_Handler;
    }

    private void OnClick_Handler()
    {
      this.OnClick?.Invoke();
    }

    public void SetIsSelected(bool value)
    {
      this.IsSelected = value;
      if (this.IsViewExist)
      {
        View.SetIsSelected(value);
      }
    }
	}
}
