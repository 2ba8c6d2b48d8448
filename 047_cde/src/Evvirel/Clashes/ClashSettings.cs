/*
 * Holds three clash display settings as evented properties. The static properties read them from
 * the shared LSingleton instance. The helpers decode which side, A or B, is opaque and step
 * through the opacity options.
 */
using aux;
namespace Evvirel.Clashes
{
	public class ClashSettings
	{
		public enum Visual
		{
			AS_IS,
			ISOLATE,
			ISOLATE_IN_TRASPARENCY,
		}

		public enum Opacity
		{
			A_TRANSPARENT_B_OPAQUE,
			A_OPAQUE_B_TRANSPARENT,
			A_OPAQUE_B_OPAQUE,
			A_TRANSPARENT_B_TRANSPARENT,
		}

		public readonly EventedProperty<Opacity> redClashOpaqueProp = new (Opacity.A_TRANSPARENT_B_OPAQUE);
		public readonly EventedProperty<bool> useSectionProp = new (true);
		public readonly EventedProperty<Visual> visualProp = new (Visual.ISOLATE_IN_TRASPARENCY);

		public static bool IsClashAOpaque => CheckClashAOpaque(LSingleton<ClashSettings>.Instance.redClashOpaqueProp.Value);
		public static bool IsClashBOpaque => CheckClashBOpaque(LSingleton<ClashSettings>.Instance.redClashOpaqueProp.Value);
		public static bool CutSectionBox => LSingleton<ClashSettings>.Instance.useSectionProp.Value;
		public static Visual Isolation => LSingleton<ClashSettings>.Instance.visualProp.Value;

		public static bool CheckClashAOpaque(Opacity value) =>
			(value == Opacity.A_OPAQUE_B_OPAQUE) || (value == Opacity.A_OPAQUE_B_TRANSPARENT);

		public static bool CheckClashBOpaque(Opacity value) =>
			(value == Opacity.A_OPAQUE_B_OPAQUE) || (value == Opacity.A_TRANSPARENT_B_OPAQUE);

		/// <summary>
		/// Cycles in declaration order by adding one and wrapping mod 4. For example,
		/// A_TRANSPARENT_B_TRANSPARENT (3) becomes 4 % 4 = 0, which is A_TRANSPARENT_B_OPAQUE.
		/// Reordering the enum changes the cycle.
		/// </summary>
		public static Opacity GetNextOpacityOptionOutOf4(Opacity currentValue) =>
			EnumUtil.FromInt((int)(currentValue + 1) % 4, Opacity.A_TRANSPARENT_B_OPAQUE);

		/// <summary>
		/// Toggles only between the two mixed options. A_OPAQUE_B_OPAQUE gives
		/// A_TRANSPARENT_B_OPAQUE, and A_TRANSPARENT_B_TRANSPARENT gives A_OPAQUE_B_TRANSPARENT.
		/// </summary>
		public static Opacity GetNextOpacityOptionOutOf2(Opacity currentValue) =>
			CheckClashAOpaque(currentValue) ? Opacity.A_TRANSPARENT_B_OPAQUE : Opacity.A_OPAQUE_B_TRANSPARENT;
	}
}
