/*
 * Converts clash-engine review statuses to and from the UI enum, works out marker load state and
 * aggregate review status for clash rows, and supplies localized captions for test types, filters,
 * statuses and surfaces. It also formats grids, dates and lengths for display and filtering.
 * Lengths are held in feet and converted to metres only where text is produced or parsed, in
 * FeetToString and StringToFeet. The joining helpers share one lazily created StringBuilder and
 * clear it before and after each use, so no text carries over between calls. The archive and
 * checkout helpers pick dialog and panel captions from whether tests are local, locked, or
 * lockable by the current user.
 */
using System;
using System.Collections.Generic;
using System.Text;
using aux;
using ClashDetection.IssueAutomation;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using static SceneBuilder;
using UnityEngine;
using UnityEngine.UI;
using vim;


namespace ClashDetection
{
	public static class ClashDetectionDataHelper
	{
		/// <summary>
		/// Result passed to TryLoadMarker's callback. Marker is set only for the Loaded state; the
		/// other states use the one-argument constructor and leave it null.
		/// </summary>
		public struct LoadMarkerResult
		{
			public eMarkerState State;
			public Marker     Marker;

			public LoadMarkerResult(eMarkerState state)
			{
				this.State = state;
				this.Marker = null;
			}

			public LoadMarkerResult(eMarkerState state, Marker marker)
			{
				this.State = state;
				this.Marker = marker;
			}
		}

		/// <summary>
		/// The two accepted decimal separators. When a first parse fails, ParseFloat rewrites
		/// either one to the current culture's separator and parses again.
		/// </summary>
		private const string comaSeparator = ",";
		private const string pointSeparator = ".";

		/// <summary>
		/// Shared by GetSumOfStringsWithoutDuplicates, JoinListOfStrings and
		/// ConvertGridsListToString, and created on first access through strBuilder.
		/// </summary>
		private static StringBuilder _strBuilder;
		private static StringBuilder strBuilder
		{
			get
			{
				if (_strBuilder == null)
				{
					_strBuilder = new StringBuilder();
				}

				return _strBuilder;
			}
		}

		#region  ClashTestDataWrapper

		/// <summary>
		/// Maps the engine's review status one to one onto the UI enum. An unknown value is logged
		/// as an error and treated as NotReviewed.
		/// </summary>
		public static eReviewStatus GetReviewStatus(ClashReviewStatus status)
		{
			switch (status)
			{
				case ClashReviewStatus.Approved:
					return eReviewStatus.Approved;
				case ClashReviewStatus.NotReviewed:
					return eReviewStatus.NotReviewed;
				case ClashReviewStatus.Reviewed:
					return eReviewStatus.Reviewed;
				case ClashReviewStatus.OnHold:
					return eReviewStatus.OnHold;
				default:
					Debug.LogError($"Unhandled review status {status}");
					return eReviewStatus.NotReviewed;
			}
		}

		/// <summary>
		/// Reports progress through the callback synchronously, possibly more than once. An empty
		/// guid yields a single None. Any other guid first sends Loading, then either Loaded with
		/// the marker or Deleted when no loaded marker is found, so callers must accept two calls
		/// for one request. A null callback is allowed.
		/// </summary>
		public static void TryLoadMarker(Guid guid, Action<LoadMarkerResult> onChangedState)
		{
			eMarkerState state = eMarkerState.None;
			if (guid == Guid.Empty)
			{
				state = eMarkerState.None;
				onChangedState?.Invoke(new LoadMarkerResult(state));
			}
			else
			{
				state = eMarkerState.Loading;
				onChangedState?.Invoke(new LoadMarkerResult(state));

			// A null lookup result is taken to mean the marker no longer exists, and is reported
			// as Deleted.
			Marker target = Marker.api.GetLoaded(guid);
				if (target != null)
				{
					state = eMarkerState.Loaded;
					onChangedState?.Invoke(new LoadMarkerResult(state, target));
				}
				else
				{
					state = eMarkerState.Deleted;
					onChangedState?.Invoke(new LoadMarkerResult(state));
				}
			}
		}

