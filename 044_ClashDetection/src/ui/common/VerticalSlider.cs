/*
 * A vertical slider drawn with two GUIStyles, a track and a thumb, whose value changes only while
 * IsDragging is on. A drag sets the value to the value held when dragging began plus the pointer's
 * distance from the track's center. That distance is converted to value units and the result is
 * clamped to the range between start and end.
 */
namespace ui.common
{
	using System;
	using UnityEngine;

	public sealed class VerticalSlider : Area
	{
		[SerializeField]
		private float start;
		[SerializeField]
		private float end;

		[SerializeField]
		private GUIStyle slider;
		[SerializeField]
		private GUIStyle thumb;

		public event Action<float, float> OnValueWasChanged;

		/// <summary>
		/// Setting this bypasses the veto and the event; reading it goes through Value.
		/// </summary>
		public float ValueSilent { private get; set; }

		public float Value
		{
			get
			{
				return this.ValueSilent;
			}
			set
			{
				if (ValueSilent == value)
				{
					return;
				}

				float oldValue = ValueSilent;

				// For a multicast handler only the last subscriber's return value counts.
				if (ShouldChangeValue != null && !ShouldChangeValue(oldValue, value))
				{
					return;
				}

				ValueSilent = value;

				OnValueWasChanged?.Invoke(oldValue, ValueSilent);
			}
		}

		public event Func<float, float, bool> ShouldChangeValue;

		private float dragStartValue;

		private bool _isDraging = false;

		public bool IsDragging
		{
			get
			{
				return _isDraging;
			}
			set
			{
				if (_isDraging == value)
				{
					return;
				}

				_isDraging = value;

				// Turning dragging on or off records the current value as the base for later
				// drags.
				dragStartValue = Value;
			}
		}

		protected override void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
		{
			base.EventDispatcher(eventTypeForControl, currentEvent);

			if (!Visible)
			{
				return;
			}

			switch (eventTypeForControl)
			{
				case EventType.MouseDrag:
				{
					MouseDrag(currentEvent);
					break;
				}
				case EventType.Repaint:
				{
					Repaint();
					break;
				}
			}
		}

		private void MouseDrag(Event currentEvent)
		{
			if (!IsDragging)
			{
				return;
			}

			GUI.changed = true;

			float delta = LocalMousePosition(currentEvent);

			Value = Clamp(dragStartValue + delta / ValuesPerPixel());
		}

		private void Repaint()
		{
			slider.Draw(rect, GUIContent.none, Id);
			thumb.Draw(ThumbRect(), GUIContent.none, Id);
		}

		private Rect ThumbRect()
		{
			float valuesPerPixel = ValuesPerPixel();

			Rect rect = new Rect(
				this.rect.x + slider.padding.left,
				((ClampedCurrentValue - start) * valuesPerPixel) + this.rect.y + slider.padding.top,
				this.rect.width - slider.padding.horizontal,
				ThumbSize
			);

			return rect;
		}

		/// <summary>
		/// Returns pixels per unit of value. Example: height 220, no padding, thumb 20, start -1
		/// and end 1 give 100, so a pointer 50 px below center moves the value by 0.5, and the
		/// thumb for value 0 spans 100 to 120, centered on the track. With start above end the sign
		/// flips and the range runs the other way.
		/// </summary>
		private float ValuesPerPixel()
		{
			return (rect.height - slider.padding.vertical - ThumbSize) / (end - start);
		}

		private float ClampedCurrentValue
		{
			get
			{
				return Clamp(Value);
			}
		}

		private float Clamp(float value)
		{
			return Mathf.Clamp(value, MinValue, MaxValue);
		}

		private float MaxValue
		{
			get
			{
				return Mathf.Max(start, end);
			}
		}

		private float MinValue
		{
			get
			{
				return Mathf.Min(start, end);
			}
		}

		private float ThumbSize
		{
			get
			{
				// A zero fixedHeight falls back to the style's vertical padding.
				return thumb.fixedHeight != 0f ? thumb.fixedHeight : thumb.padding.vertical;
			}
		}

		private float LocalMousePosition(Event currentEvent)
		{
			return currentEvent.mousePosition.y - this.rect.center.y;
		}

		public override void onCreate()
		{
			base.onCreate();

			slider = new GUIStyle(GUIStyle.none);
			thumb = new GUIStyle(GUIStyle.none);
		}

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
		}
	}
}
