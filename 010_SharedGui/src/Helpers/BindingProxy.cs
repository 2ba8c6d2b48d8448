/*
 * Holds an arbitrary object in a Data dependency property on a Freezable. XAML can then reference
 * it as a resource, for example to reach a binding context elsewhere.
 */
using System.Windows;

namespace SharedGui.Helpers
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable requires this override to create new instances when it is cloned.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
    }
}