		/// <summary>
		/// Returns an empty string, not null, for any state other than Clashing, Approved and
		/// Resolved. Approved is shown with the result panel's Ignored text.
		/// </summary>
		public static string GetFilterCaption(this eClashState state)
		{
			string caption = string.Empty;
			switch (state)
			{
				case eClashState.Clashing:
				{
					caption = StringExtensions.LocalizeString("ClashingStatus.Active");
					break;
				}
				case eClashState.Approved:
				{
					caption = UserText.ClashDetection_ResultPanel_Ignored;
					break;
				}
				case eClashState.Resolved:
				{
					caption = UserText.ClashTestPanel_Headers_Resolved;
					break;
				}
			}

			return caption;
		}

		/// <summary>
		/// Returns the children only when the clash is flagged as a group and really is a
		/// ClashDetectionGroupDataWrapper. Otherwise it returns null, so callers must check for
		/// null rather than for an empty list.
		/// </summary>
		public static List<ClashBase> TryGetSubclashes(this ClashBase clashData)
		{
			if (clashData.IsGroup &&
			    clashData is ClashDetectionGroupDataWrapper data)
			{
				return data.Children;
			}

			return null;
		}

		/// <summary>
		/// Same rule as the ClashBase overload, for callers that hold the interface.
		/// </summary>
		public static List<ClashBase> TryGetSubclashes(this IClashData clashData)
		{
			if (clashData.IsGroup &&
			    clashData is ClashDetectionGroupDataWrapper data)
			{
				return data.Children;
			}

			return null;
		}

		/// <summary>
		/// The marker state decides where the status comes from. With no marker, the clash's own
		/// review status is used. Loading and Deleted map straight to the matching aggregate
		/// status, and a loaded marker supplies its custom status name. A Loaded state with a null
		/// TargetMarker, or any unlisted marker state, falls through to an error log and
		/// NotReviewed.
		/// </summary>
		public static AggregateClashStatus GetAggregateStatus(this IClashData clashData)
		{
			eAggregateStatus defaultStatus = eAggregateStatus.NotReviewed;
			eMarkerState markerState = clashData.MarkerState;
			switch (markerState)
			{
				case eMarkerState.None:
				{
					eAggregateStatus status;
					switch (clashData.ReviewStatus)
					{
						case eReviewStatus.NotReviewed:
						{
							status = eAggregateStatus.NotReviewed;
							break;
						}
						case eReviewStatus.Reviewed:
						{
							status = eAggregateStatus.Reviewed;
							break;
						}
						case eReviewStatus.Approved:
						{
							status = eAggregateStatus.Approved;
							break;
						}
						case eReviewStatus.OnHold:
						{
							status = eAggregateStatus.OnHold;
							break;
						}
						default:
						{
							status = defaultStatus;
							break;
						}
					}

					return new AggregateClashStatus(status);
				}
				case eMarkerState.Loading:
				{
					return new AggregateClashStatus(eAggregateStatus.Loading);
				}
				case eMarkerState.Loaded:
				{
					if (clashData.TargetMarker != null)
					{
						TypeHelperShared.LogTask("REV-21195");
						string customStatusName = clashData.TargetMarker.CustomStatusName;
						// The automatic flag is carried only for statuses in the done category.
						// For every other status it is null, so the status never reports whether
						// it was set automatically.
						bool? isAutomatic       = CustomStatusHelper.IsDoneCategory(CustomStatusHelper.GetStatusByName(clashData.TargetMarker.CustomStatusName))
							? clashData.TargetMarker.StatusIsAuto
							: (bool?)null;
						return new AggregateClashStatus(customStatusName, isAutomatic);
					}

					// Leaving the switch here leads to the logged NotReviewed fallback below.
					break;
				}
				case eMarkerState.Deleted:
				{
					return new AggregateClashStatus(eAggregateStatus.Deleted);
				}
			}

			Debug.LogError(
				$"Cannot collect status for {clashData} with markerState {markerState}; will default to {defaultStatus}");
			return new AggregateClashStatus(defaultStatus);
		}

		#endregion

		#region Localization / UI

