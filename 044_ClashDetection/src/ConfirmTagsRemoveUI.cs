/*
 * Confirmation panel for removing tags. Show writes a warning, quoting the tag name for a single
 * tag or giving the count for several, and then makes the container visible. Each of the three
 * buttons raises its own event.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using aux;

public class ConfirmTagsRemoveUI : MonoBehaviour
{
	[SerializeField]
	GameObject container;
	public bool Visible
	{
		get { return container.activeSelf; }
		private set
		{
			container.SetActive(value);
		}
	}

	[SerializeField]
	Button removeBtn;
	public event Action OnRemove;

	[SerializeField]
	Button mergeBtn;
	public event Action OnMerge;

	[SerializeField]
	Button cancelBtn;
	public event Action OnCancel;

	[SerializeField]
	Text warningText;

	void Awake()
	{
		// These lambdas call the events with no null check, so a handler must be attached to each
		// of the three events before any button is clicked.
		removeBtn.onClick.AddListener(() => { OnRemove(); });
		mergeBtn.onClick.AddListener(() => { OnMerge(); });
		cancelBtn.onClick.AddListener(() => { OnCancel(); });
	}

	public void Show(List<string> tags)
	{
		// Only a count of exactly one uses the single-tag message; any other count, zero included,
		// goes to the plural message with the number.
		if (tags.Count == 1)
		{
			warningText.text = string.Format(UserText.RemoveTagConfirm, "\"" + tags[0] + "\"");
		}
		else
		{
			warningText.text = string.Format(UserText.RemoveTagsConfirm, tags.Count);
		}

		Visible = true;
	}

	public void Hide()
	{
		Visible = false;
	}
}
