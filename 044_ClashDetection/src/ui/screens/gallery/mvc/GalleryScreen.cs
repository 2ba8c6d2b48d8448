/*
 * Connects a search field, a sort combo box, a close button and a progress indicator to a
 * GalleryScrollView, and lets the gallery's GalleryElemetsBuilder be swapped at runtime. Awake
 * finds the scroll view among the children and hooks up close and sort syncing. Start installs the
 * search filter and only then assigns the serialized builder, so the elements the builder adds are
 * filtered from the first one. The Builder setter relies on Controller, which Awake sets, so it
 * must not be used before Awake.
 */
using System;
using System.Collections;
using application.logic;
using aux;
using ui.common;
using ui.text;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
  public abstract class GalleryScreen : ui.common.Screen
  {
    /// <summary>
    /// Search area whose passivity follows ToolbarPassivity.
    /// </summary>
    [SerializeField] private Area search;
    [SerializeField] protected Area closeButton;
    [SerializeField] protected Element toolbarProgressElement;
    [SerializeField] protected ExpandableComboBox orderBy;
    /// <summary>
    /// Builder assigned through the Builder setter in Start.
    /// </summary>
    [SerializeField] protected GalleryElemetsBuilder galleryBuilder;
    [SerializeField] private SimpleFilterViewImpl searchView;

    #region fields
    /// <summary>
    /// Builder that is currently connected and subscribed to BuildActivated; null means none.
    /// </summary>
    private GalleryElemetsBuilder _builder;
    #endregion // fields

    /// <summary>
    /// Write-only property that makes both the search area and the sort combo box passive or active
    /// together.
    /// </summary>
    protected virtual Boolean ToolbarPassivity
    {
      set
      {
        search.Passive = value;
        orderBy.Passive = value;
      }
    }

    protected virtual void ClearSearch()
    {
      this.searchView.TextField.Value = String.Empty;
    }

    /// <summary>
    /// Focus is applied half a second later through the FocusField coroutine, not in this frame.
    /// </summary>
    protected virtual void FocusSearch()
    {
      StartCoroutine(FocusField(this.searchView.TextField));
    }

    protected virtual void UnfocusSearch()
    {
      Singleton<FocusManager>.Instance.FocusedControl = null;
    }

    private IEnumerator FocusField(TextControl controll)
    {
      yield return new WaitForSeconds(0.5f);
      controll.focus();
    }

    #region properties
    public GalleryScrollView Controller { get; private set; }

    public GalleryElemetsBuilder Builder
    {
      get
      {
        return _builder;
      }
      // Teardown of the old builder runs before connecting the new one: disconnect, cancel any
      // build in progress, unsubscribe, and clear every model from the controller so no elements
      // from two builders are mixed.
      protected set
      {
        if (_builder == value)
          return;

        if (_builder != null)
        {
          _builder.Disconnect();
          _builder.CancelBuilding();
          _builder.BuildActivated -= BuildActivated;
          Controller.Clear();
        }

        Debug.Log($"--------------------------\n  screen change builder: {_builder}" + $" => {value?.ToString()}");
        _builder = value;

        if(_builder != null) 
        {
          _builder.Connect();
          _builder.BuildActivated += BuildActivated;
        }

        // A hidden screen skips the rebuild here and rebuilds later in OnAnimationFinished.
        if (this.Visible)
          Controller.Rebuild();
      }
    }
    #endregion // properties

    #region unity event functions
    protected override void Awake()
    {
      base.Awake();
      Controller = GetComponentInChildren<GalleryScrollView>();
      closeButton.clickCallback += Quit;
      Controller.SortingTypeChanged += SortingTypeChangingHandler;
    }

    protected override void Start()
    {
      base.Start();

      AnimationFinished += OnAnimationFinished;
      // The combo item id is cast straight to SortingTypeEnum, so ids 0 and 1 mean ByName and
      // ByDate. The SortingType setter returns early on an unchanged value, which ends the loop
      // back through SortingTypeChanged.
      orderBy.Items.OnSelectedItemWasChanged += (long id) => Controller.SortingType = (GalleryScrollView.SortingTypeEnum)(int)id;
      Controller.Filter = this.CreateFilter(this.searchView);
      this.Builder = galleryBuilder;

      // Pushes the controller's initial sort type (ByDate by default) into the combo box.
      SortingTypeChangingHandler(Controller.SortingType);
    }
    #endregion // unity event functions


    /// <summary>
    /// Builds a filter driven by a single search request bound to searchView.
    /// </summary>
    protected virtual FilterImpl<GalleryElementModel> CreateFilter(SimpleFilterViewImpl filterView)
    {
      FilterImpl<GalleryElementModel> filter = new FilterImpl<GalleryElementModel>();
      filter.ConnectRequest(new GalleryElementModelSearchRequest(this.searchView, 0));
      return filter;
    }

    protected virtual void OnAnimationFinished(bool minimized)
    {
      // When minimized, ClearView releases the views but keeps the models; when restored, a full
      // rebuild is requested.
      if (minimized)
        Controller.ClearView();
      else
        Controller.Rebuild();
    }

    protected virtual void Quit()
    {
      Singleton<FeaturesController>.Instance.RevertState(true);
    }

    private void SortingTypeChangingHandler(GalleryScrollView.SortingTypeEnum sortingType)
    {
      orderBy.Items.SelectedItem = (Int32)sortingType;
    }

    /// <summary>
    /// While a build runs, the toolbar shows progress and the empty gallery reads as loading;
    /// afterwards the builder's own no-elements text is shown.
    /// </summary>
    protected virtual void BuildActivated(bool active)
    {
      toolbarProgressElement.setEnabled(active);
      Controller.EmptyGalleryMessage = (active) ? UserText.Loading : this.Builder.NoElementsMessage;
    }
  }
}
