/*
 * Shows an info message box saying no sheets are in 3D proximity. It offers an OK button and a
 * button that starts choosing a sheet from the gallery. The message-box strategy wraps the shared
 * IMessageBoxPopup instance, and the gallery button's Action callback hands off to the
 * gallery-selection strategy.
 */
using aux;

using Styles;

namespace SceneScreen5.UI
{
    public class ShowNoNearbySheetDialogStrategy
    {
        private readonly ShowMessageBoxStrategy showMessageBoxStrategy;
        private readonly Split.SelectSheetFromGalleryStrategy selectSheetFromGalleryStrategy;

        public ShowNoNearbySheetDialogStrategy()
        {
            showMessageBoxStrategy = new ShowMessageBoxStrategy(SingletonShared<IMessageBoxPopup>.Instance);
            selectSheetFromGalleryStrategy = new Split.SelectSheetFromGalleryStrategy();
        }

        public async void ShowDialog()
        {
            var context = new MessageBoxContext
            {
                HeaderContext = new MessageBoxHeader(eMessageBoxHeaderType.Info),
                Button1 = new MessageBoxButton("Dialog.NoSheetsIn3Dproximity.ChooseFromGallery.Button".LocalizeString(), Action),
                Button2 = new MessageBoxButton(UserText.OK)
            };

            await showMessageBoxStrategy.ShowDialog(UserText.NoSheetsIn3Dproximity, context);
        }

        /// <summary>
        /// Runs as the gallery button's callback; being async void, the caller gets no task to
        /// await for the selection.
        /// </summary>
        private async void Action()
        {
            await selectSheetFromGalleryStrategy.SelectSheet();
        }
    }
}
