using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SharedGui.Extensions
{
    public static class ComboBoxExtensions
    {
        public static void SetWidthFromItems(this ComboBox comboBox)
        {
            // Opens the drop-down through automation so item containers are generated and can be
            // measured.
            var peer = new ComboBoxAutomationPeer(comboBox);
            if ((peer.GetPattern(PatternInterface.ExpandCollapse) is not IExpandCollapseProvider provider))
                return;

            // The first event that finds the drop-down open with its containers generated resizes,
            // closes the drop-down and detaches from both events.
            void Action(object sender, EventArgs e)
            {
                if (!comboBox.IsDropDownOpen ||
                    comboBox.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                    return;
                comboBox.Resize();
                provider.Collapse();
                comboBox.ItemContainerGenerator.StatusChanged -= Action;
                comboBox.DropDownOpened -= Action;
            }

            comboBox.ItemContainerGenerator.StatusChanged += Action; // - the status of container generator is changed, 
            comboBox.DropDownOpened += Action; // or - the drop down list is opened
            // A disabled box is never expanded, so its width stays unchanged.
            if (comboBox.IsEnabled) provider.Expand();
        }

        private static void Resize(this ComboBox comboBox)
        {
            // Widths can be measured only while the drop-down is open and its containers exist.
            if (!comboBox.IsDropDownOpen ||
                comboBox.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
            { // approve of length calc condition
                return;
            }

            // Measures the generated container of each item. If there are none, Max() throws.
            var width = comboBox.Items.Cast<object>()
                .Select(item => comboBox.ItemContainerGenerator.ContainerFromItem(item))
                .OfType<ComboBoxItem>().Select(i =>
            {
                // apply the same size constraints as on drop down list
                i.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return i.DesiredSize.Width;
            }).Max(); // get the maximum value

            // Example: the widest item is 120, so Width becomes 139.
            comboBox.Width = 19d + width; // 19 is the width of scroll bar.
        }
    }
}
