/*
 * Shows device link status from the App's device dictionary: a count label whose tooltip lists
 * every device's link name, and a second count of only the devices whose link reports IsConnected.
 * UpdateGui rebuilds both labels from scratch on each call. OnProjectLoaded writes the
 * loaded-project message, and UpdateGui clears it once no link is connected. AnimateTransfer
 * toggles a separate transfer indicator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using PellaTia;

namespace DrabeVex
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}

		public void AnimateTransfer(bool animate)
		{
			// Hidden rather than Collapsed keeps the indicator's layout space, so nearby controls
			// don't shift when it toggles.
			transfer_circle.Visibility = animate ? Visibility.Visible: Visibility.Hidden;
		}

		public void UpdateGui()
		{
			// Outside an App instance the method returns without touching any control.
			App app = Application.Current as App;
			if(app == null) {
				return;
			}
			
			int devices_len = app.devices.Count;

			if(devices_len > 0)
			{
				// Copying the dictionary values into a list lets both passes below index the
				// devices in the same order.
				List<App.Device> devs = new List<App.Device>(devices_len);
				foreach (var entry in app.devices) {
					devs.Add(entry.Value);
				}

				ipad_connected.Text = String.Format(PellaTia.Resources.IpadLink_nIpadConnected, devices_len);
				StringBuilder tmp = new StringBuilder();

				for(int i = 0; i < devices_len; ++i)
				{				
					// The separator goes only between names, so two devices give "A\nB" with no
					// trailing newline.
					if(i != 0)
						tmp.Append("\n");
					tmp.Append(devs[i].link.Name);
				}
				ipad_connected.ToolTip = tmp.ToString();

				ipad_connected.Visibility = Visibility.Visible;
				ipad_connected_circle.Visibility = Visibility.Visible;

				int n_ipad_ready = 0;
				foreach (App.Device dev in devs) {
					if(dev.link.IsConnected)
						n_ipad_ready ++;					
				}
				// Only links reporting IsConnected count as ready; with three devices of which one
				// is connected, this label shows 1 and its tooltip holds that one name.
				if(n_ipad_ready > 0)
				{
					evvirel_connected.Text = String.Format(PellaTia.Resources.IpadLink_niPadReady, n_ipad_ready);
					tmp = new StringBuilder();
					int nn = 0;
					for(int i = 0; i < devices_len; ++i)
					{						
						if(devs[i].link.IsConnected)
						{
							// nn counts the names already written, so the separator rule works
							// even when unconnected devices are skipped.
							if(nn != 0)
								tmp.Append("\n");
							nn++;
							tmp.Append(devs[i].link.Name);
						}
					}
					evvirel_connected.ToolTip = tmp.ToString();

					evvirel_connected.Visibility = Visibility.Visible;
					evvirel_connected_circle.Visibility = Visibility.Visible;
				}
				else
				{
					evvirel_connected.Visibility = Visibility.Hidden;
					evvirel_connected_circle.Visibility = Visibility.Hidden;
					info.Text = "";
				}
			}
			else
			{
				ipad_connected.Visibility = Visibility.Hidden;
				ipad_connected_circle.Visibility = Visibility.Hidden;
				evvirel_connected.Visibility = Visibility.Hidden;
				evvirel_connected_circle.Visibility = Visibility.Hidden;
				info.Text = "";
			}
		}
		public void OnProjectLoaded(string projectTitle, string deviceName)
		{
			info.Text = String.Format(PellaTia.Resources.IpadLink_ProjectLoaded, projectTitle, deviceName);
		}
	}
}