		/// <summary>
		/// Shortcut to GetLocalizedData that keeps only the name.
		/// </summary>
		public static string GetCaption(this TestTypeEnum                   type,
																		bool differSplitAndCommon = true)
		{
			GetLocalizedData(type, differSplitAndCommon, out string name, out string _, out string _);
			return name;
		}

		/// <summary>
		/// Fills name, description and example for a test type; description and example may be null
		/// where no text exists. With differSplitAndCommon false, the split variants are first
		/// mapped to their common type, so ClearanceSplit gets the Clearance name, description and
		/// example. With true, ClearanceSplit gets its own ClearanceHorVert name and null texts.
		/// Unknown types give "UNKNOWN" and log an error.
		/// </summary>
		public static void GetLocalizedData(this TestTypeEnum type,
		                                    bool              differSplitAndCommon,
		                                    out string        name,
		                                    out string        description,
		                                    out string        example)
		{
			if (!differSplitAndCommon)
			{
				// Reassigning the by-value parameter affects only the lookup below; the caller's
				// value is unchanged.
				switch (type)
				{
					case TestTypeEnum.ClearanceSplit:
						type = TestTypeEnum.Clearance;
						break;
					case TestTypeEnum.ToleranceSplit:
						type = TestTypeEnum.TT_Tolerance;
						break;
					case TestTypeEnum.RequiredObjectProximitySplit:
						type = TestTypeEnum.RequiredObjectProximity;
						break;
				}
			}

			switch (type)
			{
				case TestTypeEnum.Hard:
				{
					name        = UserText.ClashDetection_ClashingType_Hard;
					description = UserText.GetLocalizedString("CD.ClashingType.Hard.Description");
					example     = null;
					break;
				}
				case TestTypeEnum.Clearance:
				{
					name        = UserText.ClashDetection_ClashingType_Clearance;
					description = UserText.GetLocalizedString("CD.ClashingType.Clearance.Proximity.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.Clearance.Proximity.Example");
					break;
				}
				case TestTypeEnum.ClearanceSplit:
				{
					name        = UserText.ClashDetection_ClashingType_ClearanceHorVert;
					description = null;
					example     = null;
					break;
				}
				case TestTypeEnum.TT_Tolerance:
				{
					name        = UserText.ClashDetection_ClashingType_Tolerance;
					description = UserText.GetLocalizedString("CD.ClashingType.Tolerance.Description");
					example     = null;
					break;
				}
				case TestTypeEnum.ToleranceSplit:
				{
					name        = UserText.ClashDetection_ClashingType_ToleranceHorVert;
					description = null;
					example     = null;
					break;
				}

				case TestTypeEnum.DirectAbove:
				{
					name        = UserText.ClashDetection_ClashingType_DirectlyAbove;
					description = UserText.GetLocalizedString("CD.ClashingType.Clearance.Above.Description");
					example     = null;
					break;
				}
				case TestTypeEnum.DirectBelow:
				{
					name        = UserText.ClashDetection_ClashingType_DirectlyBelow;
					description = UserText.GetLocalizedString("CD.ClashingType.Clearance.Below.Description");
					example     = null;
					break;
				}
				case TestTypeEnum.Inside:
				{
					name        = UserText.ClashDetection_ClashingType_Inside;
					description = UserText.GetLocalizedString("CD.ClashingType.Inside.Description");
					example     = null;
					break;
				}
				case TestTypeEnum.FindDublicates:
				{
					name        = UserText.ClashDetection_ClashingType_FindDuplicates;
					description = UserText.GetLocalizedString("CD.ClashingType.Duplicates.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.Duplicates.Example");
					break;
				}
				case TestTypeEnum.RequiredObjectProximity:
				{
					name        = UserText.ClashDetection_ClashingType_Required;
					description = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Proximity.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Proximity.Example");
					break;
				}
				case TestTypeEnum.RequiredObjectProximityAbove:
				{
					name        = UserText.ClashDetection_ClashingType_RequiredAbove;
					description = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Above.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Above.Example");
					break;
				}
				case TestTypeEnum.RequiredObjectProximityBelow:
				{
					name        = UserText.ClashDetection_ClashingType_RequiredBelow;
					description = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Below.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Below.Example");
					break;
				}
				case TestTypeEnum.RequiredObjectProximityInside:
				{
					name        = UserText.ClashDetection_ClashingType_RequiredInside;
					description = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Inside.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Inside.Example");
					break;
				}
				// Reached only when split types are kept. Unlike the other split types, it reuses
				// the RequiredObjectProximity texts, including description and example.
				case TestTypeEnum.RequiredObjectProximitySplit:
				{
					name        = UserText.ClashDetection_ClashingType_Required;
					description = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Proximity.Description");
					example     = UserText.GetLocalizedString("CD.ClashingType.RequiredObject.Proximity.Example");
					break;
				}
				default:
				{
					Debug.LogError($"Can't get localized data for {type}");
					name        = "UNKNOWN";
					description = null;
					example     = null;
					break;
				}
			}
		}

