/*
 * Holds inspector-assigned references to the clash test panel's toolbar controls. It has no
 * behaviour, so other code must attach the handlers.
 */
using AppProfiler;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
  public class ClashTestToolbar : MonoBehaviour
  {
    public Button ButtonCreateClashTest;
    public Button ButtonCheckout;
    public Button ButtonRelinquish;
    public Button ButtonRunTest;
    public Button ButtonSyncWithIT;
    public Button ButtonRunTestAndSyncWithIT;
    
    [Header("DEV")]
    public ToggleButton6 ToggleClashTestSettings;

    public DropdownButton DropdownButtonMore;
  }
}
