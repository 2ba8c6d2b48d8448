/*
 * Button that shows the signed-in user's avatar URL, display name and an online or offline picture
 * through three string dependency properties. The CLR setters ignore the value they are given and
 * store state read from UserInfo and Web.LastConnected instead. Assigning any value through them,
 * as updateProperties does, therefore refreshes all three from the current login and connection
 * state.
 */
using amazon.lib;
using System.Windows;
using System.Windows.Controls;
using vim;

namespace SharedGui.CustomControls
{
	public class SignButton : Button
	{
		private const string onlineImage = "../pictures/avatar_online.png";

		private const string offlineImage = "../pictures/avatar_offline.png";

		public static readonly DependencyProperty UserImageProperty;

		public static readonly DependencyProperty UserNameProperty;

		public static readonly DependencyProperty OnlineImageProperty;

		static SignButton()
		{
			UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton), new PropertyMetadata((object)null));
			UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton), new PropertyMetadata((object)null));
			OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton), new PropertyMetadata((object)null));
			// Makes the control look up its default style keyed by SignButton rather than
			// inheriting Button's.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata((object)typeof(SignButton)));
		}

		/// <summary>
		/// The values assigned here are discarded by the setters. Each setter substitutes the
		/// current avatar, name and connection image, or null when nobody is logged in.
		/// </summary>
		public void updateProperties()
		{
			UserImage = UserName = "";
			OnlineImage = offlineImage;
		}

		public string UserImage
		{
			get
			{
				return (string)GetValue(UserImageProperty);
			}
			// Only code that goes through this CLR wrapper gets the substitution. Bindings or
			// styles that set UserImageProperty directly store their own value.
			set
			{
				if (UserInfo.IsLogin)
				{
					SetValue(UserImageProperty, UserInfo.CurrentUser.AvatarUrl);
				}
				else
				{
					SetValue(UserImageProperty, null);
				}
			}
		}

		public string UserName
		{
			get
			{
				return (string)GetValue(UserNameProperty);
			}
			set
			{
				if (UserInfo.IsLogin)
				{
					// Spaces become line breaks, so a two-word name such as "First Last" is stored
					// as "First\nLast".
					SetValue(UserNameProperty, UserInfo.CurrentUser.FullName.Replace(" ", "\n"));
				}
				else
				{
					SetValue(UserNameProperty, null);
				}
			}
		}

		public string OnlineImage
		{
			get
			{
				return (string)GetValue(OnlineImageProperty);
			}
			set
			{
				// The path depends only on the last known connection state, never on the value
				// passed in.
				if (Web.LastConnected)
				{
					SetValue(OnlineImageProperty, onlineImage);
				}
				else
				{
					SetValue(OnlineImageProperty, offlineImage);
				}
			}
		}
	}
}
