using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using vim.AppOp;
using Window = System.Windows.Window;
using SharedGui.CustomControls;
using SharedGui.Helpers;

namespace SharedGui.Extensions
{
    public static class CustomWindowExtensions
    {
        /// <summary>
        /// Shows the dialog modally, flagging its owner as showing a dialog for the whole time it
        /// is open, and returns the ShowDialog result.
        /// withBlur blurs the owner while the dialog is open, animate fades the dialog in, and
        /// setMessageBoxResult returns a ModalDialog's own Result (null when closed by the title bar).
        /// </summary>
        public static bool? ShowDialogWithOverlay(this Window dialog, bool showInTaskbar = false, bool forceActivate = true,
            bool withBlur = false, bool animate = false, bool setMessageBoxResult = false)
        {
            dialog.ShowInTaskbar = showInTaskbar;

            if (dialog.Owner != null)
            {
                DialogManager.SetIsDialogShown(dialog.Owner, true);
                if (withBlur)
                    dialog.Owner.Effect = new System.Windows.Media.Effects.BlurEffect();
            }
            if (animate)
                dialog.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));

            if (forceActivate)
            {
                dialog.Topmost = true;

                // Topmost is cleared again after half a second on the UI context, so the dialog
                // comes to the front once without staying above other windows.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(0.5));
                    await AsyncUtil.SynchronizationContextUI;

                    dialog.Activate();
                    dialog.Topmost = false;
                });
            }

            // Show the dialog and wait for it to close
            bool? result;

            // ModalDialog gets its own branch so its ShowDialog is the one called.
            result = dialog switch
                     {
                         ModalDialog uiwindow => uiwindow.ShowDialog(),
                         not null             => dialog.ShowDialog(),
                         _                    => throw new InvalidOperationException($"Unmatched value: {dialog}")
                     };

            // The owner flag is cleared only after the dialog closes, because ShowDialog blocks
            // until then.
            if (dialog.Owner != null)
            {
                DialogManager.SetIsDialogShown(dialog.Owner, false);
                if (withBlur)
                    dialog.Owner.Effect = null;
            }
            return setMessageBoxResult && dialog is ModalDialog modalDialog ? modalDialog.Result : result;
        }
    }
}
