/*
 * Method always sets its out value to 2, raises OnUIScaleWasChanged with 2 for any subscribers and
 * returns 1; Method2 calls it three times, disables the DynamicUI singleton and collects the out
 * value into a list.
 */
using System;
using System.Collections.Generic;
using FTS;
using UnityEngine;

public class CodeToRefactor
{
    private static SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;

    public event Action<int> OnUIScaleWasChanged;
    
    int Method(float unused1, out int outparam, float unused3)
    {
        outparam = 0;
        outparam = 2;
        var a = 1f;
        a = 2f;
        if(a > 1f)
            OnUIScaleWasChanged?.Invoke(2);
        return 1;
    }

    void Method2()
    {
        Method(2f, out var _, 3f);
        aux.Singleton<DynamicUI>.Instance.enabled = false;
        
        Method(2f, out var unused2, 3f);
        
        using (new SceneBuilder.CollectChangedVisualState(false))
        {
            Method(2f, out unused2, 3f);
        }
        
        var a = new List<int>(5);
        a.Add(1);
        a.Add(2);
        // unused2 holds 2 from the calls above, so the list ends as 1, 2, 2.
        a.Add(unused2);
        
        for (int i = 0; i < 10; i++)
        {
            
        }
    }
    
    private HashSet<KeyCode> keyboardButtonsDown = new HashSet<KeyCode>();
}
