/*
 * Rectangle inspector that uses PrimitiveInspector's background and border editing unchanged,
 * adding nothing.
 */
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;
using vim;

namespace markup
{
	public class RectangleInspector : PrimitiveInspector
	{
	}
}
