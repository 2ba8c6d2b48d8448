/*
 * Validates an hour/minute/AM-PM picker. The TextChanged handlers undo any edit that leaves a box
 * holding a value other than an integer in range (hours 1–12, minutes 0–59) by removing the
 * characters just inserted. The LostFocus handlers reset an invalid or empty box to 12 or 0. AM
 * and PM are toggled by swapping which of two elements is visible.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BribeRo
{
    /// <summary>
    /// Interaction logic for SchedulePicker.xaml
    /// </summary>
    public partial class SchedulePicker : UserControl
    {
        public SchedulePicker()
        {
            InitializeComponent();
        }

        void night_h_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            int val = -1;
            // An empty box is allowed while typing; the LostFocus handler fills it later.
            if (string.IsNullOrWhiteSpace(tb.Text)) return;

            bool parsed = int.TryParse(tb.Text, out val);

            if (parsed)
                if (val < 1 || val > 12)
                    parsed = false;

            if (!parsed)
            {
                // Removes the first change's inserted range. For example, typing "3" after "1"
                // gives "13", which is out of range, so the one character at offset 1 is removed
                // and "1" is restored. The removal raises TextChanged again, which accepts the
                // restored text.
                var change = e.Changes.ElementAt(0);
                int addLen = change.AddedLength;
                int offset = change.Offset;

                tb.Text = tb.Text.Remove(offset, addLen);
                return;
            }
        }

        void night_h_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = -1;

            bool parsed = int.TryParse(tbHours.Text, out val);

            if (parsed)
                if (val < 1 || val > 12)
                    parsed = false;

            // Reads tbHours directly rather than the sender, so this handler applies only to that
            // box; an empty or invalid value becomes 12.
            if (!parsed)
            {
                tbHours.Text = "12";
                return;
            }
        }

        void night_m_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            int val = -1;
            if (string.IsNullOrWhiteSpace(tb.Text)) return;

            bool parsed = int.TryParse(tb.Text, out val);

            if (parsed)
                if (val < 0 || val > 59)
                    parsed = false;

            if (!parsed)
            {
                var change = e.Changes.ElementAt(0);
                int addLen = change.AddedLength;
                int offset = change.Offset;

                tb.Text = tb.Text.Remove(offset, addLen);
                return;
            }
        }

        void night_m_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = -1;

            bool parsed = int.TryParse(tbMinutes.Text, out val);

            if (parsed)
                if (val < 0 || val > 59)
                    parsed = false;

            // An empty or invalid minute value becomes 0.
            if (!parsed)
            {
                tbMinutes.Text = "0";
                return;
            }
        }

        /// <summary>
        /// The visible element shows the current choice, so clicking AM switches to PM, and the
        /// next handler switches back.
        /// </summary>
        void night_am_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            night_am.Visibility = Visibility.Hidden;
            night_pm.Visibility = Visibility.Visible;
        }

        void night_pm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            night_am.Visibility = Visibility.Visible;
            night_pm.Visibility = Visibility.Hidden;
        }
    }
}
