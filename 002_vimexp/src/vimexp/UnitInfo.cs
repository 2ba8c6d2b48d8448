/*
 * Maps a length unit to how many of that unit make one foot, fixed at construction;
 * DefaultUnitInfo uses feet with scale 1.
 */
using vim;

namespace vimexp {
	public abstract class UnitInfo {
		public double Scale { get; }
		public Units Units { get; }
		protected UnitInfo(Units units) {
			Units = units;
			Scale = GetScale(units);

		}

		/// <summary>
		/// Multiply a length in feet by the result: 10 ft with vim_mm gives 3048. Any unlisted unit
		/// falls back to 1, as for feet.
		/// </summary>
		protected static double GetScale(Units units) {
			switch (units) {
				case Units.vim_m: return 0.3048;
				case Units.vim_cm: return 30.48;
				case Units.vim_mm: return 304.8;
				case Units.vim_ft: return 1.0;
				case Units.vim_in: return 12.0;
				case Units.vim_yd: return 1 / 3.0;
				case Units.vim_km: return 0.0003048;
				case Units.vim_mil: return 12000.0;
				case Units.vim_um: return 304800.0;
				case Units.vim_mile: return 0.0001893939393939394;
				case Units.vim_nmile: return 0.00016457883369330455;
				default: return 1.0;
			}
		}
	}

	public sealed class DefaultUnitInfo : UnitInfo {
		public DefaultUnitInfo() : base(Units.vim_ft) {}
	}
}
