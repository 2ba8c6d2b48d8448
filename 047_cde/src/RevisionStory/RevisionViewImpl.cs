/*
 * Draws one row of a revision history list. RowViewBase holds the shared pieces: click and
 * double-click events that subclasses raise from their own button, and helpers that show the CDE
 * icon and the Revit version number from a SheetRowData. RowView fills its texts and icons on each
 * Refresh and turns the selected and toggled flags into one of four styles. It reapplies colors
 * and fonts only when that style changes. The style set it reads is built in Awake.
 */
using System;
using aux;
using Localization;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace RevisionStory
{
	public abstract class RowViewBase: BaseView5
	{
		public abstract void Refresh(SheetRowData data, bool selected, bool toggled);

		public event Action OnClick;
		public event Action OnDoubleClick;
		
		/// <summary>
		/// The icon is hidden when the row has no CDE link, but a sprite is still made: from the
		/// link's 16px texture, or from the default CDE icon when either is null.
		/// </summary>
		protected void CdeImageFill(SheetRowData data, Image img)
		{
			img.gameObject.SetActive(data.cdeLink != null);
			Sprite spr = TextureHelper.CreateSprite(data.cdeLink?.GetTexture16()?? Singleton<SerializedDataHolder>.Instance.defaultCdeIcon16);
			img.overrideSprite = spr;
		}

		/// <summary>
		/// The icon and the number text are shown together only for Revit rows; otherwise both are
		/// hidden and the text keeps its old value.
		/// </summary>
		protected void RevitVersionFill(SheetRowData data, Image img, Text text)
		{
			if (data.IsRevit)
			{
				img.gameObject.SetActive(true);
				text.gameObject.SetActive(true);
				text.text = data.versionNumber;
			}
			else
			{
				img.gameObject.SetActive(false);
				text.gameObject.SetActive(false);
			}
		}

		protected void DispatchOnClickEvent()
		{
			OnClick?.Invoke();
		}

		protected void DispatchOnDoubleClickEvent()
		{
			OnDoubleClick?.Invoke();
		}
	}


	public class RowView : RowViewBase
	{
		// style
		static readonly Color32 transparent = new Color32(0, 0, 0, 0);
		static readonly Color32 textNoneSelected = new Color32(97, 97, 97, 255);
		static readonly Color32 textSelected = new Color32(43, 43, 43, 255);
		static readonly Color32 textToggled = new Color32(29, 111, 237, 255);
		static readonly Color32 bgSelected = new Color32(189, 211, 248, 255);

		// view
		[SerializeField] private Image backgroundImage;
		[SerializeField] private Text nameText;
		[SerializeField] private Text revitNumberText;
		[SerializeField] private Image evvirelImage;
		[SerializeField] private Image cdeImage;
		[SerializeField] private Image revitImage;
		[SerializeField] private Text datetimeText;
		[SerializeField] private Text authorText;
		[SerializeField] private DoubleClickButton btn;

		// internal
		RevisionViewStyleType? revisionViewStyleType;

		struct StyleConfig
		{
			public Color32 BackgroundColor;
			public Color32 TextColor;
			public Font Font;

			public void ApplyToBg(Image image)
			{
				image.color = BackgroundColor;
			}

			public void ApplyToText(Text text)
			{
				text.color = TextColor;
			}

			public void ApplyFont(Text text)
			{
				text.font = Font;
			}
		}

		/// <summary>
		/// These are static, so every RowView shares one set; each Awake rebuilds them through
		/// InitStyles with the same values.
		/// </summary>
		private static StyleConfig noneSelectedStyle;
		private static StyleConfig selectedStyle;
		private static StyleConfig toggledStyle;
		private static StyleConfig selectedToggledStyle;

		enum RevisionViewStyleType
		{
			NoneSelected,
			Selected,
			Toggled,
			SelectedToggled
		}
		
		/// <summary>
		/// Refreshes data in the gui elements to display current revision 
		/// </summary>
		/// <param name="data">Data to display</param>
		/// <param name="selected">Is revision selected in table (like checkbox)</param>
		/// <param name="toggled">Is revision toggled in table (like active checkbox)</param>
		public override void Refresh(SheetRowData data, bool selected, bool toggled)
		{
			// This is only logged and the row is still drawn; ToLocalTime below treats an
			// Unspecified value as UTC.
			if (data.dateTimeUtc.Kind != DateTimeKind.Utc)
				Debug.LogError("RevisionStory RowData unexpected kind " + data.dateTimeUtc);
			
			nameText.text = data.versionLabel;
			evvirelImage.gameObject.SetActive(data.isEvvirelRevizion);
			CdeImageFill(data, cdeImage);
			RevitVersionFill(data, revitImage, revitNumberText);
			var culture = LocalizationImpl.Instance.CurrentCulture;
			var currentTime = data.dateTimeUtc.ToLocalTime(); //we have to translate to time in different timezone
			// The date, in the culture's format, is bold on the first line and a 12-hour time
			// follows on the second; for example, 14:05 local time shows as 02:05 PM in an English
			// culture.
			var dateTimeString = $"<b>{currentTime.ToString(TypeHelperShared.currentCultureDateFormat, culture)}</b>\n{currentTime.ToString("hh:mm tt", culture)}";
			datetimeText.text = dateTimeString;
			// Every space becomes a line break, so a two-word author name fills two lines.
			authorText.text = data.author.Replace(' ', '\n');


			// Neither flag gives NoneSelected, only toggled gives Toggled, only selected gives
			// Selected, and both give SelectedToggled.
			RevisionViewStyleType style = !selected?
				(!toggled? RevisionViewStyleType.NoneSelected : RevisionViewStyleType.Toggled)
				:(toggled? RevisionViewStyleType.SelectedToggled : RevisionViewStyleType.Selected);

			RefreshWithStyle(style);

		}

		/// <summary>
		/// Button clicks are forwarded to the base events. The Revit number font is set once here
		/// because RefreshWithStyle never touches that text.
		/// </summary>
		void Awake()
		{
			btn.onClick.AddListener(DispatchOnClickEvent); 
			btn.onDoubleClick.AddListener(DispatchOnDoubleClickEvent);
			InitStyles();

			// no need to switch font each frame
			revitNumberText.font = FontsDef.RobotoRegular;
		}

		void InitStyles()
		{
			noneSelectedStyle = new StyleConfig
			{
				BackgroundColor = transparent,
				TextColor = textNoneSelected,
				Font = FontsDef.RobotoRegular
			};

			selectedStyle = new StyleConfig()
			{
				BackgroundColor = bgSelected,
				TextColor = textSelected,
				Font = FontsDef.RobotoMedium
			};

			toggledStyle = new StyleConfig()
			{
				BackgroundColor = transparent,
				TextColor = textToggled,
				Font = FontsDef.RobotoRegular
			};

			selectedToggledStyle = new StyleConfig()
			{
				BackgroundColor = bgSelected,
				TextColor = textToggled,
				Font = FontsDef.RobotoMedium
			};
		}

		void RefreshWithStyle(RevisionViewStyleType newRevisionViewStyleType)
		{
			// Returns early when the requested style is already applied, so repeated Refresh calls
			// with unchanged flags do no work. Only the background, name, date and author take the
			// style.
			if (revisionViewStyleType != null && revisionViewStyleType == newRevisionViewStyleType)
				return;
			revisionViewStyleType = newRevisionViewStyleType;

			var styleConfig = newRevisionViewStyleType switch
			{
				RevisionViewStyleType.NoneSelected => noneSelectedStyle,
				RevisionViewStyleType.Selected => selectedStyle,
				RevisionViewStyleType.Toggled => toggledStyle,
				RevisionViewStyleType.SelectedToggled => selectedToggledStyle,
				_ => noneSelectedStyle
			};

			styleConfig.ApplyToBg(backgroundImage);
			styleConfig.ApplyToText(nameText);
			styleConfig.ApplyToText(datetimeText);
			styleConfig.ApplyToText(authorText);

			styleConfig.ApplyFont(nameText);
			styleConfig.ApplyFont(datetimeText);
			styleConfig.ApplyFont(authorText);
		}

	}
}
