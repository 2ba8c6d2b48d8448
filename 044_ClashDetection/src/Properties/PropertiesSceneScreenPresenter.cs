/*
 * Shows the scene-screen-mode properties facade with a given connection and routes its requests.
 * Closing is re-raised as OnCloseButtonClicked, search-set requests go to SceneScreenLogic, and
 * find-same-property requests go to HelperV5. Open subscribes, applies the connection and makes
 * the facade visible; Close unsubscribes and hides it.
 */
using static ralveto.Project.Props5;
using System;

using System.Collections.Generic;
using ui.screens;

namespace Properties {
  /// <summary>
  /// Отображения свойств на сцене
  /// </summary>
  public sealed class PropertiesSceneScreenPresenter {

    /// <summary>
    /// Вызывается при закрытии свойств
    /// </summary>
    public event Action OnCloseButtonClicked;

    private PropertiesFacade _propsFacade;
    /// <summary>
    /// The facade is fetched from PropertiesController on first use and cached.
    /// </summary>
    private PropertiesFacade propsFacade {
      get {
        if (_propsFacade == null) {
          _propsFacade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
        }
        return _propsFacade;
      }
    }

    /// <summary>
    /// Reads the backing field, so checking activity never fetches the facade; it stays false until
    /// Open or Close first runs.
    /// </summary>
    public bool IsActive {
      get {
        return (_propsFacade != null) && _propsFacade.IsActive;
      }
    }

    private IPropertiesFacadeConnection connection;

    public PropertiesSceneScreenPresenter(IPropertiesFacadeConnection connection) {
      this.connection = connection;
    }

    public void Open() {
      this.SubscribeForEvents();
      this.propsFacade.ApplyConnection(this.connection);
      this.propsFacade.SetIsVisible(true);

    }

    public void Close() {
      this.UnsubscribeFromEvents();
      this.propsFacade.SetIsVisible(false);
    }

    /// <summary>
    /// Unsubscribing first keeps a repeated Open from adding each handler twice.
    /// </summary>
    void SubscribeForEvents() {
      this.UnsubscribeFromEvents();
      this.propsFacade.OnClose += this.CloseButtonClickedHandler;
      this.propsFacade.CreateNewSearchSetRequested += SceneScreenLogic.OpenFindItemsAndRefreshByPropertyConditions;
      this.propsFacade.AddToCurrentSearchSetRequested += SceneScreenLogic.OpenFindItemsAndAddPropertyConditions;
      this.propsFacade.FindSamePropRequested += this.FindSamePropsRequested;
    }

    void UnsubscribeFromEvents() {
      this.propsFacade.OnClose -= this.CloseButtonClickedHandler;
      this.propsFacade.CreateNewSearchSetRequested -= SceneScreenLogic.OpenFindItemsAndRefreshByPropertyConditions;
      this.propsFacade.AddToCurrentSearchSetRequested -= SceneScreenLogic.OpenFindItemsAndAddPropertyConditions;
      this.propsFacade.FindSamePropRequested -= this.FindSamePropsRequested;
    }

    void CloseButtonClickedHandler() {
      this.OnCloseButtonClicked?.Invoke();
    }

    void FindSamePropsRequested(List<AttribValue> list) {
      HelperV5.FindSameProps(list, true, true);
    }

  }
}
