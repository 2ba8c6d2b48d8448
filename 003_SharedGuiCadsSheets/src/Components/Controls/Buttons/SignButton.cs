using System.Windows;
using System.Windows.Controls;

namespace SharedGui.Cads.Sheets.Components.Controls.Buttons
{
	/// <summary>
	/// The sign-in button of the sheet picker: shows the user's avatar and whether the service is
	/// reachable; the window sets both through UpdateAvatar and UpdateOnlineStatus.
	/// </summary>
	public class SignButton : Button
	{
		public static readonly DependencyProperty UserImageProperty =
			DependencyProperty.Register(nameof(UserImage), typeof(string), typeof(SignButton), new PropertyMetadata(null));

		public static readonly DependencyProperty IsOnlineProperty =
			DependencyProperty.Register(nameof(IsOnline), typeof(bool), typeof(SignButton), new PropertyMetadata(false));

		public string UserImage
		{
			get => (string)GetValue(UserImageProperty);
			set => SetValue(UserImageProperty, value);
		}

		public bool IsOnline
		{
			get => (bool)GetValue(IsOnlineProperty);
			set => SetValue(IsOnlineProperty, value);
		}
	}
}
