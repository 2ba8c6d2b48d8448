/*
 * Shows a dismissible tip whose text comes from a provider, unless the user chose not to be
 * notified again. That choice is stored in PlayerPrefs under a key given to Init. Init must run
 * before ShowIfNotRemembered, which can also limit the tip to one showing per run. The done
 * button, or Escape or Return, hides the tip and raises OnDone; the opt-out button stores the
 * choice, hides the tip and raises OnDontNotify.
 */
using iGUI;
using input2;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

public class NotificationTip : MonoBehaviour, IToggleConsumer
{
	[SerializeField] iGUIElement container;
	[SerializeField] Element notifLabel;
	[SerializeField] Element doneBtn;
	[SerializeField] Element dontNotifyBtn;

	[SerializeField] bool resetSaveKeyInEditor;

	private string saveNotifyKey;
	private Func<string> localizationProvider;
	private bool showOnceInARun;
	private bool showedOnThisRun;
	private List<TriggerData> triggers;

	public event Action OnDone;
	public event Action OnDontNotify;

	public void Init(string saveNotifyKey, Func<string> localizationProvider, bool showOnceInARun = true)
	{
		this.saveNotifyKey = saveNotifyKey;
		this.localizationProvider = localizationProvider;
		this.showOnceInARun = showOnceInARun;
	}

	public bool ShowIfNotRemembered()
	{
		if (CanShow())
		{
			showedOnThisRun = true;
			Visible = true;
			return true;
		}
		return false;
	}

	/// <summary>
	/// The tip shows only if the user has not opted out and, when showOnceInARun is set, has not
	/// yet seen it this run.
	/// </summary>
	private bool CanShow() => !UserClickedDontNotify() && (!showOnceInARun || !showedOnThisRun);

	private bool UserClickedDontNotify()
	{
		// A missing key reads as 1, meaning the user has not opted out; the opt-out button stores
		// 0.
		return PlayerPrefs.GetInt(saveNotifyKey, 1) != 1;
	}

	public void HideIfVisible()
	{
		Visible = false;
	}

	int btnsHeight = 48;

	private void Start()
	{
		doneBtn.clickCallback += DoneBtn_clickCallback;
		dontNotifyBtn.clickCallback += DontNotifyBtn_clickCallback;
		InitHotkeys();
	}

	#region IConsumer

	bool IToggleConsumer.IsActive => Visible;

	void IConsumer.Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Notification Tooltip");
		{
			UIHelperShared.Fill(log, triggers, true);
		}
	}

	#endregion IConsumer

	private void InitHotkeys()
	{
		// Escape and Return both act as the done button.
		triggers = new List<TriggerData>
		{
			UIHelper.Generate(doneBtn,
				new HotKeyConfig(KeyCode.Escape),
				new HotKeyConfig(KeyCode.Return) ),
		};
	}

	private bool Visible
	{
		get
		{
			return container.enabled;
		}
		set
		{
			container.enabled = value;
			// Each time the tip is shown, the text is read again from the provider and the
			// container is resized to fit it.
			if (value)
				Reposition();
		}
	}

	private void Reposition()
	{
		string textValue = localizationProvider();
		notifLabel.Title = textValue;
		var textContent = new GUIContent(textValue);
		var textHeight = notifLabel.Style.CalcHeight(textContent, notifLabel.getAbsoluteRectNonScaled().width);
		// Label top plus text height plus 9 plus the button row. A label at 20 with 60-unit text
		// gives 20 + 60 + 9 + 48 = 137.
		var totalHeight = notifLabel.positionAndSize.y + textHeight + 9 + btnsHeight;
		container.setHeight(totalHeight);
	}

	private void DontNotifyBtn_clickCallback()
	{
		// Saves the opt-out before hiding, so the next ShowIfNotRemembered call, in this run or a
		// later one, returns false.
		PlayerPrefs.SetInt(saveNotifyKey, 0);
		Visible = false;
		OnDontNotify?.Invoke();
	}

	private void DoneBtn_clickCallback()
	{
		Visible = false;
		OnDone?.Invoke();
	}
}
