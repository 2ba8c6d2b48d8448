/*
 * Progress display for the min-distance ruler strategy, with a percent label, a slider and a
 * cancel button. Awake hooks up cancel and registers the component as an input blocker. While the
 * display is visible, IsActive is true and Consume swallows all input. Changing visibility
 * switches the canvas, or the whole GameObject when there is no canvas. It also updates
 * SuperTopToolbar and RulerWindow.
 */
using input2;
using System;
using UnityEngine;
using UnityEngine.UI;
using RulerSystem;
using MinDistanceRulerStrategy=RulerSystem.MinDistanceRulerStrategy;

public sealed class RulerProgressGUI : MonoBehaviour, IToggleConsumer, MinDistanceRulerStrategy.IProgressGui
{
	[SerializeField]
	private Canvas canvas;
	[SerializeField]
	private Button cancel;
	[SerializeField]
	private Text percent;
	[SerializeField]
	private Slider slider;

	public event Action OnCancelEvent;

	private void Awake()
	{
		cancel.onClick.AddListener(HandleCancel);
		aux.LSingleton<input2.Input2>.Instance.RegisterBlocker(this);
	}

	private bool Visible
	{
		get
		{
			if (canvas == null)
			{
				return gameObject.activeSelf;
			}
			else
			{
				return canvas.enabled;
			}
		}
		set
		{
			if (canvas == null)
			{
				gameObject.SetActive(value);
			}
			else
			{
				canvas.enabled = value;
				// Pixel-perfect rendering is switched on and off together with the canvas.
				canvas.pixelPerfect = value;
			}
			aux.Singleton<SuperTopToolbar>.Instance.forceHideOnRulerProgress = value;
			aux.Singleton<RulerWindow>.Instance.OnRulerProgressVisibilityChanged(value);
		}
	}

	public void Show()
	{
		Visible = true;
	}

	public void SetProgress(float progress)
	{
		// Progress is treated as a fraction: 0.256 shows as 25.6% under the "P1" format, with
		// culture-dependent spacing.
		percent.text = progress.ToString("P1");
		slider.value = progress;
	}

	public void Hide()
	{
		Visible = false;
	}

	private void HandleCancel()
	{
		// The display hides before listeners hear of the cancel. With no subscribers the invoke is
		// skipped.
		Visible = false;
		OnCancelEvent?.Invoke();
	}

	bool IToggleConsumer.IsActive => Visible;

	void IConsumer.Consume(IReusableData inputData)
	{
		// Hack for blocking
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
	}
}