		/// <summary>
		/// Returns null, with a warning, for any scope other than Groups and Subclashes, so callers
		/// that display the result must expect null.
		/// </summary>
		public static string GetCaption(this ClashResultFilterScope scope)
		{
			string caption = null;
			switch (scope)
			{
				case ClashResultFilterScope.Groups:
				{
					caption = UserText.Filters_ClashResult_Groups;
					break;
				}
				case ClashResultFilterScope.Subclashes:
				{
					caption = UserText.Filters_ClashResult_Subclashes;
					break;
				}
				default:
				{
					Debug.LogWarning($"Cannot localize clash result filter scope {scope}");
					break;
				}
			}

			return caption;
		}

		/// <summary>
		/// Returns null, with a warning, for any mode outside the three handled.
		/// </summary>
		public static string GetCaption(this ClashResultEntitiesMatch entitiesMode)
		{
			string caption = null;
			switch (entitiesMode)
			{
				case ClashResultEntitiesMatch.BothObjects:
				{
					caption = UserText.Filters_ClashResult_Match_BothObjects;
					break;
				}
				case ClashResultEntitiesMatch.AnyObject:
				{
					caption = UserText.Filters_ClashResult_Match_AnyObject;
					break;
				}
				case ClashResultEntitiesMatch.None:
				{
					caption = UserText.Filters_ClashResult_Match_NoneObjects;
					break;
				}
				default:
				{
					Debug.LogWarning($"Cannot localize clash result entities filter mode {entitiesMode}");
					break;
				}
			}

			return caption;
		}

		/// <summary>
		/// OnHold uses the result panel's text rather than a Filters text. Unknown statuses give
		/// null with a warning.
		/// </summary>
		public static string GetCaption(this eAggregateStatus status)
		{
			string caption = null;
			switch (status)
			{
				case eAggregateStatus.NotReviewed:
				{
					caption = UserText.Filters_Status_NotReviewed;
					break;
				}
				case eAggregateStatus.Reviewed:
				{
					caption = UserText.Filters_Status_Reviewed;
					break;
				}
				case eAggregateStatus.Approved:
				{
					caption = UserText.Filters_Status_Approved;
					break;
				}
				case eAggregateStatus.Deleted:
				{
					caption = UserText.Filters_Status_Deleted;
					break;
				}
				case eAggregateStatus.Loading:
				{
					caption = UserText.Filters_Status_Loading;
					break;
				}
				case eAggregateStatus.OnHold:
				{
					caption = UserText.ClashDetection_ResultPanel_OnHold;
					break;
				}
				default:
				{
					Debug.LogWarning($"Cannot localize clash result status {status}");
					break;
				}
			}

			return caption;
		}

		#endregion
		
		/// <summary>
		/// A default(DateTime) value is treated as no date and returns null. Conversion to local
		/// time happens here, before the value is handed to the formatter.
		/// </summary>
		public static string DateTimeToString(DateTime dt)
		{
			if (dt == default)
			{
				return null;
			}
			
			dt = dt.ToLocalTime();
			return MarkersHelperShared.GetDateTimeStringNoLocalConvert(dt, true, false, " ");
		}

