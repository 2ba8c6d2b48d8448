/*
 * Reports that a project's shader location can't be used and lets the user choose another folder.
 * The chosen folder's UNC path is requested and returned through the callback given to Init, as a
 * serialized MsgArg holding 1 or 0 and a path. Init must run before the window shows its text,
 * since update_info reads the device's link name. Cancelling, closing and a successful pick all
 * end in doAnswer, which delivers at most one answer.
 */
using QuavoBex;
using System;
using System.Windows;
using System.Windows.Threading;

namespace DrabeVex
{
	/// <summary>
	/// Interaction logic for UnavailableWindow.xaml
	/// </summary>
	public partial class UnavailableWindow : Window
	{
		private App.Device device = null;
		private string projectTitle = null;
		private string path = null;
		private Action<byte[]> answer = null;

		public UnavailableWindow()
		{
			InitializeComponent();
		}

		private void update_info()
		{
			
			error_0.Text = String.Format(PellaTia.Resources.UnavailableShaderLocation, projectTitle, device.link.Name);
			error_1.Text = path;
		}

		private void update_info1()
		{			
			error_0.Text = String.Format(PellaTia.Resources.PathNotNetwork, projectTitle, path);
			error_1.Text = "";
		}

		public void Init(App.Device device, string projectTitle, string path, Action<byte[]> answer)
		{
			this.projectTitle = projectTitle;
			this.device = device;
			this.path = path;
			this.answer = answer;

			update_info();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			
			doAnswer(false, path);
		}

		private void doAnswer(bool ok, string url)
		{
			// Clearing answer before calling it matters because Close below triggers OnClosed,
			// which calls doAnswer again; that second call finds answer null and does nothing.
			Action<byte[]> a = answer;
			answer = null;
			if(a != null)
			{
				MsgArg res_msg = new MsgArg() { asInt = new MsgArgInt() { val = ok ? 1 : 0 }, asString = url };
				a(MsgArg.SerializeToBytes(res_msg));
				this.Close();
			}
		}

		private void Path_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
			// Dismissing the folder dialog answers failure and closes this window as well.
			if(dialog.ShowDialog(this) != true)
			{
				doAnswer(false, dialog.SelectedPath);
				return;
			}
			ralveto.Utils.RequestGetUNCPath(dialog.SelectedPath, delegate (string res)
			{
				// BeginInvoke queues the result handling on the application's dispatcher, so the
				// text blocks are updated there.
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(
					delegate ()
					{
						// When local drives aren't accepted and the result is a non-empty, non-UNC
						// path, the window stays open and shows the rejected path; a UNC path or
						// an empty result is answered as success.
						if(!ralveto.Utils.GlobalConfig.IsEnableLocalDriveAsSharedLocation() &&	!String.IsNullOrEmpty(res) && !res.StartsWith(@"\\"))
						{
							path = res;
							if(res.StartsWith("\\\\"))
								update_info();
							else
								update_info1();
							return;
						}					
					
						doAnswer(true, res);
					}));
			},
			false);
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			doAnswer(false, path);
		}
	}
}
