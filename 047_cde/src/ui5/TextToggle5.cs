/*
 * Shows the off or on text on a Text element, preferring localized strings when they are set, and
 * redraws when either localized string changes. The component runs in edit mode, but the text is
 * written only while playing.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace ui5
{
	[ExecuteInEditMode]
	public class TextToggle5 : Toggle5
	{
		[SerializeField] private Text elem;
		[SerializeField] private string off;
		[SerializeField] private string on;
		[SerializeField] private LocalizedString offLocalizedKey;
		[SerializeField] private LocalizedString onLocalizedKey;
		
		protected override void Awake()
		{
			base.Awake();
			if (elem == null)
			{
				elem = GetComponent<Text>();
			}
			if (offLocalizedKey != null)
			{
				// Both keys share one handler, which ignores the value passed in and redraws from
				// the current state; OnDestroy unsubscribes them.
				offLocalizedKey.StringChanged += OnLocalizedStringChanged;
			}
			if (onLocalizedKey != null)
			{
				onLocalizedKey.StringChanged += OnLocalizedStringChanged;
			}
		}

		private void OnLocalizedStringChanged(string value)
		{
			RefreshView();
		}

		private void OnDestroy()
		{
			if (offLocalizedKey != null)
			{
				offLocalizedKey.StringChanged -= OnLocalizedStringChanged;
			}
			if (onLocalizedKey != null)
			{
				onLocalizedKey.StringChanged -= OnLocalizedStringChanged;
			}
		}
		
		protected override void RefreshView()
		{
			if (elem == null)
			{
				elem = GetComponent<Text>();
			}

			if (elem == null)
				return;
			if (Application.isPlaying)
			{
				elem.text = _state ? OnText : OffText;
			}
		}

		/// <summary>
		/// A missing or empty localized key falls back to the plain string; for example OnText uses
		/// on.
		/// </summary>
		string OnText => onLocalizedKey == null || onLocalizedKey.IsEmpty ? on : onLocalizedKey.GetLocalizedString();
		string OffText => offLocalizedKey == null || offLocalizedKey.IsEmpty ? off : offLocalizedKey.GetLocalizedString();
	}
}
