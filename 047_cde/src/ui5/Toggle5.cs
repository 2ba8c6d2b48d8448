/*
 * Base boolean toggle that copies each state change to linked toggles, then redraws through
 * RefreshView and raises OnChanged. Interactivity and drawing are left to subclasses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
	public class Toggle5 : MonoBehaviour, IToggle5
	{
		public event Action OnChanged;


		[SerializeField] protected List<Toggle5> linked;
		
		[SerializeField] protected bool _state;


		protected virtual void Awake()
		{
		}

		protected virtual void Start()
		{
		}

		protected virtual void OnValidate()
		{
			// Linked toggles are synced and the view redrawn only in the editor outside play mode.
			if (Application.isEditor && !Application.isPlaying)
			{
				if (linked == null)  {  linked = new List<Toggle5>();  }
				foreach (var toggle in linked)
				{
					toggle.SetState(IsOn);
				}
				
				RefreshView();
			}
		}

		public bool IsOn => _state;

		public virtual bool IsInteractable
		{
			get => default;
		}

		public virtual void SetInteractable(bool interactable)
		{
		}

		protected virtual void RefreshView()
		{
		}

		
		public void SetState(bool on)
		{
			if (linked == null)  {  linked = new List<Toggle5>();  }
			// Returning on an equal state, with _state set before propagation, stops toggles that
			// link to each other from recursing.
			if (_state == on)
			{
				return;
			}

			_state = on;
			foreach (var toggle in linked)
			{
				toggle.SetState(_state);
			}

			RefreshView();
			
			OnChanged?.Invoke();
		}

		public void On()
		{
			SetState(true);
		}

		public void Off()
		{
			SetState(false);
		}

		public void Toggle()
		{
			SetState(!_state);
		}
	}
}
