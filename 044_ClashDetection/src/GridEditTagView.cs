/*
 * View of a tag cell showing its text, its selected state and an inline rename field.
 * GridEditTagModel drives Refresh. When the model enters an input state, the field is filled with
 * the current text and focused at the end of the frame. A rename finishes either when the field's
 * edit ends or when a click lands outside while editing, and both paths raise OnRenameFinished.
 */
using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

using ui5;
using aux;

public class GridEditTagView : MonoBehaviour, IView5
{
	[SerializeField]
	RectTransform rect;
	public bool reparentOnRecycle
	{
		get
		{
			return false;
		}
	}

	[SerializeField]
	MultiStateAnimator multistate;

	[SerializeField]
	InputField renameField;
	[SerializeField]
	Toggle5 renameToggle;

	public event Action<string> OnRenameFinished;
	public TextButton5 btn;

	[SerializeField]
	ExternalClick5 externalClick;
	bool lastInputState;

	void Awake()
	{
		externalClick.OnExternalClick += OnExternalClick;
		renameField.onEndEdit.AddListener(RenameFinishedHandler);
		renameField.onValidateInput = HelperV5.InputFieldValidator_RemoveNewLine;
	}

	public void ResetEvents()
	{
		OnRenameFinished = null;
		btn.onClick.RemoveAllListeners();
	}

	public void Repaint(float y)
	{
		// The float y is rounded to a sibling index, so 2.6 becomes 3, and the object name records
		// that index with the button text.
		int siblingIndex = Mathf.RoundToInt(y);
		rect.SetSiblingIndex(siblingIndex);
		gameObject.name = string.Format("{0}.{1}", siblingIndex, btn.text);
	}

	public virtual void Refresh(GridEditTagModel model)
	{
		btn.text = model.str;

		multistate.SetState(model.isSelected ? 1 : 0);

		bool nextInputState = model.inputState != GridEditTagModel.InputState.None;
		renameToggle.SetState(nextInputState);

		// The field is reset and focused only on the change from no input to input, so later
		// refreshes while editing keep what the user has typed.
		if (nextInputState && lastInputState != nextInputState)
		{
			renameField.text = model.str;
			StartCoroutine(DeferredFocus());
		}

		lastInputState = nextInputState;
		// The outside-click watcher runs only while the field is in an input state.
		externalClick.enabled = nextInputState;

		gameObject.name = string.Format("{0}.{1}", rect.GetSiblingIndex(), model.str);
	}

	IEnumerator DeferredFocus()
	{
		yield return new WaitForEndOfFrame();
		Focus();
	}

	void Focus()
	{
		renameField.ActivateInputField();
		renameField.MoveTextEnd(true);
	}

	void OnExternalClick()
	{
		// Outside clicks after editing has ended are ignored, so they do not raise a second
		// rename.
		if (lastInputState)
		{
			FireOnRenameFinished(renameField.text);
		}
	}

	void RenameFinishedHandler(string s)
	{
		FireOnRenameFinished(s);
	}

	void FireOnRenameFinished(string s)
	{
		if (OnRenameFinished != null)
		{
			OnRenameFinished(s);
		}
	}
}
