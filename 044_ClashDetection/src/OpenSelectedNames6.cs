/*
 * Counter button for selected items: it shows the count, hides itself when the count is zero or
 * less, and raises OnClicked when pressed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class OpenSelectedNames6 : MonoBehaviour
{
	[SerializeField]
	private Button clickArea;

	[SerializeField]
	private Text caption;

	public event Action OnClicked;

	private void Awake()
	{
		clickArea.onClick.AddListener(() =>
		{
			this.OnClicked?.Invoke();
		});
	}

	public void SetState(int count)
	{
		base.gameObject.SetActive(count > 0);
		caption.text = count.ToString();
	}
}
