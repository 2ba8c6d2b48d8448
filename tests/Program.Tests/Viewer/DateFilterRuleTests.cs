// The viewer's date filter (044 ui6): the "within the last N days" row takes the day count typed
// into it and gives the rule running from N days ago to the end of today; the custom rule's type dropdown
// stops following the language once destroyed.
extern alias viewer;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using BaseRuleView = viewer::ui6.Date.Filter.BaseRuleView;
using BaseDaysInputRuleView = viewer::ui6.Date.Filter.BaseDaysInputRuleView;
using ToggleButton6 = viewer::ui6.ToggleButton6;
using WithinLastNDaysRule = viewer::Date.Filter.WithinLastNDaysRule;
using WithinLastNDaysRuleView = viewer::ui6.Date.Filter.WithinLastNDaysRuleView;
using CustomRuleTypeDropdown = viewer::ui6.Date.Filter.CustomRuleTypeDropdown;

namespace Program.Tests.Viewer
{
    public class DateFilterRuleTests
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static WithinLastNDaysRuleView NewRow(out InputField input)
        {
            var toggle = new GameObject("toggle").AddComponent<ToggleButton6>();
            typeof(ToggleButton6).GetField("button", Private).SetValue(toggle, toggle.gameObject.AddComponent<Button>());
            // serialized fields are in place before Awake, as a loaded prefab has them
            var go = new GameObject("within last N days");
            go.SetActive(false);
            var row = go.AddComponent<WithinLastNDaysRuleView>();
            input = new GameObject("input").AddComponent<InputField>();
            typeof(BaseRuleView).GetField("toggleButton", Private).SetValue(row, toggle);
            typeof(BaseDaysInputRuleView).GetField("input", Private).SetValue(row, input);
            go.SetActive(true);
            return row;
        }

        [Fact]
        public void Typing_a_day_count_gives_the_rule_from_that_many_days_ago()
        {
            var row = NewRow(out var input);
            var asked = false;
            row.OnShouldBecomeSelected += () => asked = true;

            input.Append("12");

            var rule = Assert.IsType<WithinLastNDaysRule>(row.TryGetRule());
            Assert.True(asked);
            Assert.Equal(12, rule.DaysOffset);
            Assert.Equal(DateTime.Today.AddDays(-12), rule.From.Value.DateForMatching);
        }

        [Fact]
        public void Only_three_digits_are_taken_and_cleared_text_gives_no_rule()
        {
            var row = NewRow(out var input);

            input.Append("4x5-67");
            Assert.Equal("456", input.text);
            Assert.Equal(456, ((WithinLastNDaysRule)row.TryGetRule()).DaysOffset);

            input.text = "";
            Assert.False(row.HasValidData);
            Assert.Null(row.TryGetRule());
        }

        [Fact]
        public void A_destroyed_rule_type_dropdown_no_longer_follows_the_language()
        {
            // the elements are in place before Awake, as a loaded prefab has them
            var go = new GameObject("rule type dropdown");
            go.SetActive(false);
            var dropdown = go.AddComponent<CustomRuleTypeDropdown>();
            typeof(CustomRuleTypeDropdown).GetField("elements", Private).SetValue(dropdown, new System.Collections.Generic.List<CustomRuleTypeDropdown.Data>());
            go.SetActive(true);
            Delegate[] Listeners() => ((Action)typeof(viewer::Localization.LocalizationImpl).GetField("OnLanguageWasChanged", Private)
                .GetValue(viewer::Localization.LocalizationImpl.Instance))?.GetInvocationList() ?? new Delegate[0];
            Assert.Contains(Listeners(), d => ReferenceEquals(d.Target, dropdown));

            UnityEngine.Object.Destroy(go);
            Assert.DoesNotContain(Listeners(), d => ReferenceEquals(d.Target, dropdown));
        }
    }
}
