/*
 * Drives an Element's colors, texture, font and title from one of three style sets, normal, hover
 * or passive, chosen from the state of an interactive Area. Assigning an area unhooks the old
 * area's mouse and accessibility callbacks and hooks the new one's. Start falls back to the
 * element itself when no area was set. Those callbacks and RefreshStyle pick the set, and
 * SetNormalStyle, SetHoverStyle and SetPassiveStyle apply it, with ColorsChanged and FontChanged
 * reporting real changes. Subclasses can override styleData to switch which StyleData is read.
 */
namespace ui.common
{
	using System;
	using Localization;
	using UnityEngine;

	[RequireComponent(typeof(Element))]
	public class StyleController : MonoBehaviour
	{
		[SerializeField]
		protected StyleData _styleData = new StyleData();

		private Area _interactiveArea;

		[SerializeField]
		protected bool _localize = false;

		public Element VisibleElement { get; protected set; }

		/// <summary>
		/// Swaps callback subscriptions without restyling; InteractiveArea adds a RefreshStyle on
		/// top. Equal values return early, so callbacks are never attached twice.
		/// </summary>
		protected Area InteractiveAreaSilence
		{
			get
			{
				return _interactiveArea;
			}
			set
			{
				if (_interactiveArea == value)
				{
					return;
				}

				UnSubscribe();

				_interactiveArea = value;

				Subscribe();
			}
		}

		public virtual Area InteractiveArea
		{
			get
			{
				return InteractiveAreaSilence;
			}
			set
			{
				if (InteractiveAreaSilence == value)
				{
					return;
				}

				InteractiveAreaSilence = value;

				RefreshStyle();
			}
		}

		protected virtual void Awake()
		{
			Initialize();
		}

		protected virtual void Initialize()
		{
			VisibleElement = GetComponent<Element>();
		}

		protected virtual void Start()
		{
			// The element is filled in only when nothing was assigned before Start, so an area set
			// earlier from outside is kept.
			if (InteractiveArea == null)
			{
				InteractiveAreaSilence = VisibleElement;
			}

			RefreshStyle();
		}

		public virtual void Reset()
		{
			SetNormalStyle();
		}

		private void OnChangeAccessibilityCallback(bool active)
		{
			RefreshStyle();
		}

		private void OnRefresh()
		{
			if (!InteractiveArea.Active)
			{
				return;
			}

			RefreshStyle();
		}

		/// <summary>
		/// Entering hot, mouse up and mouse out all drop back to the normal set; hover is only
		/// chosen through RefreshStyle when the area reports IsMouseOver.
		/// </summary>
		private void OnBecomeHot()
		{
			if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
			{
				return;
			}

			SetNormalStyle();
		}

		private void OnMouseUp()
		{
			if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
			{
				return;
			}

			SetNormalStyle();
		}

		/// <summary>
		/// This checks the caller's flag rather than the interactive area's; the area's Active
		/// check happens in OnRefresh.
		/// </summary>
		private void OnMouseOver(iGUI.iGUIElement caller)
		{
			if (caller.ignoreMouseOver)
			{
				return;
			}

			OnRefresh();
		}

		private void OnMouseOut(iGUI.iGUIElement caller)
		{
			if (!InteractiveArea.Active || InteractiveArea.ignoreMouseOver)
			{
				return;
			}

			SetNormalStyle();
		}

		private void Subscribe()
		{
			if (InteractiveArea == null)
			{
				return;
			}

			InteractiveArea.changeAccessibilityCallback += OnChangeAccessibilityCallback;
			InteractiveArea.mouseOverCallback += OnMouseOver;
			InteractiveArea.mouseOutCallback += OnMouseOut;
			InteractiveArea.onHot += OnBecomeHot;
			InteractiveArea.onMouseUp += OnMouseUp;
		}

		private void UnSubscribe()
		{
			if (InteractiveArea == null)
			{
				return;
			}

			InteractiveArea.changeAccessibilityCallback -= OnChangeAccessibilityCallback;
			InteractiveArea.mouseOverCallback -= OnMouseOver;
			InteractiveArea.mouseOutCallback -= OnMouseOut;
			InteractiveArea.onHot -= OnBecomeHot;
			InteractiveArea.onMouseUp -= OnMouseUp;
		}


		[Serializable]
		public class StyleSet
		{
			public Color background = Color.white;
			public Color text = Color.white;
		}

