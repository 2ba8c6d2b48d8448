/*
 * A press-and-hold control: clicking the button unfolds a slider panel and starts a drag, and
 * releasing the mouse folds it again. While it is unfolded, the slider's offset from zero is kept
 * as a modifier and lit on the plus or minus indicator. OnValueModifierWasChandged emits that
 * modifier on every LateUpdate while it is non-zero, so a held offset acts as a continuous rate.
 * Unfolding also raises chosen elements to a high layer and drops others to layer 0, and folding
 * restores the layers recorded in Awake.
 */
namespace ui.common
{
	using System;
	using UnityEngine;

	[RequireComponent(typeof(Area))]
	public class UnfoldingSlider : MonoBehaviour
	{
		[SerializeField]
		private Element unfoldingButton;
		[SerializeField]
		private ToggleButton plusIndicator;
		[SerializeField]
		private ToggleButton minusIndicator;
		[SerializeField]
		private Area sliderPanel;
		[SerializeField]
		private VerticalSlider sliderControll;

		private Area holder;

		[SerializeField]
		private iGUI.iGUIElement[] decreseLayerElements;
		[NonSerialized]
		private int[] decreseLayerElementsLayers;

		[SerializeField]
		private iGUI.iGUIElement[] increaseLayerElements;
		[NonSerialized]
		private int[] increaseLayerElementsLayers;

		public Action<bool> OnIsUnfoldedWasChandged;

		private bool _isUnfolded = false;

		public Action<float, float> OnValueWasChandged;

		private float _value = 0f;
		private float modifier = 0.0f;

		protected virtual void Awake()
		{
			holder = GetComponent<Area>();

			OnIsUnfoldedWasChandged += (bool unfolded) =>
			{
				sliderPanel.setEnabled(unfolded);
				// The value is zeroed before IsDragging changes, so the drag starts from 0. On
				// fold, if the slider accepts the zero, it reaches the handler below and clears
				// the modifier and both indicators.
				sliderControll.Value = 0.0f;
				sliderControll.IsDragging = unfolded;

				Refresh();
			};

			unfoldingButton.clickCallback += () =>
			{
				IsUnfolded = true;
			};

			unfoldingButton.onMouseUp += () =>
			{
				IsUnfolded = false;
			};

			sliderControll.OnValueWasChanged += (float from, float to) =>
			{
				plusIndicator.CurrentState = to > 0f ? 1 : 0;
				minusIndicator.CurrentState = to < 0f ? 1 : 0;

				modifier = to;
			};

			InitializeLayersElements();
		}

		protected virtual void LateUpdate()
		{
			if (Mathf.Approximately(modifier, 0.0f))
			{
				return;
			}

			OnValueModifierWasChandged?.Invoke(modifier);
		}

		private void Refresh()
		{
			if (holder == null || !iGUIHelper.IsVisible(holder))
			{
				return;
			}

			sliderPanel.setEnabled(IsUnfolded);
			// ValueSilent syncs the slider to the modifier without raising OnValueWasChanged.
			sliderControll.ValueSilent = modifier;

			RefreshLayersElements();
		}

		public bool Passive
		{
			set
			{
				holder.Passive = value;
				sliderPanel.Passive = value;
			}
		}

		public bool Blocked
		{
			set
			{
				holder.Blocked = value;
				sliderPanel.Blocked = value;
			}
		}

		private void InitializeLayersElements()
		{
			decreseLayerElementsLayers = new int[decreseLayerElements.Length];

			for (int i = 0; i < decreseLayerElements.Length; i++)
			{
				decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;
			}

			increaseLayerElementsLayers = new int[increaseLayerElements.Length];

			for (int j = 0; j < increaseLayerElements.Length; j++)
			{
				increaseLayerElementsLayers[j] = increaseLayerElements[j].layer;
			}
		}

		private void RefreshLayersElements()
		{
			for (int i = 0; i < decreseLayerElements.Length; i++)
			{
				// Example: with two decrease elements first on layers 3 and 5, unfolding puts both
				// on 0 and folding puts them back on 3 and 5.
				int layer = IsUnfolded ? 0 : decreseLayerElementsLayers[i];

				decreseLayerElements[i].setLayer(layer);
			}

			for (int j = 0; j < increaseLayerElements.Length; j++)
			{
				int layer = IsUnfolded ? 9 : increaseLayerElementsLayers[j];

				increaseLayerElements[j].setLayer(layer);
			}
		}

		public bool IsUnfolded
		{
			get
			{
				return _isUnfolded;
			}
			set
			{
				if (_isUnfolded == value)
				{
					return;
				}

				_isUnfolded = value;

				OnIsUnfoldedWasChandged?.Invoke(_isUnfolded);
			}
		}

		public event Action<float> OnValueModifierWasChandged;

		public float Value
		{
			get
			{
				return _value;
			}
			set
			{
				// Changes within Mathf.Approximately's tolerance are neither stored nor reported.
				if (Mathf.Approximately(_value, value))
				{
					return;
				}

				float oldValue = _value;

				_value = value;

				OnValueWasChandged?.Invoke(oldValue, _value);
			}
		}
   }
}