		/// <summary>
		/// Builds "(abbr) text", or just "(abbr)" when the resolved text is empty. A null reference
		/// gives an empty string.
		/// </summary>
		public static string GetStampNameForExport(IssueAutomationHelperShared.StampRef stampRef)
		{
			string stampName = string.Empty;
			if (stampRef != null)
			{
				IssueAutomationHelperShared.FindStampAndResolveCaptions(stampRef, out string abbr, out string txt);
				if (string.IsNullOrEmpty(txt))
				{
					stampName = $"({abbr})";
				}
				else
				{
					stampName = $"({abbr}) {txt}";
				}
			}

			return stampName;
		}

		/// <summary>
		/// Inverse of GetReviewStatus for the four known values. Any other value maps to Reviewed
		/// without logging.
		/// </summary>
		public static ClashReviewStatus GetClashReviewStatus(this eReviewStatus revStatus)
		{
			switch (revStatus)
			{
				case eReviewStatus.Approved:
					return ClashReviewStatus.Approved;
				case eReviewStatus.NotReviewed:
					return ClashReviewStatus.NotReviewed;
				case eReviewStatus.Reviewed:
					return ClashReviewStatus.Reviewed;
				case eReviewStatus.OnHold:
					return ClashReviewStatus.OnHold;
			}
			return ClashReviewStatus.Reviewed;
		}

		#region Filter

		/// <summary>
		/// Lazily yields every grid caption of every child, closest grid first for each child, with
		/// duplicates included. A null list yields nothing. Pass the result through
		/// GetSumOfStringsWithoutDuplicates or GetSortedListOfLevels to remove repeats.
		/// </summary>
		public static IEnumerable<string> GetEnumOfAllGridsInChildren(List<ClashBase> Children)
		{
			if (Children != null)
			{
				foreach (var child in Children)
				{
					foreach (var grid in GetEnumsOfAllGridsCaptions(child.ClosestGrid, child.GridsInProximity))
					{
						yield return grid;
					}
				}
			}
		}

		/// <summary>
		/// Each caption is ItemA and ItemB joined by a hyphen; for example, items "A" and "3" give
		/// "A-3". A null closest grid or a null proximity list is simply skipped.
		/// </summary>
		public static IEnumerable<string> GetEnumsOfAllGridsCaptions(SGrid closestGrid, IEnumerable<SGridPair> grids)
		{
			if (closestGrid != null)
			{
				yield return closestGrid.GridPair.ItemA + "-" + closestGrid.GridPair.ItemB;
			}

			if (grids != null)
			{
				foreach (var grid in grids)
				{
					yield return grid.ItemA + "-" + grid.ItemB;
				}
			}
		}


		/// <summary>
		/// Adds each distinct item once, appending to whatever the list already holds. Existing
		/// entries are not compared against the new ones, and the order follows HashSet enumeration
		/// rather than input order.
		/// </summary>
		public static void FillListWithUniqFields<T>(IEnumerable<T> enumeration, List<T> list)
		{
			HashSet<T> set = new HashSet<T>();
			foreach (var item in enumeration)
			{
				set.Add(item);
			}

			list.AddRange(set);
		}

		/// <summary>
		/// Lazy: nothing runs until the result is enumerated. The condition is applied to the
		/// extracted field, not to the source item.
		/// </summary>
		public static IEnumerable<T2> GetEnumerationOfFields<T1, T2>(IEnumerable<T1> enumeration,
		                                                             Func<T1, T2>    fieldGetter,
		                                                             Func<T2, bool>  condition)
		{
			foreach (var item in enumeration)
			{
				var field = fieldGetter.Invoke(item);
				if (condition.Invoke(field))
				{
					yield return field;
				}
			}
		}

