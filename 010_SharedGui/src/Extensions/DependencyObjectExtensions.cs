/*
 * Searches the WPF visual tree by type in both directions and shows an element's help text in a
 * modal dialog. The child searches go depth first and visit each match before its descendants, so
 * FindVisualChild returns the first item of the same order that FindVisualChildren yields lazily.
 * ShowHelpDialog reads the text and level that CommonControlHelper holds for the element. It
 * builds a ModalDialog only for non-empty Info or Warning text and blocks in
 * ShowDialogWithOverlay. ShowHelpDialogAsync first moves onto the UI context, because WPF windows
 * are created and shown on the UI thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Window = System.Windows.Window;
using System.Windows.Controls;
using System.Windows.Media;
using PellaTia;
using SharedGui.CustomControls;
using SharedGui.Helpers;
using vim.AppOp;
using ralveto;
using MessageLevel = ralveto.MessageLevel;

#nullable enable
namespace SharedGui.Extensions
{
    public static class DependencyObjectExtensions
    {
        public static T? FindVisualParent<T>(this UIElement child) where T : UIElement
        {
            // The cast selects the DependencyObject overload; without it the call would resolve to
            // this same method and recurse into itself.
            return FindVisualParent<T>((DependencyObject)child);
        }

        public static T? FindVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            // get parent item
            var parentObject = child;

            // we've reached the end of the tree
            while (parentObject != null)
            {
                // check if the parent matches the type we're looking for
                if (parentObject is T parent && parentObject != child)
                    return parent;

                // The walk starts at the child itself, which the check above skips, and keeps a
                // parent only as a UIElement; a parent of any other type becomes null and ends the
                // walk with no result.
                parentObject = VisualTreeHelper.GetParent(parentObject) as UIElement;
            }

            return null;
        }

        /// <summary>
        ///     Finds the visual child (including this as self) by type.
        /// </summary>
        /// <typeparam name="T">The type, parent class is allowed.</typeparam>
        /// <param name="parent">The parent.</param>
        public static T? FindVisualChild<T>(this UIElement? parent) where T : UIElement
        {
            // The cast to DependencyObject? makes the general overload run instead of this one
            // calling itself.
            return FindVisualChild<T>((DependencyObject?)parent);
        }

        /// <summary>
        /// Finds all visual children of the parent
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent">The parent to be checked</param>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                yield break;

            var childCount = VisualTreeHelper.GetChildrenCount(parent);

            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // A match is yielded and its subtree is still searched, so nested matches appear
                // after their matching ancestor.
                if (child is T children)
                    yield return children;

                // RECURSIVELY Find Any Further Children
                foreach (var subChildren in child.FindVisualChildren<T>())
                    yield return subChildren;
            }
        }

        /// <summary>
        /// Finds the first visual child found by type according the recursive logic
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent">The parent to be checked</param>
        public static T? FindVisualChild<T>(this DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; ++i)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    return t;

                // Descends into the child's subtree before trying the next sibling, so a deep
                // match under an earlier child wins over a direct match in a later child.
                var subChild = child.FindVisualChild<T>();
                if (subChild != null)
                    return subChild;
            }

            return null;
        }


        public static Window? GetWindow(this DependencyObject? dependencyObject)
        {
            if (dependencyObject == null)
                return null;

            // Returns the hosting Window, or null when the object is not part of a window's tree.
            var window = Window.GetWindow(dependencyObject);

            return window;
        }

        public static void ShowHelpDialog(this DependencyObject? dependencyObject)
        {
            if (dependencyObject == null)
                return;

            var modalText = CommonControlHelper.GetModalText(dependencyObject);

            var modalTextLevel = CommonControlHelper.GetModalTextLevel(dependencyObject);

            if (string.IsNullOrEmpty(modalText))
                return;

            // Only Info and Warning are shown, which also keeps the title switch below from
            // reaching its throwing arm.
            if (modalTextLevel != MessageLevel.Info && modalTextLevel != MessageLevel.Warning)
                return;

            // The text goes through TextBlockHelper.GetFormattedText and becomes one inline of the
            // dialog body.
            var textBlock = new TextBlock
                            {
                                Inlines =
                                {
                                    TextBlockHelper.GetFormattedText(modalText)
                                },
                                LineHeight = 20,
                                FontSize = 14.0
                            };

            var title = modalTextLevel switch
                        {
                            MessageLevel.Info    => Resources.Info,
                            MessageLevel.Warning => Resources.Warning,
                            _                    => throw new InvalidOperationException($"Unmatched value: {modalTextLevel}")
                        };

            var dialog = new ModalDialog(null, null)
                         {
                             Title = title,
                             InnerContent = textBlock,
                             MessageLevel = modalTextLevel,
                             ButtonsType = ModalDialogButtons.SingleProceed,
                             IsHelpDialog = true
                         };

            // If the dialog has an owner, that owner is flagged as showing popup info, in addition
            // to the dialog flag that ShowDialogWithOverlay sets.
            if (dialog.Owner != null)
            {
                DialogManager.SetIsPopupInfoShown(dialog.Owner, true);
            }

            // Blocks until the dialog closes; the result is not used.
            dialog.ShowDialogWithOverlay();
        }

        public static async Task ShowHelpDialogAsync(this DependencyObject? dependencyObject)
        {
            await AsyncUtil.SynchronizationContextUI;
            // A null object is passed on to ShowHelpDialog, which then returns without showing a
            // dialog.
            dependencyObject.ShowHelpDialog();
        }
    }
}
