/*
 * Multi-state component that caches the required Area5 from the same object in Awake and exposes
 * it as Area.
 */
using UnityEngine;

namespace ui5
{
	[RequireComponent(typeof(Area5))]
	public sealed class MultistateArea5 : MultiState5
	{
		public Area5 Area
		{
			get;
			private set;
		}
		
		protected override void Awake()
		{
			base.Awake();
			Area = GetComponent<Area5>();
		}
	}
}