		/// <summary>
		/// Joins non-empty captions with ", ", keeping first-seen order and skipping repeats. For
		/// example, "A", "", "B", "A" give "A, B". Empty input gives an empty string.
		/// </summary>
		public static string GetSumOfStringsWithoutDuplicates(IEnumerable<string> captionsEnum)
		{
			HashSet<string> visitedCaptions = new HashSet<string>();
			bool first = true;
			strBuilder.Clear();
			foreach (string caption in captionsEnum)
			{
				if (!string.IsNullOrEmpty(caption) && !visitedCaptions.Contains(caption))
				{
					visitedCaptions.Add(caption);
					if (!first)
					{
						strBuilder.Append(", ");
					}

					strBuilder.Append(caption);
					first = false;
				}
			}

			// Clearing after reading means the shared builder does not keep holding the last
			// result.
			string res = strBuilder.ToString();
			strBuilder.Clear();
			return res;

		}

		/// <summary>
		/// Drops null or empty captions and duplicates, then sorts with the supplied comparer. The
		/// comparer must return a negative, zero or positive value, as a Comparison&lt;string&gt;
		/// does.
		/// </summary>
		public static List<string> GetSortedListOfLevels(IEnumerable<string> captionsEnum,
		                                                 Func<string, string, int> comparer)
		{
			HashSet<string> levels = new HashSet<string>();
			foreach (string caption in captionsEnum)
			{
				if (!string.IsNullOrEmpty(caption))
				{
					levels.Add(caption);
				}
			}

			List<string> sortedlevels = new List<string>(levels);
			sortedlevels.Sort((a, b) => comparer.Invoke(a, b));
			return sortedlevels;
		}

		/// <summary>
		/// Joins every item with ", " without filtering anything out. An empty list gives an empty
		/// string.
		/// </summary>
		public static string JoinListOfStrings(List<string> list)
		{
			strBuilder.Clear();
			bool first = true;
			foreach (var item in list)
			{
				if (!first)
				{
					strBuilder.Append(", ");
				}

				strBuilder.Append(item);
				first = false;
			}

			string res = strBuilder.ToString();
			strBuilder.Clear();
			return res;
		}

		/// <summary>
		/// Formats each pair as ItemA-ItemB, joined by ", ", and keeps duplicates. A null list
		/// gives an empty string.
		/// </summary>
		public static string ConvertGridsListToString(List<SGridPair> grids)
		{
			if (grids == null)
			{
				return string.Empty;
			}

			bool first = true;

			strBuilder.Clear();
			foreach (var pair in grids)
			{
				if (!first)
				{
					strBuilder.Append(", ");
				}

				if (first)
				{
					first = false;
				}

				strBuilder.Append(pair.ItemA + "-" + pair.ItemB);
			}

			string stringResult = strBuilder.ToString();
			strBuilder.Clear();
			return stringResult;
		}

		/// <summary>
		/// Lengths are stored in feet. In metric mode the value is divided by 3.28084 feet per
		/// metre, so 10 feet gives about 3.048. The format keeps up to eight decimals, drops
		/// trailing zeros and uses the current culture.
		/// </summary>
		public static string FeetToString(float feet)
		{
			if (UnitsConverter.IsCurrentUnitsFeets())
			{
				return feet.ToString("0.########");
			}

			return (feet / 3.28084f).ToString("0.########");
		}

		/// <summary>
		/// Puts the current mode's unit caption after a space. The unit choice and the conversion
		/// both read the same setting.
		/// </summary>
		public static string FeetToStringWithUnits(float feet)
		{
			string unitsString;
			if (UnitsConverter.IsCurrentUnitsFeets())
			{
				unitsString = UnitsConverter.FeetCaption;
			}
			else
			{
				unitsString = UnitsConverter.MetersCaption;
			}

			return FeetToString(feet) + " " + unitsString;
		}

		/// <summary>
		/// Inverse of FeetToString: text in the current unit becomes feet, so "3.048" in metric
		/// mode gives about 10. Empty or unparsable text gives 0.
		/// </summary>
		public static float StringToFeet(string strValue)
		{
			float feetValue = ParseFloat(strValue);

			if (UnitsConverter.IsCurrentUnitsFeets())
			{
				return feetValue;
			}

			return feetValue * 3.28084f;
		}

