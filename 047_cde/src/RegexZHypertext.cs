/*
 * Keeps entries of regex pattern, color and callback, and in AddListeners registers a base click
 * region for every match of each pattern in the current text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class RegexZHypertext : ZHypertextBase
{
	private readonly struct Entry
	{
		public readonly string RegexPattern;

		public readonly Color Color;

		public readonly Action<string> Callback;

		public Entry(string regexPattern, Color color, Action<string> callback)
		{
			RegexPattern = regexPattern;
			Color = color;
			Callback = callback;
		}
	}

	private readonly List<Entry> entries = new List<Entry>();

	public void OnClick(string regexPattern, Action<string> onClick)
	{
		OnClick(regexPattern, this.color, onClick);
	}

	public void OnClick(string regexPattern, Color color, Action<string> onClick)
	{
		// Empty patterns and null callbacks are dropped without being stored.
		if (!string.IsNullOrEmpty(regexPattern) && onClick != null)
		{
			entries.Add(new Entry(regexPattern, color, onClick));
		}
	}

	public override void RemoveListeners()
	{
		base.RemoveListeners();
		// Because the entries are cleared, patterns must be registered again through OnClick
		// before a later AddListeners pass finds any matches.
		entries.Clear();
	}

	protected override void AddListeners()
	{
		foreach (Entry entry in entries)
		{
			MatchCollection matchCollection = Regex.Matches(text, entry.RegexPattern);
			foreach (Match item in matchCollection)
			{
				OnClick(item.Index, item.Value.Length, entry.Color, entry.Callback);
			}
		}
	}
}
