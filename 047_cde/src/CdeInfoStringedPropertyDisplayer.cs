/*
 * Pooled row that shows one parameter's key and display string in two text fields; the info panel
 * spawns, refreshes and recycles these rows.
 */
using UnityEngine;
using paramData;
using ui5;
using ui6;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CdeInfoStringedPropertyDisplayer : MonoBehaviour, IPropertyDataDisplayer
{
    [SerializeField] Text KeyText;
    [SerializeField] Text ValueText;

    public void Refresh(IParamData paramData)
    {
        // A null parameter blanks both fields instead of leaving text from the row's earlier use.
        if (paramData != null)
        {
            this.KeyText.text = paramData.Key;
            this.ValueText.text = paramData.ToDisplayableString();
        }
        else
        {
            this.KeyText.text = string.Empty;
            this.ValueText.text = string.Empty;
        }
    }

    public void Recycle(bool changeParent = true) { this.gameObject.Recycle(changeParent); }

    public GameObject go => this.gameObject;
}