		/// <summary>
		/// Parses with the current culture first. If that fails, both "," and "." are replaced by
		/// the culture's decimal separator and the parse is retried, so "1.5" and "1,5" both give
		/// 1.5. Null, empty or still invalid text returns 0.
		/// </summary>
		public static float ParseFloat(string strValue)
		{
			if (String.IsNullOrEmpty(strValue))
			{
				return 0;
			}

			System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.CurrentCulture;

			System.Globalization.NumberStyles NS = System.Globalization.NumberStyles.Float;

			float res = 0f;
			if (!float.TryParse(strValue, NS, CI, out res))
			{
				string converted          = strValue;
				string currentSeparator   = CI.NumberFormat.NumberDecimalSeparator;
				if (currentSeparator != comaSeparator)
				{
					converted = converted.Replace(comaSeparator, currentSeparator);
				}

				if (currentSeparator != pointSeparator)
				{
					converted = converted.Replace(pointSeparator, currentSeparator);
				}

				// A failed retry leaves res at 0, which is then returned.
				float.TryParse(converted, NS, CI, out res);
			}

			return res;
		}

		/// <summary>
		/// Accepts digits anywhere, and one decimal separator ('.' or ',') only while the text has
		/// none yet. Every other character, including '-', returns '\0', the value a Unity
		/// InputField validation callback uses to reject a character. The separator check looks at
		/// the whole text, not at charIndex.
		/// </summary>
		public static char ValidateInputFieldAsOnlyPositiveNumberField(string text, int charIndex, char addedChar)
		{
			if (addedChar >= '0' && addedChar <= '9')
			{
				return addedChar;
			}

			if (addedChar == '.' || addedChar == ',')
			{
				if (text.IndexOfAny(new char[] { '.', ',' }) == -1)
				{
					return addedChar;
				}
			}

			return '\0';
		}

		/// <summary>
		/// Puts "0" into an empty field and returns true when it does so. A field that already has
		/// text is left alone and false is returned.
		/// </summary>
		public static bool InputFieldSetZeroOnNullValue(InputField field)
		{
			if (string.IsNullOrEmpty(field.text))
			{
				field.text = "0";
				return true;
			}

			return false;
		}

		#endregion

		#region Clash tests

		/// <summary>
		/// Captions for the archive or delete action. IsValid is false only in the default value
		/// returned when there are no tests.
		/// </summary>
		public struct ArchiveCaptionsHolder
		{
			public string ButtonCaption;
			public string WarningCaption;
			public string WarningOkButtonCaption;
			public bool   IsValid;
		}

		/// <summary>
		/// Counts local and server tests and picks one of three caption sets. All local gives the
		/// Delete texts with the local count, and all on the server gives the Archive texts with
		/// the server count. A mix gives a combined Delete/archive button with both counts; for
		/// example, 2 local and 1 server tests format the mixed warning with 2 and 1. Null or empty
		/// input returns an invalid holder.
		/// </summary>
		public static ArchiveCaptionsHolder GetCaptionsForArchiveTests(List<ClashTestDataWrapper> tests)
		{
			if (tests == null || tests.Count == 0)
			{
				return new ArchiveCaptionsHolder();
			}

			bool firstIsLocal = tests[0].Data.IsLocal;
			bool sameType     = true;

			int countLocalTests  = firstIsLocal ? 1 : 0;
			int countRemoteTests = !firstIsLocal ? 1 : 0;

			for (int i = 1; i < tests.Count; i++)
			{
				bool isLocal = tests[i].Data.IsLocal;
				if (isLocal)
				{
					countLocalTests++;
				}
				else
				{
					countRemoteTests++;
				}

				if (isLocal != firstIsLocal)
				{
					sameType = false;
				}
			}

			ArchiveCaptionsHolder resultCaption = new ArchiveCaptionsHolder{ IsValid = true };
			if (!sameType)
			{
				resultCaption.ButtonCaption         = UserText.Delete+ "/" + UserText.ClashTestPanel_ContextMenu_Archive.ToLower();
				resultCaption.WarningCaption        = string.Format(UserText.ClashDetection_ArchiveTests_Warning_MixCaption, countLocalTests, countRemoteTests);
				resultCaption.WarningOkButtonCaption = UserText.Proceed;
			}
			else if (firstIsLocal) //they are all local
			{
				resultCaption.ButtonCaption         = UserText.Delete;
				resultCaption.WarningCaption        = string.Format(UserText.ClashDetection_ArchiveTests_Warning_Delete, countLocalTests);
				resultCaption.WarningOkButtonCaption = UserText.Delete;
			}
			else //they are all on server
			{
				resultCaption.ButtonCaption        = UserText.ClashTestPanel_ContextMenu_Archive;
				resultCaption.WarningCaption        = string.Format(UserText.ClashDetection_ArchiveTests_Warning_Archive, countRemoteTests);
				resultCaption.WarningOkButtonCaption= UserText.ClashTestPanel_ContextMenu_Archive;
			}

			return resultCaption;
		}

