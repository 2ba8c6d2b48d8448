/*
 * Edit-mode tool that, when either inspector flag is ticked, walks every descendant of this object
 * depth-first. It gathers hotkey strings from Area components, Area5HotkeyProvider components and
 * HotkeyProvider components, and writes them as one error-level log entry. It can also strip the
 * hotkeys it finds. The runAndRemoveSelf flag removes this component after logging.
 */
using aux;
using UnityEngine;

[ExecuteInEditMode]
public class GetAllHotkeys : MonoBehaviour
{
    [SerializeField]
    bool run;
    
    [SerializeField]
    bool runAndRemoveSelf;
    
    [SerializeField]
    bool removeHotkeysOnRun;

    // Update is called once per frame
    void Update()
    {
        if( !run && !runAndRemoveSelf )
        {
            return;
        }

        // Read before both flags are cleared, so the self-removal choice survives the reset that
        // makes each tick run only once.
        var selfDestroy = runAndRemoveSelf;
        run = false;
        runAndRemoveSelf = false;

        var log = "";
        TraverseHierarchy( transform, ref log );
        Debug.LogError( log );

        if( selfDestroy )
        {
            DestroyImmediate( this );
        }
    }


    void TraverseHierarchy( Transform t, ref string log )
    {
        // Only children are inspected; the object this component sits on is never checked itself.
        foreach( Transform child in t.transform )
        {
            ui3GetHotKeys( child, ref log );
            ui3GetHotKeys2( child, ref log );
            ui5GetHotKeys( child, ref log );

            TraverseHierarchy( child, ref log );
        }
    }


    bool ui3GetHotKeys( Transform t, ref string log )
    {
        var area = t.GetComponent< ui.common.Area >();

        if( area == null )
        {
            return false;
        }

        var keys = area.GetHotKeysString();

        if( string.IsNullOrEmpty( keys ) )
        {
            return false;
        }

        // Reached only when the Area reported a non-empty string, so Areas without hotkeys are
        // left untouched.
        if (removeHotkeysOnRun) {
            area.RemoveHotkeys();
        }
        
        log += string.Format( "{0}: {1}", area.FullName, keys ) + "\n ";

        return true;
    }


    bool ui5GetHotKeys( Transform t, ref string log )
    {
        var keys = t.GetComponents< ui5.HotkeyProvider >();

        if( keys == null || keys.Length == 0 )
        {
            return false;
        }

        foreach (var key in keys) {
            var keystr = key.GetHotKeys();

            if (!string.IsNullOrEmpty(keystr)) {
                log += string.Format( "{0}: {1}", key.FullName(), keystr ) + "\n ";
            }
            
            // Unlike the Area path, a provider is destroyed even when its hotkey string was empty.
            if (removeHotkeysOnRun) {
                DestroyImmediate(key);
                continue;
            }
        }
        
        // Returns true whenever any provider existed, whether or not anything was logged; the
        // traversal ignores the result.
        return true;
    }

    bool ui3GetHotKeys2( Transform t, ref string log )
    {
        var keys = t.GetComponents< ui5.Area5HotkeyProvider >();
        if( keys == null || keys.Length == 0 )
        {
            return false;
        }

        foreach (var key in keys) {
            var keystr = key.GetHotKeys();

            if (!string.IsNullOrEmpty(keystr)) {
                log += string.Format( "{0}: {1}", key.FullName(), keystr ) + "\n ";
            }
            
            if (removeHotkeysOnRun) {
                DestroyImmediate(key);
                continue;
            }
        }
        
        return true;
    }
}
