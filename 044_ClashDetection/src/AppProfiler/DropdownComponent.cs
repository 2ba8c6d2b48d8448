/*
 * Base for extra blocks hosted by a Dropdown: Init hands it the dropdown's shared presenter list,
 * its height counts toward content while IsActive, and its two events make the dropdown re-measure
 * or notify the other components and restack rows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AppProfiler
{
	public abstract class DropdownComponent : MonoBehaviour
	{
		protected List<IDropdownElement> presenters;
		public abstract float height { get; }

		protected Dropdown dropdown;

		public event System.Action OnRefreshContentSizeRequested;
		public event System.Action OnPresentersListChanged;

		public virtual bool IsActive => true;

		public virtual void Init(Dropdown dropdown, List<IDropdownElement> presenters)
		{
			this.dropdown = dropdown;
			this.presenters = presenters;
		}

		public virtual void PresentersChangedHandler()
		{
		}

		public abstract void OnOpen();
		public abstract void OnClose();

		protected void FireRefreshSizeRequest()
		{
			OnRefreshContentSizeRequested?.Invoke();
		}

		protected void FireRefreshPresentersListChangedEvent()
		{
			OnPresentersListChanged?.Invoke();
		}
	}
}
