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
    }
}
