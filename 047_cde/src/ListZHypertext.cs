/*
 * Stores plain start, length and callback ranges, and in AddListeners turns each valid range into
 * a base click region colored ColorsDef.base_blue.
 */
using System.Collections.Generic;
using UnityEngine;

public class ListZHypertext : ZHypertextBase
{
	public struct Handler
	{
		public int startIndex;

		public int length;

		public System.Action callback;
	}

	private List<Handler> handlers = new List<Handler>();

	public void AddHandler(int startIndex, int length, System.Action callback)
	{
		Handler item = new Handler
		{
			startIndex = startIndex,
			length = length,
			callback = callback
		};
		handlers.Add(item);
	}

	public void ClearHandlers()
	{
		handlers.Clear();
		RemoveListeners();
	}

	protected override void AddListeners()
	{
		foreach (Handler handler in handlers)
		{
			// Ranges starting outside the text are skipped, and an end past the last character is
			// cut back to the text end: text length 10, start 7, length 5 gives length 3.
			if (handler.startIndex >= 0 && handler.startIndex < text.Length)
			{
				int length = handler.length;
				if (handler.startIndex + handler.length > text.Length - 1)
				{
					length = text.Length - handler.startIndex;
				}
				OnClick(handler.startIndex, length, ColorsDef.base_blue, delegate(string url)
				{
					handler.callback?.Invoke();
				});
			}
		}
	}
}
