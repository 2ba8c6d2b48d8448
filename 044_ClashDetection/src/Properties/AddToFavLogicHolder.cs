/*
 * Two evented properties recompute two answers for the current properties selection: whether it
 * can be added to favorite attributes, and whether the current preset can be edited. Each
 * subscribes in its constructor to four sources and recomputes on any of them: the selection flag
 * it is given, the preset controller's current-preset event, its preset-selected event, and the
 * runtime flag for managing favorite attributes. Neither computes in its constructor, so Value
 * keeps its default until the first event. Both read the loaded project and the preset controller
 * singletons at refresh time rather than caching them.
 */
using static Properties.PropertiesFacade;

namespace Properties {
  /// <summary>
  /// Содержит в себе сложную логику касательно возможности создавать избранные аттрибуты,
  /// </summary>
  internal class AddToFavStrategy : EventedProperty<eAddToFavorite> {

    EventedProperty<bool> hasAnyPropSelected;
    public AddToFavStrategy(EventedProperty<bool> hasAnyPropSelected) {
      this.hasAnyPropSelected = hasAnyPropSelected;

      hasAnyPropSelected.OnChanged += value => {
        this.Refresh();
      };

      PropertiesPresetController.Instance.OnCurrentPresetChanged += this.Refresh;
      PropertiesPresetController.Instance.OnPresetSelected       += this.Refresh;
      RuntimeProperties.Instance.IsManageFavoriteAttribOperationEnabled.OnChanged += value => {
        this.Refresh();
      };

    }

    /// <summary>
    /// Checks run in order. Any missing prerequisite gives DISABLED, and a preset that cannot be
    /// edited asks to create a new one. A local project or a non-shared preset gives OK. A shared
    /// preset gives OK only with the manage-attributes right, and otherwise asks to create a new
    /// preset.
    /// </summary>
    void Refresh() {
      eAddToFavorite ret;
      var curPreset = PropertiesPresetController.Instance.CurrentPreset;
      var proj = LoadedProject.Instance;
      if (!LoadedProject.AllChangeOperationsDisabled() && this.hasAnyPropSelected.Value && curPreset != null && proj != null) {

        if (curPreset.CanBeEdited) {
          if (proj.IsLocal) {
            ret = eAddToFavorite.OK;
          }
          else if (curPreset.IsShared && this.hasRightsToManageFavAttribs) {
            ret = eAddToFavorite.OK;
          }
          else if (curPreset.IsShared && !this.hasRightsToManageFavAttribs) {
            ret = eAddToFavorite.DONT_HAS_RIGHTS_TO_CHANGE_SHARED__CREATE_NEW;
          }
          else if (!curPreset.IsShared) {
            ret = eAddToFavorite.OK;
          }
          else {
            UnityEngine.Debug.LogError("unexpected behaviour");
            ret = eAddToFavorite.DISABLED;
          }

        }
        else {
          ret = eAddToFavorite.CURRENT_IS_DEFAULT__CREATE_NEW;
        }
      }
      else {
        ret = eAddToFavorite.DISABLED;
      }


      this.Value = ret;
    }

    /// <summary>
    /// False when no project is loaded.
    /// </summary>
    bool hasRightsToManageFavAttribs {
      get {
        return LoadedProject.Instance?.IsEnable(vim.Marker.OP.OPR_MANAGE_ATTRIBS) ?? false;
      }
    }
  }

  /// <summary>
  /// Содержит в себе сложную логику касательно возможности создавать избранные аттрибуты,
  /// </summary>
  internal class CanEditCurrentPreset : EventedProperty<bool> {
    EventedProperty<bool> hasAnyPropSelected;
    public CanEditCurrentPreset(EventedProperty<bool> hasAnyPropSelected) {
      this.hasAnyPropSelected = hasAnyPropSelected;

      hasAnyPropSelected.OnChanged += value => {
        this.Refresh();
      };

      PropertiesPresetController.Instance.OnCurrentPresetChanged += this.Refresh;
      PropertiesPresetController.Instance.OnPresetSelected       += this.Refresh;
      RuntimeProperties.Instance.IsManageFavoriteAttribOperationEnabled.OnChanged += value => {
        this.Refresh();
      };
    }

    /// <summary>
    /// True only when change operations are allowed, the controller reports that the current preset
    /// can be managed, and something is selected.
    /// </summary>
    void Refresh() {
      bool b = !LoadedProject.AllChangeOperationsDisabled() && PropertiesPresetController.Instance.CanManageCurrentPreset && this.hasAnyPropSelected.Value;
      this.Value = b;
    }

  }
}
