/*
 * Button toggle whose Title and GetText read and write the content of a Text component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	public class TextButtonToggle5 : ButtonToggle5, ITextElement5
	{
		[SerializeField] protected Text _text;

		private Text text
		{
			get
			{
				// Falls back to a Text on this object, then to one in its children, and caches the
				// first one found.
				if (_text == null)
				{
					_text = GetComponent<Text>();
				}

				if (_text == null)
				{
					_text = GetComponentInChildren<Text>();
				}

				return _text;
			}
			set => _text = value;
		}

		public string Title
		{
			get => text.text;
			set => text.text = value;
		}
		
		public string GetText()
		{
			return Title;
		}
	}
}
