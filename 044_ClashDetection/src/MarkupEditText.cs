/*
 * Runs a modal text-editing dialog: Show loads a string, focuses the multiline field and stores a
 * finish and a cancel callback, and the confirm or cancel button (or Return and Escape through the
 * input consumer) calls the matching callback and hides the dialog. While it is visible, every
 * text edit and every keyboard change re-runs RepositionContent. That method sizes the text field
 * to its content, keeps the scroll view in step, and fits the message panel between a fixed top
 * margin and either the on-screen keyboard or a fixed bottom margin.
 */
using aux;
using iGUI;
using input2;
using System;
using System.Collections.Generic;
using ui;
using ui.common;
using ui.text;
using UnityEngine;

public class MarkupEditText : MonoBehaviour, IToggleConsumer
{
	[SerializeField] private iGUIElement container;
	[SerializeField] private iGUIElement messageContainer;
	[SerializeField] private iGUIElement message;
	[SerializeField] private iGUIElement iosLayoutContainer;
	[SerializeField] private Element blocker;
	[SerializeField] private Element confirm;
	[SerializeField] private Element cancel;
	[SerializeField] private iGUIScrollView scroll;
	[SerializeField] private MultilineField textField;

	/// <summary>
	/// Raised only when visibility actually flips, never on a repeated assignment of the same
	/// value.
	/// </summary>
	public Action<bool> OnVisibilityChanged;

	private Action<string> onFinish;
	private Action onCancel;
	private List<TriggerData> triggers;
	/// <summary>
	/// Last element reported by OnKeyboardOutChanged; it equals iosLayoutContainer while the
	/// on-screen keyboard is treated as out.
	/// </summary>
	private iGUIElement lastTartget;
	/// <summary>
	/// Height of the text at the last check, so a reposition runs only when the text height
	/// changes.
	/// </summary>
	private float lastTextHeight;

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		private set
		{
			bool wasEnabled = container.enabled;
			container.enabled = value;
			if (wasEnabled != value)
				OnVisibilityChanged?.Invoke(value);
		}
	}

	private void Awake()
	{ 
		// avoid needing to click twice while keyboard is out - focus previous element, but do not close keyboard
		blocker.clickCallback += delegate { };

		confirm.clickCallback += confirm_clickCallback;
		cancel.clickCallback += cancel_clickCallback;
		textField.valueChangeCallback += OnMessageTextChanged;
		InitHotkeys();
	}

	private void Start()
	{
	}

	#region IConsumer

	bool IToggleConsumer.IsActive => Visible;

	/// <summary>
	/// Matches the hotkey triggers first, then calls ConsumeAllData on the input.
	/// </summary>
	void IConsumer.Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Edit Text");
		UIHelperShared.Fill(log, triggers, true);
	}

	#endregion IConsumer

	private void InitHotkeys()
	{
		// Return presses the confirm button and Escape presses the cancel button.
		triggers = new List<TriggerData>
		{
			UIHelper.Generate(confirm,
				new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			UIHelper.Generate(cancel,
				new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
		};
	}

	/// <summary>
	/// Repositions only when the keyboard target moves into or out of iosLayoutContainer; changes
	/// between other elements only update lastTartget.
	/// </summary>
	public void OnKeyboardOutChanged(iGUIElement target)
	{
		if (lastTartget == iosLayoutContainer || target == iosLayoutContainer)
			RepositionContent(target == iosLayoutContainer);
		lastTartget = target;
	}

	/// <summary>
	/// The text is set before the dialog becomes visible, and the layout is first computed as if
	/// the keyboard were not out.
	/// </summary>
	public void Show(string str, Action<string> onFinish, Action onCancel)
	{
		textField.Value = str;
		Visible = true;

		this.onFinish = onFinish;
		this.onCancel = onCancel;

		RepositionContent(false);
		textField.focus();
	}

	/// <summary>
	/// Clears both callbacks before hiding, so closing this way reports neither finish nor cancel.
	/// </summary>
	public void ForceClose()
	{
		onFinish = null;
		onCancel = null;
		Visible = false;
	}

	private void cancel_clickCallback()
	{
		onCancel?.Invoke();
		Visible = false;
	}

	/// <summary>
	/// The callbacks are not cleared here, so they stay stored until the next Show or ForceClose.
	/// </summary>
	private void confirm_clickCallback()
	{
		onFinish?.Invoke(textField.Value);
		Visible = false;
	}

	private void OnMessageTextChanged(TextControl text)
	{
		var textContent = new GUIContent(text.Value);
		var textHeight = text.Style.CalcHeight(textContent, text.getAbsoluteRectNonScaled().width);
		// Example: typing that wraps to a new line raises the calculated height, which triggers
		// one reposition. Keystrokes within a line leave the height unchanged and cost nothing.
		if (lastTextHeight != textHeight)
		{
			lastTextHeight = textHeight;
			RepositionContent(lastTartget == iosLayoutContainer);
		}
	}

	private void RepositionContent(bool keyboardIsOut)
	{
		float totalHeight = 0;
		float textY = 0;
		textField.setY(textY);
		totalHeight += textY;

		var textContent = new GUIContent(textField.Value);
		float textH = textField.Style.CalcHeight(textContent, textField.getAbsoluteRectNonScaled().width);
		// Extra 18 units on top of the measured text height. For text measuring 40, the field and
		// the scroll area both become 58.
		textH += 18;
		textField.setHeight(textH);
		totalHeight += textH;

		float oldContentHeight = scroll.areaHeight;
		scroll.areaHeight = totalHeight;
		// The scroll position moves by the growth of the content. Going from an area height of 40
		// to 58 scrolls down by 18, which keeps the same bottom part in view.
		float delta = totalHeight - oldContentHeight;
		scroll.setVerticalScrollPosition(scroll.scrollPosition.y + delta);

		int KeyboardMargin = 128;
		// The top margin is always 128. The bottom margin is the keyboard height while the
		// keyboard is out and 128 otherwise.
		int BottomMargin = keyboardIsOut ? Singleton<iOSLayoutCorrector>.Instance.TouchScreenKeyboardHeight : KeyboardMargin;
		messageContainer.setMargin(new RectOffset(0, 0, KeyboardMargin, BottomMargin));
		float containerH = messageContainer.getAbsoluteRectNonScaled().height;
		
		int btnsHeight = 48;
		// The panel is the content plus 9 plus the 48-unit button row, capped at the container
		// height. With content 58 it is 115, unless the container is shorter.
		float messageHeight = Mathf.Min(9 + totalHeight + btnsHeight, containerH);
		message.setHeight(messageHeight);
		
		messageContainer.container.refreshRect();
	}
}
