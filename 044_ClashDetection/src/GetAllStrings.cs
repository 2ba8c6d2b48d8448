/*
 * Edit-mode tool that, once per tick of the run flag, walks every descendant of this object. It
 * reads text from iGUIElement labels and from UnityEngine.UI.Text components. It logs the texts
 * that look like sheet name or sheet description strings in one error-level entry.
 */
using aux;
using UnityEngine;

[ExecuteInEditMode]
public class GetAllStrings : MonoBehaviour
{
    [SerializeField]
    bool run;

    // Update is called once per frame
    void Update()
    {
        if( !run )
        {
            return;
        }

        run = false;

        var log = "";
        TraverseHierarchy( transform, ref log );
        Debug.LogError( log );
    }


    void TraverseHierarchy( Transform t, ref string log )
    {
        foreach( Transform child in t.transform )
        {
            // One object can contribute two lines if it carries both an iGUIElement and a Text
            // component.
            ui3GetStrings( child, ref log );
            ui5GetStrings( child, ref log );

            TraverseHierarchy( child, ref log );
        }
    }


    bool ui3GetStrings( Transform t, ref string log )
    {
        var area = t.GetComponent< iGUI.iGUIElement >();

        if( area == null )
        {
            return false;
        }

        Log( area.label.text, area.transform, ref log );
        return true;
    }


    bool ui5GetStrings( Transform t, ref string log )
    {
        var text = t.GetComponent< UnityEngine.UI.Text >();

        if( text == null )
        {
            return false;
        }

        Log( text.text, text.transform, ref log );

        return true;
    }


    /// <summary>
    /// Checks run in order and the first match returns, so a text is logged at most once per call.
    /// All matches are case-insensitive. An exact phrase is logged plainly. The bare words "name"
    /// or "description" count only when the object's full path contains "sheet", and such lines are
    /// prefixed "partial:". For example, "Name" on an object whose path contains "SheetPanel" gives
    /// a partial line.
    /// </summary>
    void Log( string text, Transform obj, ref string log )
    {
        if( text.ContainsCaseInsensitive( "sheet name" ) )
        {
            log += string.Format( "{0}: {1}", obj.FullName(), text ) + "\n ";
            return;
        }

        if( text.ContainsCaseInsensitive( "sheet description" ) )
        {
            log += string.Format( "{0}: {1}", obj.FullName(), text ) + "\n ";
            return;
        }

        if( text.ContainsCaseInsensitive( "name" ) && obj.FullName().ContainsCaseInsensitive( "sheet" ) )
        {
            log += string.Format( "partial: {0}: {1}", obj.FullName(), text ) + "\n ";
            return;
        }

        if( text.ContainsCaseInsensitive( "description" ) && obj.FullName().ContainsCaseInsensitive( "sheet" ) )
        {
            log += string.Format( "partial: {0}: {1}", obj.FullName(), text ) + "\n ";
        }
    }
}
