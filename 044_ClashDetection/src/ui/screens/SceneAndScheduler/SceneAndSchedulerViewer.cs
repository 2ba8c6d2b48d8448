/*
 * Holds the editor-assigned references for the scene-and-scheduler window, its list and column
 * builders, and its two toolbars (scene/scheduler and load/unload). It relays Unity's quit, pause
 * and per-frame messages as C# events, so code that is not a MonoBehaviour can react to them. It
 * has no other logic. Reference fields stay null until they are assigned in the Inspector.
 */
using System;
using AppProfiler;
using SSet;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ui.screens.SceneAndScheduler
{
  public class SceneAndSchedulerViewer : MonoBehaviour
  {
    #region Generic Elements

    /// <summary>
    /// The field is hidden in the Inspector but remains a public serialized field that code can
    /// read and set.
    /// </summary>
    [HideInInspector]
    public bool IsActive;
    
    public Text WindowTitle = null;

    public RectTransform WindowContentRT = null;

    public AdditionalHeaderBuilder columnBuilder = null;

    public ListBuilder listBuilder = null;

    public Transform mainParent = null;

    public Transform addParent = null;

    public SceneMainElement mainPrefab = null;

    public SceneAddContainerElement addPrefab = null;

    public LinkedScrolls linkedScrolls = null;

    public MultiStateButton6 mainCheckbox = null;

    public Button buttonExpandCallapseAll = null;

    public ZText textSelectedOf = null;

    public SceneAndSchedulerMainColumn mainColumn = null;

    public GestureSystem gestureSystem = null;

    public SceneAndSchedulerGhost dragGhost = null;

    public ScrollRect addScroll = null;

    public SimpleFilterViewImpl5 Filter = null;

    public Button CloseButton = null;

    public GameObject DropLine = null;

    public PixelPerfectDisabler PixelPerfectDisabler = null;

    /// <summary>
    /// These three events are raised only from the Unity message methods at the end of the class.
    /// </summary>
    public event Action OnApplicationQuitEvent;
    public event Action<bool> OnApplicationPauseEvent;
    public event Action OnUpdate;
    

    #endregion

    #region Toolbars

    #region Scene&Scheduler

    [Header("Scene and scheduler")]
    public GameObject SceneAndSchedulerToolbar;

    public Button ButtonScheduleExport = null;

    public Button RemoveBtn = null;

    public Button ExportBtn = null;
    
    public Button RenameBtn = null;

    public Button SceneAndSchedule_CopyColumnBtn = null;

    /// <summary>
    /// The type is written with its full name because UnityEngine.UI, imported above, also defines
    /// a Dropdown type.
    /// </summary>
    public AppProfiler.Dropdown sceneAndScheduleContextMenu = null;

    #endregion

    #region Load / Unload

    [Header("Load/Unload")]
    public GameObject LoadUnloadToolbar;

    public GameObject PresetsDropdownContainer;
    public GameObject SaveModelSelectionButtonContainer;

    public Button SaveModelSelectionButton = null;

    public DropdownButton ContextMenuButton = null;

    public DropdownButton PresetListButton = null;

    public Text SelectedPresetText = null;

    public Button InfoButton = null;


    public GameObject LoadUnloadBeforeLoad3DBottomLayer = null;
    public GameObject LoadUnloadByUserBottomLayer = null;

    public Button LoadUnload_CopyColumnBtn = null;

    /// <summary>
    /// These arrays are null unless they are filled in the Inspector, so code that loops over them
    /// depends on the scene setup.
    /// </summary>
    public Button[] AcceptButtons = null;

    public Button[] CancelButtons = null;

    public DropdownElement LoadUnloadContextMenuMainBtn = null;

    public AppProfiler.Dropdown LoadUnloadContextMenu = null;
    
    public AppProfiler.Dropdown LoadUnloadPresetListDropdown = null;

    public RectTransform LayoutGroupBottomButtonsByUser = null;

    public RectTransform LayoutGroupBottomButtonsBeforeLoad3D = null;

    public Canvas canvas;

    #endregion

    #endregion

    /// <summary>
    /// Unity sends this message before the application exits. With no subscribers, the
    /// null-conditional call does nothing.
    /// </summary>
    private void OnApplicationQuit()
    {
      this.OnApplicationQuitEvent?.Invoke();
    }
    /// <summary>
    /// Unity passes true when the application is paused and false when it resumes.
    /// </summary>
    private void OnApplicationPause(bool pause)
    {
      this.OnApplicationPauseEvent?.Invoke(pause);
    }

    /// <summary>
    /// Update runs once per frame while this component is enabled, so each OnUpdate subscriber runs
    /// at frame rate.
    /// </summary>
    private void Update()
    {
      this.OnUpdate?.Invoke();
    }
  }
}