		[Serializable]
		public class StyleData
		{
			public string title;
			public Font font;
			public int fontsize;
			public Texture2D texture;
			public bool forceUpdateTexture;

			public StyleSet normal = new StyleSet();
			public StyleSet hover = new StyleSet();
			public StyleSet passive = new StyleSet();
		}

		public virtual StyleData styleData
		{
			get
			{
				return _styleData;
			}
		}

		public string GetText()
		{
			return styleData.title;
		}

		/// <summary>
		/// Only changes the stored data; the element shows it the next time a style set is applied.
		/// </summary>
		public void SetText(string str)
		{
			styleData.title = str;
		}

		protected void SetTexture(Texture2D texture)
		{
			if (VisibleElement == null)
			{
				return;
			}

			VisibleElement.Image = texture;
		}

		public event Action<Color, Color> ColorsChanged;

		protected virtual void SetColor(Color labelColor, Color backgroundColor)
		{
			if (VisibleElement == null)
			{
				return;
			}

			// Compared before writing, so ColorsChanged fires only on an actual difference. The
			// style's own text color is reset to white, leaving labelColor as the color set here.
			bool colorChanged = VisibleElement.labelColor != labelColor || VisibleElement.backgroundColor != backgroundColor;

			VisibleElement.labelColor = labelColor;
			VisibleElement.backgroundColor = backgroundColor;
			VisibleElement.Style.normal.textColor = Color.white;

			if (colorChanged)
			{
				ColorsChanged?.Invoke(labelColor, backgroundColor);
			}
		}

		public event Action<Font, int> FontChanged;

		protected void SetFont(Font font, int fontSize)
		{
			if (VisibleElement == null)
			{
				return;
			}

			bool isFontChanged = VisibleElement.Style.font != font || VisibleElement.Style.fontSize != fontSize;

			VisibleElement.Style.font = font;
			VisibleElement.Style.fontSize = fontSize;

			if (isFontChanged)
			{
				FontChanged?.Invoke(font, fontSize);
			}
		}

		protected void SetStyle(StyleSet set)
		{
			SetColor(set.text, set.background);
		}

		protected void SetTitle(string title)
		{
			if (VisibleElement == null)
			{
				return;
			}

			VisibleElement.Title = title;
		}

		protected virtual void SetNormalStyle()
		{
			SetStyle(styleData.normal);

			// A null texture is only written when forceUpdateTexture is on, which lets the set
			// clear the image; a missing font or an empty title leaves the element's current one
			// in place.
			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}

			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}

			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}

		protected virtual void SetHoverStyle()
		{
			SetStyle(styleData.hover);

			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}

			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}

			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}

		protected virtual void SetPassiveStyle()
		{
			SetStyle(styleData.passive);

			if (styleData.texture != null || styleData.forceUpdateTexture)
			{
				SetTexture(styleData.texture);
			}

			if (styleData.font != null)
			{
				SetFont(styleData.font, styleData.fontsize);
			}

			if (!string.IsNullOrEmpty(styleData.title))
			{
				SetTitle(styleData.title);
			}
		}

		public virtual void RefreshStyle()
		{
			// Outside play mode the normal set is always shown. In play mode a missing or inactive
			// area gives passive, a hovered active area gives hover, and anything else gives
			// normal.
			if (!Application.isPlaying)
			{
				SetNormalStyle();

				return;
			}

			if (InteractiveArea == null || !InteractiveArea.Active)
			{
				SetPassiveStyle();

				return;
			}

			if (InteractiveArea.IsMouseOver)
			{
				SetHoverStyle();

				return;
			}

			SetNormalStyle();
		}

		public virtual void UpdateColors(ColorSet background, ColorSet text)
		{
			// Each ColorSet spreads its three colors across the three style sets, then Validate
			// restores a missing StyleData and restyles at once.
			_styleData.normal.background = background.normalColor;
			_styleData.hover.background = background.hoverColor;
			_styleData.passive.background = background.passiveColor;

			_styleData.normal.text = text.normalColor;
			_styleData.hover.text = text.hoverColor;
			_styleData.passive.text = text.passiveColor;

			Validate();
		}

		public void UpdateFont(Font font, int fontSize)
		{
			// Writes to the element directly, not to styleData, so the next style application with
			// a font set replaces it.
			SetFont(font, fontSize);
		}

		protected virtual void Validate()
		{
			if (_styleData == null)
			{
				_styleData = new StyleData();
			}

			RefreshStyle();
		}

		public virtual void Apply()
		{
			Validate();
		}
	}
}