		/// <summary>
		/// Checks in a fixed order. A local test gets the new-test text. A locked test is split by
		/// whether the current user holds the lock, and whether on this device. An unlocked server
		/// test gets a text that depends on whether the user may lock it.
		/// </summary>
		public static string GetAccessStateCheckoutPanelCaption(ClashTestDataWrapper clashTest)
		{
			if (clashTest.Data.IsLocal)
			{
				//New clash test
				return UserText.ClashDetection_ResultsPanel_Checkout_NewClashTest;
			}
			else if (clashTest.Data.IsLocked)
			{
				bool locked           = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest, ClashTestsRightsHelper.eLockType.LockedByMe);
				bool lockedOnThisPC = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);

				string userName = MarkersHelperShared.GetUserName(clashTest.Data.LockAuthor);
				if (locked)
				{
					//Locked by this user
					if (lockedOnThisPC)
					{
						//current user check-out test on this PC
						return UserText.ClashDetection_ResultsPanel_Checkout_LockedByUser;
					}

					//Current user checkout test, but on other pc
					return string.Format(UserText.ClashDetection_ResultsPanel_Checkout_LockedByUserOnAnotherDevice,
					                     "<b>",
					                     "</b>");
				}

				//Locked by other user, can't checkout
				return string.Format(UserText.ClashDetection_ResultsPanel_Checkout_LockedByAnotherUser, "<b>" + userName + "</b>");
			}

			if (ClashTestsRightsHelper.CanCurrentUserLockTest(clashTest))
			{
				return UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasRights;
			}

			return UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights;
		}

		#endregion

		#region IssueAutomationHelper

		/// <summary>
		/// True when the grid name starts with a letter, for example "A" but not "12". A null or
		/// empty name gives false.
		/// </summary>
		public static bool IsGridXLine(this GridMem gridLine)
		{
			if (string.IsNullOrEmpty(gridLine.name))
			{
				return false;
			}

			return char.IsLetter(gridLine.name[0]);
		}

		#endregion

		#region Surface content

		/// <summary>
		/// forCommonAlgorithm true picks the common surface texts, and false picks the advanced
		/// clashing-type texts. Unknown values log an error and return the literal "None".
		/// </summary>
		public static string GetLocalizedCaption(this SurfaceType type, bool forCommonAlgorithm = true)
		{
			switch (type)
			{
				case SurfaceType.TopToTop:
				{
					return forCommonAlgorithm? UserText.ClashDetection_Surface_TopToTop: 
						StringExtensions.LocalizeString("ClashingType.Advanced.TopToTop");
				}
				case SurfaceType.TopToBottom:
				{
					return forCommonAlgorithm? UserText.ClashDetection_Surface_TopToBottom: 
						StringExtensions.LocalizeString("ClashingType.Advanced.TopToBottom");
				}
				case SurfaceType.BottomToBottom:
				{
					return forCommonAlgorithm ? UserText.ClashDetection_Surface_BottomToBottom :
						StringExtensions.LocalizeString("ClashingType.Advanced.BottomToBottom");
				}
				case SurfaceType.BottomToTop:
				{
					return forCommonAlgorithm ? UserText.ClashDetection_Surface_BottomToTop :
						StringExtensions.LocalizeString("ClashingType.Advanced.BottomToTop");
				}
				default:
				{
					Debug.LogError($"Unhandled option {type}");
					return "None";
				}
			}
		}

		#endregion
	}
}
