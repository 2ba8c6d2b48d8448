/*
 * A collapsible section. Clicking the area flips IsOpened, which shows either the body with the up
 * arrow or only the down arrow. Awake applies the serialized initial IsOpened before wiring the
 * click handler.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.modes.SelectedByIssue
{
	public class Spoiler : MonoBehaviour
	{
		[SerializeField]
		private GameObject arrowUp = null;
		[SerializeField]
		private GameObject arrowDown = null;
    
		[SerializeField]
		private GameObject Body = null;
    
		[SerializeField]
		private Button clickArea = null;

		public bool IsOpened;

		private void Awake()
		{
			SetIsOpened(IsOpened);
      clickArea.onClick.AddListener(OnClick_Handler);	
		}

		private void OnClick_Handler()
		{
			this.SetIsOpened(!this.IsOpened);
		}

		public void SetIsOpened(bool value)
		{
			IsOpened = value;
			arrowUp.SetActive(value);
			arrowDown.SetActive(!value);
			Body.SetActive(value);
		}
	}
}
