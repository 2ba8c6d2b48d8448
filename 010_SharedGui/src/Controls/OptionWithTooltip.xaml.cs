/*
 * Code-behind for a checkbox option with a header, a tooltip and an icon, all exposed as
 * dependency properties for binding. It re-raises the Checked and Unchecked events of a CheckBox
 * wired to its handlers as plain EventHandler events, with this control as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Controls
{
    public partial class OptionWithTooltip
    {
        /// <summary>
        /// Raised with this control as sender, not the CheckBox.
        /// </summary>
        public event EventHandler OnChecked;

        public event EventHandler OnUnchecked;

        /// <summary>
        /// Header and Tooltip default to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string), typeof(OptionWithTooltip), new PropertyMetadata(""));

        public static readonly DependencyProperty TooltipProperty = DependencyProperty.Register(nameof(Tooltip), typeof(string), typeof(OptionWithTooltip), new PropertyMetadata(""));

        public static readonly DependencyProperty BoxEnabledProperty = DependencyProperty.Register(nameof(BoxEnabled), typeof(bool), typeof(OptionWithTooltip), new PropertyMetadata(true));

        /// <summary>
        /// Typed bool? so a third, indeterminate state can be bound; it starts as false.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(OptionWithTooltip), new PropertyMetadata(false));

        /// <summary>
        /// Starts as IconType.Info when no icon type is set.
        /// </summary>
        public static readonly DependencyProperty IconTypeProperty = DependencyProperty.Register(nameof(IconType), typeof(IconType), typeof(OptionWithTooltip), new PropertyMetadata(IconType.Info));

        public string Header
        {
            get => (string) GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public string Tooltip
        {
            get => (string) GetValue(TooltipProperty);
            set => SetValue(TooltipProperty, value);
        }

        public bool BoxEnabled
        {
            get => (bool) GetValue(BoxEnabledProperty);
            set => SetValue(BoxEnabledProperty, value);
        }

        public bool? IsChecked
        {
            get => (bool?) GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public IconType IconType
        {
            get => (IconType) GetValue(IconTypeProperty);
            set => SetValue(IconTypeProperty, value);
        }

        public OptionWithTooltip()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only a CheckBox sender leads to OnChecked; EventArgs.Empty is passed, so the new state
        /// is not carried in the event itself.
        /// </summary>
        private void Checkbox_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkbox))
            {
                return;
            }

            OnChecked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Mirrors Checkbox_OnChecked for the unchecked case; a sender that is not a CheckBox
        /// raises nothing.
        /// </summary>
        private void Checkbox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkbox))
            {
                return;
            }

            OnUnchecked?.Invoke(this, EventArgs.Empty);
        }
    }
}
