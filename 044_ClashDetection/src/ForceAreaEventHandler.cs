using UnityEngine;

/// <summary>
/// Gives the Area a click subscriber that does nothing.
/// </summary>
public class ForceAreaEventHandler : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        var area = this.GetComponent<ui.common.Area>();
        if (area)
        {
            area.clickCallback += this.dumpEventHandler;
        }
    }

    void dumpEventHandler()
    {

    }
}
