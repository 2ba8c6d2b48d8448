/*
 * Declares attached properties through which a view can flag that a dialog, a loader with its
 * text, or an info popup is shown on an element. Each has a static Get/Set pair over GetValue and
 * SetValue. The flags default to false and the loader text to an empty string.
 */
using System.Windows;

namespace SharedGui.Helpers
{
    public static class DialogManager
    {
        public static readonly DependencyProperty IsDialogShownProperty =
            DependencyProperty.RegisterAttached("IsDialogShown", typeof(bool), typeof(DialogManager), new PropertyMetadata(false));
        
        public static bool GetIsDialogShown(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDialogShownProperty);
        }

        public static void SetIsDialogShown(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDialogShownProperty, value);
        }
        
        public static readonly DependencyProperty IsLoaderShownProperty =
            DependencyProperty.RegisterAttached("IsLoaderShown", typeof(bool), typeof(DialogManager), new PropertyMetadata(false));
        
        public static bool GetIsLoaderShown(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsLoaderShownProperty);
        }

        public static void SetIsLoaderShown(DependencyObject obj, bool value)
        {
            obj.SetValue(IsLoaderShownProperty, value);
        }
        
        /// <summary>
        /// Defaults to an empty string rather than null, so readers always get a string even when
        /// no text was set.
        /// </summary>
        public static readonly DependencyProperty LoaderTextProperty =
            DependencyProperty.RegisterAttached("LoaderText", typeof(string), typeof(DialogManager), new PropertyMetadata(string.Empty));
        
        public static string GetLoaderText(DependencyObject obj)
        {
            return (string)obj.GetValue(LoaderTextProperty);
        }

        public static void SetLoaderText(DependencyObject obj, string value)
        {
            obj.SetValue(LoaderTextProperty, value);
        }
        
        public static readonly DependencyProperty IsPopupInfoShownProperty =
            DependencyProperty.RegisterAttached("IsPopupInfoShown", typeof(bool), typeof(DialogManager), new PropertyMetadata(false));
        
        /// <summary>
        /// Only the popup accessors tolerate a null element: the getter returns false and the
        /// setter does nothing, while the other accessors here throw NullReferenceException on
        /// null.
        /// </summary>
        public static bool GetIsPopupInfoShown(DependencyObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            return (bool)obj.GetValue(IsPopupInfoShownProperty);
        }

        public static void SetIsPopupInfoShown(DependencyObject obj, bool value)
        {
            if (obj == null)
            {
                return;
            }
            obj.SetValue(IsPopupInfoShownProperty, value);
        }
    }
}
