// The started viewer's top toolbar (SuperTopToolbar) initializes its project menus: their combo boxes'
// expand buttons are the ToggleButtons the scene holds, so the edit and help menus' items get their click handlers.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;
using Element = viewer::ui.common.Element;
using ScreensEnum = viewer::application.logic.ScreensEnum;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class TopToolbarMenusTests
    {
        readonly StartedViewer viewer;
        public TopToolbarMenusTests(StartedViewer viewer) => this.viewer = viewer;

        static object Get(object owner, string field) => owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        [Fact]
        public void An_edit_menu_item_and_a_help_menu_item_act_on_a_click()
        {
            viewer.Frames(1);
            var bar = UnityEngine.Object.FindObjectOfType<viewer::SuperTopToolbar>();
            // the screen the edit menu's "project properties" asks for (refused, so the app stays where it was), and the
            // page the help menu's "help" opens in the browser
            var asked = new List<ScreensEnum>();
            var opened = new List<string>();
            Func<ScreensEnum, ScreensEnum, bool> refuse = (from, to) => { asked.Add(to); return false; };
            Application.LogCallback log = (message, stack, type) => { if (message.StartsWith("OpenURL ")) opened.Add(message); };
            var features = viewer::application.logic.FeaturesController.Instance;
            features.ChangeValidators += refuse;
            Application.logMessageReceived += log;
            try
            {
                ((Element)Get(Get(bar, "editProjectMenuController"), "projectPropertiesElement")).FireOnClick();
                ((Element)Get(Get(bar, "helpMenuController"), "Help")).FireOnClick();
            }
            finally
            {
                features.ChangeValidators -= refuse;
                Application.logMessageReceived -= log;
            }
            Assert.Equal(ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN, Assert.Single(asked));
            Assert.Equal(new[] { "OpenURL https://help.docs.example" }, opened);
        }
    }
}
