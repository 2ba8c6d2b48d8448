/*
 * Base component for anything that can switch a highlight on, restore it, and report which state
 * it is in.
 */
using UnityEngine;
using System.ComponentModel;

public abstract class IHighlighter: MonoBehaviour
{
	public abstract void HighLight();
	public abstract void Restore();

	[DefaultValue(false)]
	public virtual bool Hightlighted { get; protected set; }
}
