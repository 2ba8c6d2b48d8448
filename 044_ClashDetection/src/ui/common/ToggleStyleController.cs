/*
 * Extends StyleController with a second StyleData, used whenever the state is not 0. It keeps a
 * list of dependent controllers in the same state and on the same area. When the area is a
 * ToggleButton, Start copies its state and follows its CurrentStateChanged, and Validate pushes
 * the state back to the button.
 */
namespace ui.common
{
	using System.Collections.Generic;
	using UnityEngine;

	public class ToggleStyleController : StyleController
	{
		[SerializeField]
		public StyleData _styleData1;

		[SerializeField]
		private List<ToggleStyleController> _dependenses;

		[SerializeField]
		private int _currentState = 0;

		private ToggleButton Button
		{
			get
			{
				return InteractiveArea as ToggleButton;
			}
		}

		protected override void Initialize()
		{
			base.Initialize();
		}

		protected override void Start()
		{
			base.Start();

			if (Button != null)
			{
				CurrentState = Button.CurrentState;

				Button.CurrentStateChanged += (int state) =>
				{
					CurrentState = state;
				};
			}

			RefreshStyle();
		}

		public override Area InteractiveArea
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

				// The field is set before the dependents are visited, so a cycle of dependents
				// stops once it reaches a controller that already holds the value.
				InteractiveAreaSilence = value;

				foreach (ToggleStyleController dep in _dependenses)
				{
					dep.InteractiveArea = value;
				}

				RefreshStyle();
			}
		}

		public override void Reset()
		{
			// Written straight to the field, bypassing the setter; dependents are reset through
			// their own Reset below instead.
			_currentState = 0;

			base.Reset();

			foreach (ToggleStyleController dep in _dependenses)
			{
				dep.Reset();
			}
		}

		public override StyleData styleData
		{
			get
			{
				return (CurrentState == 0) ? _styleData : _styleData1;
			}
		}

		protected int CurrentState
		{
			get
			{
				return _currentState;
			}
			set
			{
				if (_currentState == value)
				{
					return;
				}

				_currentState = value;

				foreach (ToggleStyleController tsc in _dependenses)
				{
					tsc.CurrentState = _currentState;
				}

				RefreshStyle();
			}
		}

		public override void Apply()
		{
			Validate();
		}

		/// <summary>
		/// Both data sets get the same colors, so the look no longer changes with the state; the
		/// four-argument overload keeps them apart.
		/// </summary>
		public override void UpdateColors(ColorSet background, ColorSet text)
		{
			_styleData1.normal.background = background.normalColor;
			_styleData1.hover.background = background.hoverColor;
			_styleData1.passive.background = background.passiveColor;

			_styleData1.normal.text = text.normalColor;
			_styleData1.hover.text = text.hoverColor;
			_styleData1.passive.text = text.passiveColor;

			base.UpdateColors(background, text);
		}

		public void UpdateColors(ColorSet backgroundOff, ColorSet textOff, ColorSet backgroundOn, ColorSet textOn)
		{
			_styleData1.normal.background = backgroundOn.normalColor;
			_styleData1.hover.background = backgroundOn.hoverColor;
			_styleData1.passive.background = backgroundOn.passiveColor;

			_styleData1.normal.text = textOn.normalColor;
			_styleData1.hover.text = textOn.hoverColor;
			_styleData1.passive.text = textOn.passiveColor;

			base.UpdateColors(backgroundOff, textOff);
		}

		protected override void Validate()
		{
			if (_styleData1 == null)
			{
				_styleData1 = new StyleData();
			}

			base.Validate();

			if (Button != null)
			{
				Button.CurrentState = CurrentState;
			}

			foreach (ToggleStyleController tsc in _dependenses)
			{
				tsc.CurrentState = CurrentState;
			}

			RefreshStyle();
		}

		/// <summary>
		/// Only stores the title in both sets; it shows on the next style application, and only if
		/// it is not empty.
		/// </summary>
		public void SetTitle(string title)
		{
			_styleData.title = title;
			_styleData1.title = title;
		}
	}
}
