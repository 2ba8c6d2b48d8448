/*
 * Pairs a PositioningType with a display name for UI lists, and ToString returns the localized
 * name so that bound controls show it. The one-argument constructor keeps the enum name as Name
 * and looks up a resource string for LocalizedName. The two-argument constructor uses the given
 * name for both.
 */
using System;
using vim;
using PellaTia;
using amazon.lib;

namespace SharedGui.Scheduler.Helpers
{
	public class PositioningUiItem
	{
		public PositioningUiItem(PositioningType positioningType)
			: this(positioningType, positioningType.ToString())
		{
			// Runs after the chained constructor and overwrites the LocalizedName that it had set
			// from the enum name.
			this.LocalizedName = GetLocalizedPositioningName(positioningType);
		}

		public PositioningUiItem(PositioningType positioningType, string name)
		{
			this.PositioningType = positioningType;
			this.Name = name;
			this.LocalizedName = name;
		}

		public PositioningType PositioningType { get; }

		public string Name { get; }

		public string LocalizedName { get; }

		public override string ToString() => this.LocalizedName;

		/// <summary>
		/// Maps each known positioning to its resource string. Custom_1 and Custom_2 are logged and
		/// fall through to their enum names, and any value not listed throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private static string GetLocalizedPositioningName(PositioningType pos)
		{
			switch (pos)
			{
				case PositioningType.Origin:
					return Resources.Positioning_Origin;

				case PositioningType.ProjectBase:
					return Resources.Positioning_ProjectBase;

				case PositioningType.Shared:
					return Resources.Positioning_Shared;

				case PositioningType.SurveyPoint:
					return Resources.Positioning_SurveyPoint;

				case PositioningType.SiteLocation:
					return Resources.Positioning_SiteLocation;

				case PositioningType.BasePoint:
					return Resources.Positioning_BasePoint;
				
				case PositioningType.GeoLocation:
					return Resources.Positioning_GeoLocation;
				
				case PositioningType.UserOrigin:
					return Resources.Positioning_UserOrigin;
				
				case PositioningType.Custom_1:
				case PositioningType.Custom_2:
                    Log.Write($"GetLocalizedPositioningName: unknown positioning '{pos}'");
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(pos), pos, null);
			}

			return pos.ToString();
		}
	}
}
