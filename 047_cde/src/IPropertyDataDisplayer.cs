// Written from its caller CdeInfoPanel and its implementer CdeInfoStringedPropertyDisplayer: one property row of the panel.
using UnityEngine;
using paramData;

public interface IPropertyDataDisplayer
{
    GameObject go { get; }
    void Refresh(IParamData paramData);
    void Recycle(bool changeParent = true);
}
