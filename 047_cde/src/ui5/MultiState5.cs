/*
 * Base for components that show an integer state. Each change is copied to linked components, then
 * drawn through RefreshView, and then OnChanged is raised.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
	public class MultiState5 : MonoBehaviour
	{
		public event Action OnChanged;

		public int State
		{
			get => _state;

			set
			{
				if (_state == value)
				{
					return;
				}
				_state = value;
				// _state is set before linked components are updated, so a component that links
				// back sees an equal value and stops.
				foreach (var toggle in linked)
				{
					toggle.State = _state;
				}
				RefreshView();
	
				OnChanged?.Invoke();
			}
		}
		
		[SerializeField] protected List<MultiState5> linked;
		
		[SerializeField] private int _state;
		
		protected virtual void Awake()
		{
		}

		protected virtual void Start()
		{
		}

		protected virtual void OnValidate()
		{
			// Ensures the list exists, then pushes this state to linked components and redraws
			// when serialized values change in the editor.
			if (linked == null)
			{
				linked = new List<MultiState5>();
			}
			foreach (var toggle in linked)
			{
				toggle.State = State;
			}
			RefreshView();
		}

		protected virtual void RefreshView()
		{
		}
	}
}
