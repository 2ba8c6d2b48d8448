/*
 * Joins item captions into one hypertext string and gives each item that has a callback a
 * clickable range at its offset, stored by a ListZHypertext.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ListHypertextComponent : MonoBehaviour
{
	public struct Item
	{
		public string caption;

		public Action clickCallback;
	}

	[SerializeField]
	private ListZHypertext hyperText;

	private StringBuilder sb = new StringBuilder();

	public bool IsEmpty => string.IsNullOrEmpty(hyperText.text);

	public string Text => hyperText.text;

	public void Refresh(List<Item> items)
	{
		Clear();
		foreach (Item item in items)
		{
			if (item.clickCallback != null)
			{
				// The offset is the builder length before this caption is appended, so captions
				// "ab" and "cd" put the second range at offset 2.
				hyperText.AddHandler(sb.Length, item.caption.Length, item.clickCallback);
			}
			sb.Append(item.caption);
		}
		hyperText.text = sb.ToString();
	}

	public void Clear()
	{
		sb.Clear();
		hyperText.ClearHandlers();
		hyperText.text = string.Empty;
	}

	public TextGenerationSettings GetGenerationSettings(Vector2 extents)
	{
		return hyperText.GetGenerationSettings(extents);
	}
}
