/*
 * Contract that list controllers implement, so callers can toggle, link, invalidate and release a
 * list of T.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public abstract class ReusableItemControllerBase<T> : MonoBehaviour
{
	public abstract bool IsActive { get; set; }
	public abstract void LinkList(List<T> pElems);
	public abstract void SetDirty();
    public abstract void Release();
}
