/*
 * Builds boolean properties out of other boolean properties. FlagProps subscribes to a list of
 * flags, recomputes its state through CalculateState whenever one changes, and raises OnChanged
 * only when the result differs; AllTrueProps and AnyTrueProps supply AND and OR.
 * LateInitializationProps waits for two inputs before combining them, and PropertyStaticMock is a
 * fixed value whose event never calls anyone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace aux
{
	public abstract class  FlagProps : IGetEventedProperty<bool>
	{
		protected List<IGetEventedProperty<bool>> flags = new List<IGetEventedProperty<bool>>();
		protected abstract bool CalculateState();

		public bool Value { get; private set; }

		public event Action<bool> OnChanged;

		public FlagProps(params IGetEventedProperty<bool>[] props) 
		{
			Refresh(props);
		}

		public void Refresh(params IGetEventedProperty<bool>[] props)
		{
			// Passing false skips an update on the emptied list, since UpdateState runs once after
			// the new flags are added.
			UnsubscribeAndClear(false);
			if (props != null)
			{
				for (int i = 0; i < props.Length; i++)
				{
					AddProp(props[i]);
				}
			}

			UpdateState();
		}

		public void Add(IGetEventedProperty<bool> prop)
		{
			AddProp(prop);
			UpdateState();
		}

		/// <summary>
		/// With the default false, Value keeps its last result after the list is emptied, until the
		/// next update.
		/// </summary>
		public void UnsubscribeAndClear(bool updateState = false)
		{
			for (int i = 0; i < flags.Count; i++)
			{
				flags[i].OnChanged -= UpdateState;
			}

			flags.Clear();

			if (updateState)
				UpdateState();
		}

		/// <summary>
		/// Matches the Action&lt;bool&gt; shape of the flags' events; the payload is ignored and
		/// the state is recomputed from all flags.
		/// </summary>
		private void UpdateState(bool someValueChanged)
		{
			UpdateState();
		}

		private void AddProp(IGetEventedProperty<bool> prop)
		{
			if(prop != null)
			{
				flags.Add(prop);
				prop.OnChanged += UpdateState;
			}
		}

		private void UpdateState()
		{
			var oldState = Value;
			Value = CalculateState();
			if(oldState != Value)
			{
				OnChanged?.Invoke(Value);
			}
		}
	}

	public class AllTrueProps : FlagProps
	{
		public AllTrueProps(List<IGetEventedProperty<bool>> props) : base(props.ToArray())
		{
		}

		public AllTrueProps(params IGetEventedProperty<bool>[] props) : base(props)
		{
		}

		/// <summary>
		/// With no flags the result is true.
		/// </summary>
		protected override bool CalculateState()
		{
			for (int i = 0; i < flags.Count; i++)
			{
				if (!flags[i].Value)
					return false;
			}

			return true;
		}
	}
	public class AnyTrueProps : FlagProps
	{
		public AnyTrueProps(List<IGetEventedProperty<bool>> props) : base(props.ToArray())
		{
		}

		public AnyTrueProps(params IGetEventedProperty<bool>[] props) : base(props)
		{
		}
		/// <summary>
		/// With no flags the result is false.
		/// </summary>
		protected override bool CalculateState()
		{
			for(int i = 0; i < flags.Count; i++)
			{
				if (flags[i].Value)
					return true;
			}

			return false;
		}
	}
	public class LateInitializationProps : IGetEventedProperty<bool>
	{
		private IGetEventedProperty<bool> prop1;
		private IGetEventedProperty<bool> prop2;
		private AllTrueProps flags;

		public event Action<bool> OnChanged;
		public bool Value => flags == null ? false : flags.Value;

		public void SetFirst(IGetEventedProperty<bool> prop)
		{
			prop1 = prop;
			TryCreateEventedProperty();
		}
		public void SetSecond(IGetEventedProperty<bool> prop) 
		{ 
			this.prop2 = prop; 
			TryCreateEventedProperty();
		}

		private void TryCreateEventedProperty()
		{
			// The AllTrueProps is built once, when both inputs are first non-null; later SetFirst
			// or SetSecond calls only store the property. An initial true is announced here
			// because the new AllTrueProps computed it before this handler was attached.
			if (flags == null && prop1 != null && prop2 != null)
			{
				flags = new AllTrueProps(new List<IGetEventedProperty<bool>>() { prop1, prop2});
				flags.OnChanged += Flags_OnChanged;
				if (flags.Value)
					OnChanged?.Invoke(true);
			}
		}

		private void Flags_OnChanged(bool state)
		{
			OnChanged?.Invoke(state);
		}
	}
	public class PropertyStaticMock<T> : IGetEventedProperty<T>
	{
		public T Value { get;  }

		public PropertyStaticMock(T val)
		{
			Value = val;
		}
		public event Action<T> OnChanged { add { } remove { } }
	}
}
