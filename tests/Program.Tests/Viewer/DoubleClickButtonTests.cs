// The viewer's viewpoint catalog (044): a folder row's click area tells one click (select) from two
// (expand) by the pointer's click count, and reports every click it gets so the row can focus its list.
extern alias viewer;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using DoubleClickButton = viewer::DoubleClickButton;

namespace Program.Tests.Viewer
{
    public class DoubleClickButtonTests
    {
        [Fact]
        public void One_click_selects_two_expand_and_every_click_is_reported()
        {
            var area = new GameObject("folder row").AddComponent<DoubleClickButton>();
            var heard = new List<string>();
            area.onClick.AddListener(() => heard.Add("click"));
            area.onDoubleClick.AddListener(() => heard.Add("double"));
            area.OnPointerClickWasOccurred += e => heard.Add("any " + e.button);

            area.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left, clickCount = 1 });
            area.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left, clickCount = 2 });
            area.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Right, clickCount = 1 });

            Assert.Equal(new[] { "any Left", "click", "any Left", "double", "any Right" }, heard);
        }

        [Fact]
        public void A_click_the_caller_raises_through_its_own_delegate_reaches_the_helper()
        {
            var helper = new viewer::ui6.DoubleClickHelper();
            var heard = new List<string>();
            helper.OnClick += () => heard.Add("click");
            helper.OnDoubleClick += () => heard.Add("double");
            System.Action clicked = null;
            helper.Refresh(h => clicked += h, h => clicked -= h);

            clicked?.Invoke();

            Assert.Single(heard);
            helper.Clear();
            Assert.Null(clicked);
        }
    }
}
