/*
 * Collects the iGUI labels under this object, stores each label's starting text as a lookup key,
 * and rewrites the label with the localized string at Start and again on every language change.
 * Labels with empty text, or with a DontLocalizeThisLabel component, are skipped. Later callers
 * can register more subtrees through the public overload; those labels are localized at once only
 * if Start has already run.
 */
using System.Collections.Generic;
using UnityEngine;

public class AllLabelsLocalizier : MonoBehaviour {
    /// <summary>
    /// Set at the end of Start; it decides whether to unsubscribe in OnDestroy and whether
    /// late-added labels are localized immediately.
    /// </summary>
    bool started;

    void Start()
    {
        AddLabelsBelowTransform(transform, false);

        Localization.LocalizationImpl.Instance.OnLanguageWasChanged += LocalizeAlliGUILabels;
        LocalizeAlliGUILabels();
        started = true;
    }

    void OnDestroy()
    {
        if( started )
        {
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= LocalizeAlliGUILabels;
        }
    }

    public void AddLabelsBelowTransform( Transform transform )
    {
        AddLabelsBelowTransform( transform, started );
    }


    void AddLabelsBelowTransform( Transform transform, bool localise )
    {
        var newLabels = transform.GetComponentsInChildren< iGUI.iGUILabel >();

        foreach( var l in newLabels )
        {
            if( !string.IsNullOrEmpty( l.label.text ) && l.gameObject.GetComponent< DontLocalizeThisLabel >() == null )
            {
                labels.Add( l );
                // Keys run parallel to labels, so keys[k] keeps the original text for labels[k]
                // even after the label has been overwritten with a translation.
                keys.Add( l.label.text );

                if( localise )
                {
                    // The label just added is the last entry, so its index is Count - 1.
                    Localize( labels.Count - 1 );
                }
            }
        }
    }


    public List< iGUI.iGUILabel > labels = new List< iGUI.iGUILabel >();

    List< string > keys = new List< string >();


    void LocalizeAlliGUILabels()
    {
        for( int k = 0; k < labels.Count; ++k )
        {
            Localize( k );
        }
    }


    void Localize( int index )
    {
        labels[ index ].label.text = Localization.LocalizationImpl.Instance.Localize( keys[ index ] );
    }
}
