/*
 * Passes HelperV5.UseTabletSetting to the subclass's ChangeData once in Start, and again whenever
 * the "Change data" context menu item is used.
 */
using UnityEngine;

namespace ui5
{
	public abstract class DataChanger : MonoBehaviour
	{
		protected bool IsTabletDevice => HelperV5.UseTabletSetting;

		protected virtual void Start()
		{
			this.ChangeData();
		}

		[ContextMenu("Change data")]
		private void ChangeData()
		{
			var isTablet = this.IsTabletDevice;
			this.ChangeData(isTablet);
		}

		protected abstract void ChangeData(bool isTabletDevice);
	}
}
