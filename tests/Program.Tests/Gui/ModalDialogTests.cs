using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using Xunit;

namespace Program.Tests.Gui
{
    /// <summary>
    /// The shared modal dialog's result. The dialog is shown modally (stubs/PresentationFrameworkOnMono runs the
    /// thread's dispatcher until it closes); its buttons run ProceedCommand/CancelCommand, queued here on that dispatcher
    /// as a click would be.
    /// </summary>
    public class ModalDialogTests
    {
        public ModalDialogTests()
        {
            if (Application.Current == null)
                new Application();
            // the named styles the dialogs look up, which the applications merge from 010's Themes/Styles.xaml
            Application.Current.Resources["WindowStyle"] = new Style(typeof(System.Windows.Window));
            Application.Current.Resources["ModalDialogStyle"] = new Style(typeof(System.Windows.Window));
        }

        /// <summary>Runs the action on the dialog this thread shows next, once it is open.</summary>
        private static void WhenShown(Action<ModalDialog> action) =>
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                action(Application.Current.Windows.OfType<ModalDialog>()
                    .Last(d => d.IsVisible && d.Dispatcher == Dispatcher.CurrentDispatcher))));

        [Fact]
        public void DiscardChangesRequestFollowsTheButtonPressed()
        {
            var editor = new TaskDetailsViewModel { ViewMode = DetailsMode.Modify };
            var askedWhileOpen = false;

            WhenShown(d => { askedWhileOpen = editor.DiscardChangesRequested; d.ProceedCommand.Execute(null); });
            Assert.True(editor.RequestToDiscardChanges());
            Assert.True(askedWhileOpen);
            Assert.False(editor.DiscardChangesRequested);

            WhenShown(d => d.CancelCommand.Execute(null));
            Assert.False(editor.RequestToDiscardChanges());
        }

        [Fact]
        public void ChangesAreKeptWhenTheDialogIsClosedWithoutAButtonOrNotAskedInViewMode()
        {
            var editor = new TaskDetailsViewModel { ViewMode = DetailsMode.Modify };

            WhenShown(d => d.Close());
            Assert.False(editor.RequestToDiscardChanges());

            Assert.True(new TaskDetailsViewModel { ViewMode = DetailsMode.View }.RequestToDiscardChanges());
        }

        [Fact]
        public void KeepingDialogRunsTheCommandButStaysOpenWithoutResult()
        {
            var runs = 0;
            var dialog = new ModalDialog(new Command(_ => runs++)) { KeepingDialog = true, InnerContent = "<bold>Sure?</bold> now" };
            var openAfterProceed = false;

            WhenShown(d => { d.ProceedCommand.Execute(null); openAfterProceed = d.IsVisible; d.Close(); });

            Assert.Null(dialog.ShowDialog());
            Assert.Equal(1, runs);
            Assert.True(openAfterProceed);
            Assert.Equal("Sure? now", ((TextBlock)dialog.InnerContent).Text);
        }

        [Fact]
        public void AComparisonBeforeATagIsShownAsText()
        {
            var dialog = new ModalDialog(null) { InnerContent = "Files > 2 GB are skipped. <bold>Continue?</bold>" };

            Assert.Equal("Files > 2 GB are skipped. Continue?", ((TextBlock)dialog.InnerContent).Text);
        }

        [Fact]
        public void MessageDialogsReturnTrueOnlyForTheirButton()
        {
            WhenShown(d => d.ProceedCommand.Execute(null));
            Assert.True(ModalDialog.ShowWarning("Disk", "almost full"));

            WhenShown(d => d.Close());
            Assert.False(ModalDialog.ShowError("Export failed"));
        }
    }
}
