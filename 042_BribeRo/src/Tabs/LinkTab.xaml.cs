/*
 * Drives a tab that shows where an exported model will link: it fills a project name, a preview
 * image, a positioning combo box and mode-specific labels, then reports the user's choice once
 * through a callback. Show stores the callback, fills the controls and picks which blocks are
 * visible from the mode. The OK, change-link and change-scene buttons and the window close all end
 * in ClearAndInvokeAnswer. The stored callback is the shared state: while it is set the tab is
 * waiting for an answer, and it is cleared before it is invoked, so only the first of these events
 * reaches the caller.
 */
using System;
using System.Windows;
using DorviLin;
using BribeRo.Positioning;
using SharedGui.Scheduler.Helpers;
using Converters = Scheduler.Library.Converters;

namespace BribeRo.Tabs
{
    //============================================================================
    /// <summary>
    /// Логика взаимодействия для LinkTab.xaml
    /// </summary>
    public partial class LinkTab
    {
        //--------------------------------------------------------
        public LinkTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reply sent when the tab ends: changeLink is true only from the link change button,
        /// changeScene only from the scene change button, and the index is the combo box position
        /// at that moment, or 0 for a link change.
        /// </summary>
        public delegate void AnswerDelegate(bool changeLink, bool changeScene, int selectedPositioningTypeIndex);

        //--------------------------------------------------------
        public enum Mode
        {
            None,
            UseThisModelsCoordinates,
            AlignWithExistingModel,
            LinkedScene
        }

