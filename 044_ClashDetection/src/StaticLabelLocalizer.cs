/*
 * DontLocalizeThisLabel is a marker that AllLabelsLocalizier checks to skip a label.
 * StaticLabelLocalizer translates its element's label once at Start, passing the object's full
 * name too, and does not react to later language changes.
 */
using aux;
using UnityEngine;

[RequireComponent( typeof( iGUI.iGUILabel ) )]
public class DontLocalizeThisLabel : MonoBehaviour {}

[RequireComponent(typeof(iGUI.iGUIElement))]
public class StaticLabelLocalizer : MonoBehaviour
{
    [SerializeField]
    iGUI.iGUIElement elem;
	
	void Start ()
	{
        // An element assigned in the inspector takes priority; otherwise the one on this object is
        // used.
        if( elem == null )
        {
            elem = GetComponent< iGUI.iGUIElement >();
        }

        if( elem != null )
        { 
            elem.label.text = Localization.LocalizationImpl.Instance.Localize( elem.label.text, elem.FullName() );
        }
	}
}
