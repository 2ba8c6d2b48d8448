/*
 * Pairs a Button with a Text label and forwards onClick and text to them; both fields must be
 * assigned before these properties are used.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[Serializable]
	public class TextButton5 : MonoBehaviour
	{
		public Button            button;
		public Text              label;
		public Button.ButtonClickedEvent onClick
		{
			get => button.onClick;
			set => button.onClick = value;
		}
		
		public string             text
		{
			get => label.text;
			set => label.text = value;
		}
	}
}