        /// <summary>
        /// Maps the three positioning-tab modes onto the same-named values here; LinkedScene has no
        /// source counterpart, so it is never returned, and any other input value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static Mode ConvertMode(ModelPositioningTab.Mode mode)
        {
            switch (mode)
            {
                case ModelPositioningTab.Mode.None:
                    return Mode.None;
                case ModelPositioningTab.Mode.AlignWithExistingModel:
                    return Mode.AlignWithExistingModel;
                case ModelPositioningTab.Mode.UseThisModelsCoordinates:
                    return Mode.UseThisModelsCoordinates;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), "Can't convert " + mode + " to LinkTab.Mode");
            }
        }

        /// <summary>
        /// Inputs for Show: appCad supplies the host app type, exportTo becomes the project name,
        /// positioningType selects the first combo entry, bitmapImage is an optional preview, and
        /// sceneFileName and showSceneChangeButton are used only by the modes that show them.
        /// </summary>
        public struct ShowArgs
        {
            public AppCadMirrorClient appCad;
            public string exportTo;
            public vim.PositioningType positioningType;
            public System.Windows.Media.Imaging.BitmapImage bitmapImage;
            public Mode mode;
            public string sceneFileName;
            public bool showSceneChangeButton;
        }

        //--------------------------------------------------------
        public void Show(ShowArgs args, AnswerDelegate answer)
        {
            // Stored first because SetPreview, called further down, does nothing while no callback
            // is pending.
            this.answer = answer;

            var hostAppId = Converters.HostAppId(args.appCad.config.type);

            ProjectName.Text = args.exportTo;
            // Placeholder preview stays visible until an actual bitmap arrives through SetPreview.
            LinkPreviewDef.Visibility = Visibility.Visible;
            LinkPreview.Visibility = Visibility.Collapsed;

            // Waits on the async lookup through Result, so the combo box is filled before its
            // items are counted in the UseThisModelsCoordinates branch.
            var positioningComboBoxItems =
                PositioningHelper.GetPositioningComboBoxItemsAsync(hostAppId, null).Result;
            PositioningComboBox.ItemsSource = positioningComboBoxItems;
            // Preselects the entry that the helper resolves for the incoming positioning type.
            PositioningComboBox.SelectedIndex = PositioningHelper.GetPositioningComboBoxItemIndex(
                positioningComboBoxItems,
                args.positioningType);

            if (args.bitmapImage != null)
            {
                SetPreview(args.bitmapImage);
            }

            switch (args.mode)
            {
                // Linked scene shows the scene file name under a linked-scene label, with no
                // coordinate text, no scene change button and no positioning choice.
                case Mode.LinkedScene:
                    LinkedSceneBlock.Visibility =
                        vim.HostApp.IsPluginSupportSwitchbackLink(hostAppId) ? Visibility.Visible : Visibility.Collapsed;
                    LinkTypeLabel.Visibility = Visibility.Visible;
                    LinkedSceneNameTextBlock.Visibility = Visibility.Visible;
                    ModelCoordinatesTypeTextBlock.Visibility = Visibility.Collapsed;
                    SceneChangeButton.Visibility = Visibility.Collapsed;
                    PositioningBlock.Visibility = Visibility.Collapsed;

                    LinkTypeLabel.Content = PellaTia.Resources.LinkedScene + ":";
                    LinkedSceneNameTextBlock.Text = args.sceneFileName;
                    break;
                case Mode.AlignWithExistingModel:
                    LinkedSceneBlock.Visibility =
                        vim.HostApp.IsPluginSupportSwitchbackLink(hostAppId) ? Visibility.Visible : Visibility.Collapsed;
                    LinkedSceneBlock.Visibility = Visibility.Visible;
                    LinkTypeLabel.Visibility = Visibility.Visible;
                    ModelCoordinatesTypeTextBlock.Visibility = Visibility.Visible;
                    LinkedSceneNameTextBlock.Visibility = Visibility.Visible;
                    SceneChangeButton.Visibility = args.showSceneChangeButton ? Visibility.Visible : Visibility.Collapsed;
                    PositioningBlock.Visibility = Visibility.Collapsed;

                    LinkTypeLabel.Content = PellaTia.Resources.Coordinates + ":";
                    ModelCoordinatesTypeTextBlock.Text = PellaTia.Resources.AlignWithExistingModel;
                    LinkedSceneNameTextBlock.Text = args.sceneFileName;
                    break;
                // Positioning choice is offered only in this mode, and only when the host plugin
                // supports positioning and there are at least two entries to choose from; with one
                // entry or none the block stays collapsed.
                case Mode.UseThisModelsCoordinates:
                    LinkedSceneBlock.Visibility =
                        vim.HostApp.IsPluginSupportSwitchbackLink(hostAppId) ? Visibility.Visible : Visibility.Collapsed;
                    LinkedSceneBlock.Visibility = Visibility.Visible;
                    LinkTypeLabel.Visibility = Visibility.Visible;
                    ModelCoordinatesTypeTextBlock.Visibility = Visibility.Visible;
                    LinkedSceneNameTextBlock.Visibility = Visibility.Collapsed;
                    SceneChangeButton.Visibility = args.showSceneChangeButton ? Visibility.Visible : Visibility.Collapsed;
                    PositioningBlock.Visibility = vim.HostApp.IsPluginSupportPositioning(hostAppId) && PositioningComboBox.Items != null && PositioningComboBox.Items.Count > 1 ?
                        Visibility.Visible : Visibility.Collapsed;

                    LinkTypeLabel.Content = PellaTia.Resources.Coordinates + ":";
                    ModelCoordinatesTypeTextBlock.Text = PellaTia.Resources.UseThisModelsCoordinates;
                    break;
                // Only the two outer blocks are collapsed; the inner labels and the button keep
                // whatever visibility they already had.
                case Mode.None:
                    LinkedSceneBlock.Visibility = Visibility.Collapsed;
                    PositioningBlock.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        //--------------------------------------------------------
        public void SetPreview(System.Windows.Media.Imaging.BitmapImage bitmapImage)
        {
            // Ignored when no answer is pending, so a preview that arrives after the tab has
            // answered changes nothing; otherwise it replaces the placeholder image.
            if (answer != null)
            {
                LinkPreview.Source = bitmapImage;
                LinkPreviewDef.Visibility = Visibility.Collapsed;
                LinkPreview.Visibility = Visibility.Visible;
            }
        }

        //--------------------------------------------------------
        internal void OnWindowClosed()
        {
            // Closing the window answers like OK; if an answer was already given, the callback is
            // null and nothing happens.
            ClearAndInvokeAnswer(false, false, PositioningComboBox.SelectedIndex);
        }

        //--------------------------------------------------------
        private void LinkChangeButton_OnClick(object sender, EventArgs e)
        {
            // Asks the caller to change the link; the positioning index is sent as 0 rather than
            // read from the combo box.
            ClearAndInvokeAnswer(true, false, 0);
        }

        //--------------------------------------------------------
        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearAndInvokeAnswer(false, false, PositioningComboBox.SelectedIndex);
        }

        //--------------------------------------------------------
        private void SceneChangeButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearAndInvokeAnswer(false, true, PositioningComboBox.SelectedIndex);
        }

        //--------------------------------------------------------
        private void ClearAndInvokeAnswer(bool changeLink, bool changeScene, int selectedPositioningTypeIndex)
        {
            if (answer != null)
            {
                // Copying and clearing the field before the call means a second click, a close, or
                // an event raised from inside the callback finds it null and does not answer
                // again.
                var del = answer;
                answer = null;
                del(changeLink, changeScene, selectedPositioningTypeIndex);
            }
        }

        /// <summary>
        /// Non-null only between Show and the first answer; SetPreview and ClearAndInvokeAnswer
        /// test it to tell whether the tab is still waiting.
        /// </summary>
        internal AnswerDelegate answer = null;
    }
}
