/*
 * Routes one pointer's drag events either to the ScrollRect above this object or to an assigned
 * IDragableController. A left press starts an unscaled-time hold. Update and
 * OnInitializePotentialDrag then call DetemineOtput, which picks the controller once the hold
 * reaches the activation threshold, or None if no controller is set. A drag that begins while the
 * route is still None goes to the ScrollRect. Picking a route replays the stored potential-drag
 * event to that target, and OnEndDrag forwards the end and resets the route to None.
 */
using aux;
using Evvirel;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static UserActivityMonitor;

public sealed class DragDemultiplexer : UIBehaviour,
	IPointerDownHandler, IPointerUpHandler,
	IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
	public enum OutputEnum
	{
		None,
		ScrollRect,
		DragableController,
	}

	/// <summary>
	/// Unscaled time of the left press; NaN means no hold is being timed.
	/// </summary>
	private float initialTime = float.NaN;
	private const float activationThreshold = 0.3f;

	/// <summary>
	/// Hold time before the controller can take over. It is 0 when the platform is not touchable or
	/// a mouse is present, so the choice comes at once; it is 0.3 s on touch-only devices.
	/// </summary>
	private float ActiovationThreshold
	{
		get
		{
			if (!UnityHelpersShared.TouchablePlatform || Input.mousePresent)
			{
				return 0;
			}
			
			return activationThreshold;
		}
	}

	private bool _isPointerHolded;
	private IDragableController _dragableController;
	private OutputEnum _output;
	ScrollRect scrollElement;
	PointerEventData initializePotentialDragEventData;

	public IDragableController DragableController
	{
		get
		{
			return _dragableController;
		}
		set
		{
			if (_dragableController == value)
				return;

			_dragableController = value;
		}
	}

	public OutputEnum Output
	{
		get
		{
			return _output;
		}
		set
		{
			if (_output == value)
				return;

			_output = value;
			// Dropping all routes also stops the hold timer until the next left press.
			if (_output == OutputEnum.None)
			{
				IsPointerHolded = false;
			}

			// The target only sees the drag from here on, so it is given the initialize event that
			// arrived before the route was known.
			if (_output == OutputEnum.DragableController)
			{
				DragableController.OnInitializePotentialDrag(initializePotentialDragEventData);
				return;
			}

			if (_output == OutputEnum.ScrollRect)
			{
				scrollElement.OnInitializePotentialDrag(initializePotentialDragEventData);
				return;
			}
		}
	}

	public bool IsPointerHolded
	{
		get
		{
			return _isPointerHolded;
		}
		
		private set
		{
			if (_isPointerHolded == value)
			{
				return;
			}

			_isPointerHolded = value;
			initialTime = _isPointerHolded ? Time.unscaledTime : float.NaN;
		}
	}

	protected override void Awake()
	{
		base.Awake();
	}	

	protected override void Start()
	{
		base.Start();

		scrollElement = GetComponentInParent<ScrollRect>();
	}

	private void Update()
	{
		// Mouse activity cancels the hold, which also clears the timer.
		if (SingletonShared<IUserActivityMonitor>.Instance.DoesMouseActivityPresent)
		{
			IsPointerHolded = false;
		}

		if (IsPointerHolded)
		{
			DetemineOtput();
		}
	}

	private void DetemineOtput()
	{
		if (float.IsNaN(initialTime))
		{
			return;
		}

		// On a touch-only device, a press at 10.0 s returns here at 10.2 s because 0.2 < 0.3; the
		// route is chosen at 10.3 s.
		if (Time.unscaledTime - initialTime < ActiovationThreshold)
		{
			return;
		}

		initialTime = float.NaN;
		Output = (DragableController != null) 
			? OutputEnum.DragableController : OutputEnum.None;
	}

	public void OnInitializePotentialDrag(PointerEventData eventData)
	{
		initializePotentialDragEventData = eventData;
		DetemineOtput();
	}

	public void OnBeginDrag(PointerEventData eventData)
	{
		// No route was chosen before the drag started (a short touch, or no controller), so the
		// surrounding ScrollRect scrolls.
		if (Output == OutputEnum.None)
		{
			Output = OutputEnum.ScrollRect;
		}

		if (Output == OutputEnum.ScrollRect)
		{
			scrollElement.OnBeginDrag(eventData);
			return;
		}

		if (Output == OutputEnum.DragableController)
		{
			DragableController.OnBeginDrag(eventData);
		}		
	}

	public void OnDrag(PointerEventData eventData)
	{
		if (Output == OutputEnum.ScrollRect)
		{
			scrollElement.OnDrag(eventData);
			return;
		}

		if (Output == OutputEnum.DragableController)
		{
			DragableController.OnDrag(eventData);
		}
	}

	public void OnEndDrag(PointerEventData eventData)
	{
		Debug.LogFormat( "------ OnEndDrag: {0}", Output );
		if (Output == OutputEnum.ScrollRect)
		{
			scrollElement.OnEndDrag(eventData);
		} else if (Output == OutputEnum.DragableController)
		{
			DragableController.OnEndDrag(eventData);
		}

		Output = OutputEnum.None;
	}

	public void OnDrop(PointerEventData eventData)
	{
		if (Output == OutputEnum.DragableController)
		{
			DragableController.OnDrop(eventData);
		}
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		IsPointerHolded = eventData.button == PointerEventData.InputButton.Left;
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		IsPointerHolded = false;
		// A press that never became a drag drops any chosen route; a release after dragging is
		// reset by OnEndDrag instead.
		if (!eventData.dragging)
		{
			Output = OutputEnum.None;
		}
	}
}
