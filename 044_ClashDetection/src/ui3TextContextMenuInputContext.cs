/*
 * Drives a copy, copy all and paste context menu for one TextControl. Activate subscribes to the
 * field's value changes and opens the view anchored to the field. Copy actions are offered only
 * when the field has text, and paste only when the clipboard has text; with neither, no menu opens
 * and the context is done at once. Any menu action, a cancel or an edit of the field sets IsDone,
 * after which Release unsubscribes and hides the view.
 */
using iGUI;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ui.text;

public class ui3TextContextMenuInputContext : ITextContextMenuContext
{
	TextControl inputField;
	ITextContextMenuView view;

	public bool IsDone { get; private set; }

	/// <summary>
	/// Reading this takes text from the clipboard, and assigning it writes text to the clipboard.
	/// </summary>
	string textClipboard { get { return ClipboardHelper.GetTextToPaste(); } set { ClipboardHelper.CopyTextToClipboard(value); } }
	bool canPaste { get { return ClipboardHelper.HasTextToPaste; } }

	public ui3TextContextMenuInputContext(TextControl inputField)
	{
		this.inputField = inputField;
	}

	public void Activate(ITextContextMenuView view)
	{
		this.view = view;

		Subscribe();

		bool llowCopyStuff = !string.IsNullOrEmpty(inputField.Value);
		if (llowCopyStuff || canPaste)
		{
			// The field rect is widened left by its margin to form the safe click area. The anchor
			// also extends it up and down by the style overflow.
			Rect baseIGuiRect = inputField.getAbsoluteRectNonScaled();
			baseIGuiRect.xMin -= inputField.margin.left;

			Rect borderIGuiRect = baseIGuiRect;
			borderIGuiRect.yMin -= inputField.Style.overflow.top;
			borderIGuiRect.yMax += inputField.Style.overflow.bottom;

			// Each action the menu must not offer is passed as null.
			ITextContextMenuView.OpenData openData = new ITextContextMenuView.OpenData
			{
				layoutData = new ITextContextMenuView.iGuiLayoutData() { iGuiLayoutAnchor = borderIGuiRect, iGuiSafeClickRect = baseIGuiRect },
				cancelAction = OnCanceled,
				copyAction = llowCopyStuff ? OnCopyClicked : (System.Action)null,
				copyAllAction = llowCopyStuff ? OnCopyAllClicked : (System.Action)null,
				pasteAction = canPaste ? OnPasteClicked : (System.Action)null
			};

			view.Open(openData);
		}
		else
		{
			IsDone = true;
		}
	}

	/// <summary>
	/// Activate must run first, since it sets the view that is hidden here.
	/// </summary>
	public void Release()
	{
		Unubscribe();

		view.Hide();
		view = null;
	}

	public void Update()
	{
	}

	void Subscribe()
	{
		inputField.valueChangeCallback += HandleValueChange;
	}

	void Unubscribe()
	{
		inputField.valueChangeCallback -= HandleValueChange;
	}

	void OnCopyClicked()
	{
		textClipboard = CopyText();
		IsDone = true;
	}

	void OnCopyAllClicked()
	{
		textClipboard = CopyAllText();
		IsDone = true;
	}

	void OnPasteClicked()
	{
		PasteText(textClipboard);
		IsDone = true;
	}

	void OnCanceled()
	{
		IsDone = true;
	}

	void HandleValueChange(TextControl inputField)
	{
		IsDone = true;
	}

	string CopyText()
	{
		// The selection is read before the field is focused again.
		string result = inputField.Editor.SelectedText;

		inputField.focus();

		return result;
	}

	string CopyAllText()
	{
		inputField.focus();

		return inputField.Value;
	}

	void PasteText(string copiedText)
	{
		string fieldText = inputField.Value;

		StringBuilder text = new StringBuilder();

		// An empty field is replaced with the clipboard text whole.
		if (string.IsNullOrEmpty(inputField.Value))
		{
			inputField.Value = copiedText;
		}
		else
		{
			// Replaces the selected range, whichever end the cursor is on. For "hello world" with
			// indices 6 and 11, the result is "hello " plus the pasted text. With no selection
			// both indices are equal and the text is inserted at the cursor.
			int leftSelectIndex = Mathf.Min(inputField.Editor.selectIndex, inputField.Editor.cursorIndex);
			int rightSelectIndex = Mathf.Max(inputField.Editor.selectIndex, inputField.Editor.cursorIndex);

			text.Append(fieldText.Substring(0, leftSelectIndex));
			text.Append(copiedText);
			text.Append(fieldText.Substring(rightSelectIndex));

			inputField.Value = text.ToString();
		}

		inputField.focus();
	}
}
