/*
 * Helpers and small nested types for the clash test manager: progress reporting that is mirrored
 * to a loading screen, containers for history and revert results, and version checks on clash
 * tests. A test's stored revision version is compared with the version supported for its category.
 * That category comes from the numeric test type in the test's customization rule. Tests above the
 * supported version count as incorrect and are named in checkout error text. Tests below it are
 * grouped by supported version for low-version warnings. The message builders join entries with
 * blank lines and count them through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using aux;
using fts;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.Pool;
using ClashDetection.ClashTestRevision;
using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.ClashTestRevision;

namespace ClashDetection
{
	public partial class ClashTestsManager : IClashTestsManager
	{
		private class ProgressWithMessage : SimpleProgress
		{
			private readonly LoadingScreen screen;
			private string message;

			/// <summary>
			/// A message or progress value reported here is also shown on the loading screen given.
			/// </summary>
			public string Message
			{
				get => message;
				set
				{
					// The backing field is set even without a screen, so the getter still returns
					// the last message.
					message = value;
					if (screen != null)
						screen.Message = value;
				}
			}

			public ProgressWithMessage(float coeff)
				: base(coeff)
			{
			}

			public ProgressWithMessage(CancellationToken token, LoadingScreen screen)
				: base(1)
			{
				this.screen = screen;
			}

			/// <summary>
			/// This hides the base Report rather than overriding it, so only calls made through a
			/// ProgressWithMessage reference update the screen.
			/// </summary>
			public new void Report(float value)
			{
				// The screen gets the base class's resulting Value, not the raw argument, so any
				// scaling the base applies carries over.
				base.Report(value);
				if (screen != null)
					screen.Progress = Value;
			}
		}

		private struct ChangeClashTestListener
		{
			public Guid ClashTestGUID;

			public bool ListenAll;

			public Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> Listener;

			public ChangeClashTestListener(Guid guid, bool listenAll, Action<TestPanel.ClashTestDataWrapper, eClashTestChangedField, eChangeFieldSource> listener)
			{
				ClashTestGUID = guid;
				ListenAll = listenAll;
				Listener = listener;
			}
		}

		public struct HistoryDataContainer
		{
			public amazon.lib.ResultInfo ResultInfo;

			public List<RevisionData> ListOfRevisions;

			public bool ShowLoadMore;

			public string LastTimeStamp;

			/// <summary>
			/// Only ResultInfo is filled, so ListOfRevisions stays null and ShowLoadMore stays
			/// false.
			/// </summary>
			public static HistoryDataContainer From(Exception e)
			{
				return new HistoryDataContainer
				{
					ResultInfo = amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(e)
				};
			}
		}

		public struct RevertRevisionsData
		{
			public amazon.lib.ResultInfo ArchiveResult;

			public amazon.lib.ResultInfo RevertResult;

			public List<TestPanel.ClashTestDataWrapper> RevertedNotRemovedClashTests;

			/// <summary>
			/// An archive failure takes precedence over a revert failure; if both succeeded the
			/// text is that of ResultInfo.Ok.
			/// </summary>
			public override string ToString()
			{
				if (!ArchiveResult.IsOk)
				{
					return $"{ArchiveResult}";
				}
				if (!RevertResult.IsOk)
				{
					return $"{RevertResult}";
				}
				return $"{amazon.lib.ResultInfo.Ok}";
			}
		}

		private struct CDVersionInfo
		{
			public string LatestUnsupportedVersion;

			public string EarliestSupportedVersion;

			public string FormatVersion;

			public CDVersionInfo(string latestUnsupportedVersion, string earliestSupportedVersion, string formatVersion)
			{
				LatestUnsupportedVersion = latestUnsupportedVersion;
				EarliestSupportedVersion = earliestSupportedVersion;
				FormatVersion = formatVersion;
			}
		}

		private async Task<bool> CheckForTemporalMove()
		{
			SceneBuilder instance = SceneBuilder.Instance;
			if (instance == null)
			{
				Debug.LogError("Can't get scene builder");
				return false;
			}
			// The confirmation popup appears only while the scene builder reports a visible test
			// fit; otherwise the method returns true at once.
			if (instance.IsVisibleTestFit)
			{
				vim.AppOp.InterruptionViewParams arg = new vim.AppOp.InterruptionViewParams
				{
					iconType = vim.AppOp.IconTypeEnum.Warning,
					DecisionTitle1 = UserText.Proceed,
					DecisionHotkey1 = vim.AppOp.KeyCodeEnum.Return,
					DecisionTitle2 = UserText.Cancel,
					DecisionHotkey2 = vim.AppOp.KeyCodeEnum.Escape
				};
				// The popup is shown with the DontShow remember-choice option.
				IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams rememberChoiceParams = IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams.DontShow;
				(@async.UserDecisionEnum, bool) tuple = await MessageBoxPopup.Instance.ShowMessageAsync("ClashDetection.TemporalMoveWillBeCanceled".LocalizeString(), arg, rememberChoiceParams, null);
				@async.UserDecisionEnum item = tuple.Item1;
				// Any decision other than the enum's zero value returns false to the caller.
				if (item != 0)
				{
					return false;
				}
			}
			return true;
		}

		private static int GetClashTestVersion(IClashesTest clashTest)
		{
			// A null test or a null revision counts as version 0.
			return clashTest?.Revision?.Version ?? 0;
		}

		private TestTypeEnum? GetClashTestType(IClashesTest clashTest)
		{
			// -1 stands for a missing revision or customization and yields null; a number that
			// TryFromInt cannot convert also yields null.
			int num = clashTest.Revision?.Customization?.Rule.TestType ?? (-1);
			if (num == -1)
			{
				return null;
			}
			TestTypeEnum tryResult = default(TestTypeEnum);
			if (EnumUtil.TryFromInt(num, default(TestTypeEnum), out tryResult))
			{
				return tryResult;
			}
			return null;
		}

		public static bool IsClashTestVersionCorrect(TestPanel.ClashTestDataWrapper clashTest)
		{
			if (clashTest == null)
			{
				return false;
			}
			return IsClashTestVersionCorrect(clashTest.Data);
		}

		public static bool IsClashTestVersionCorrect(IClashesTest clashTest)
		{
			// Without a customization the test is never treated as correct.
			if (clashTest?.Revision?.Customization == null)
			{
				return false;
			}
			// For example, a stored version 3 against a supported version 2 fails, while an equal
			// or lower version passes.
			return GetClashTestVersion(clashTest) <= GetSupportedClashTestVersion(clashTest);
		}

		public static string GetCantCheckoutErrorMessage(List<IClashesTest> clashTests, amazon.lib.ResultInfo result)
		{
			string getResultAsString()
			{
				// For result code -13 the reason text is built from the version checks below
				// instead of the result's UserInfo.
				if ((int)result.res == -13)
				{
					return getWrongVersionCaption();
				}
				return result.UserInfo;
			}
			string getWrongVersionCaption()
			{
				// The text chosen depends on the count: one test gets the single caption,
				// all-incorrect gets the plain caption, and a mix lists the names of only the
				// incorrect tests.
				if (clashTests.Count == 1)
				{
					return UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Short.Single");
				}
				if (clashTests.All((IClashesTest c) => !IsClashTestVersionCorrect(c)))
				{
					return UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Short");
				}
				string localizedString = UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Short.NotAll");
				string caption = ListUtil.GetGenericShortCaptionForList((from c in clashTests.Where((IClashesTest c) => !IsClashTestVersionCorrect(c))
					select c.Name).ToList(), 2);
				return string.Format(localizedString, caption);
			}
			// The outer message names the test when there is one, and otherwise gives the count.
			if (clashTests.Count == 1)
			{
				return string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, getResultAsString());
			}
			return string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, getResultAsString());
		}

		public static bool HasTestLocalChanges(IClashesTest clashTest)
		{
			return clashTest.IsChanged;
		}

		public static TestTypeCategoryEnum GetCategory(IClashesTest clashTest)
		{
			if (clashTest == null || clashTest.Revision == null)
			{
				return TestTypeCategoryEnum.Unknown;
			}
			// A missing customization falls through as -1, which reaches TryFromInt and gives
			// Unknown if it does not convert.
			int num = clashTest.Revision?.Customization?.Rule.TestType ?? (-1);
			TestTypeEnum tryResult = default(TestTypeEnum);
			if (!EnumUtil.TryFromInt(num, default(TestTypeEnum), out tryResult))
			{
				return TestTypeCategoryEnum.Unknown;
			}
			return GetCategory(tryResult);
		}

		public static TestTypeCategoryEnum GetCategory(TestTypeEnum type)
		{
			return ClashesAPI.GetCategory(type);
		}

		public static int GetSupportedClashTestVersion(IClashesTest clashTest)
		{
			// Unknown categories are also passed to VersionByCategory, so the result for an
			// unreadable test depends on that mapping.
			return ClashesAPI.VersionByCategory(GetCategory(clashTest));
		}

		internal static ClashTestCustomization CreateEmptyCustomization()
		{
			// Both search-set lists start empty.
			return new ClashTestCustomization(new List<vim.MarkerSearchSet>(), new List<vim.MarkerSearchSet>());
		}

		/// <summary>
		/// The result is lowercase, unlike bool.ToString, which gives "True" or "False".
		/// </summary>
		internal static string BoolToString(bool value)
		{
			if (!value)
			{
				return "false";
			}
			return "true";
		}

		private static void AppendBlockError(string errorText, StringBuilder blockMessage, ref bool block, ref int errorsCount)
		{
			// The separator goes before every entry except the first, and the flag is set on each
			// call.
			if (errorsCount != 0)
			{
				blockMessage.Append("\n\n");
			}
			errorsCount++;
			block = true;
			blockMessage.Append(errorText);
		}

		private static void AppendWarning(string errorText, StringBuilder warnMessage, ref bool warn, ref int warningsCount)
		{
			if (warningsCount != 0)
			{
				warnMessage.Append("\n\n");
			}
			warningsCount++;
			warn = true;
			warnMessage.Append(errorText);
		}

		private static void AppendResultLine(string newLine, StringBuilder resultMessage)
		{
			// Unlike the two methods above, this decides on a separator from the builder's length
			// rather than from a counter.
			if (resultMessage.Length != 0)
			{
				resultMessage.Append("\n\n");
			}
			resultMessage.Append(newLine);
		}

		internal static async Task<amazon.lib.ResultInfo> RegroupTestAsync(IClashesTest test, CancellationToken token)
		{
			// Only the ResultInfo element of the tuple from api.RegroupAsync is returned.
			return (await api.RegroupAsync(token, null)).Item1;
		}

		/// <summary>
		/// Only tests below their supported version are collected, keyed by that version. For
		/// example, a test at version 1 whose category supports 2 adds its name to dict[2]. The
		/// lists come from CollectionPool, and this method never releases them.
		/// </summary>
		private static void CollectOutdatedTestNames(Dictionary<int, List<string>> dict, IEnumerable<IClashesTest> clashTests)
		{
			foreach (IClashesTest clashTest in clashTests)
			{
				int clashTestVersion = GetClashTestVersion(clashTest);
				int supportedClashTestVersion = GetSupportedClashTestVersion(clashTest);
				if (clashTestVersion >= supportedClashTestVersion)
				{
					continue;
				}
				if (!dict.ContainsKey(supportedClashTestVersion))
				{
					dict[supportedClashTestVersion] = CollectionPool<List<string>, string>.Get();
				}
				List<string> list = dict[supportedClashTestVersion];
				list.Add(clashTest.Name);
			}
		}

		/// <summary>
		/// One test gives its name and the version. Several give the first name, the number of
		/// others and the version, so three tests pass tests[0] and 2. An empty list throws on
		/// tests[0].
		/// </summary>
		internal static string GetLowVersionWarningCaption(List<string> tests, string earliestSupVersion)
		{
			if (tests.Count == 1)
			{
				return "ClashDetection.LowVersionWarning.OneTestCaption".LocalizeString().FormatString(tests[0], earliestSupVersion);
			}
			return "ClashDetection.LowVersionWarning.MultipleTestCaption".LocalizeString().FormatString(tests[0], tests.Count - 1, earliestSupVersion);
		}
	}
}
