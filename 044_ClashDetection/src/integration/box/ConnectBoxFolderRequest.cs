/*
 * Wraps one request to add a Box folder as a project shortcut. Call sends the request, and the
 * result goes to the success or error callback. Cancel drops both callbacks, so a late success is
 * ignored and a late failure is posted to MessagesQueue as a Box connect error message instead.
 */
using System;
using loader;
using messagesqueue;
using aux;
using amazon.lib;
using static amazon.lib.Box;

namespace integration.box
{
	public class ConnectBoxFolderRequest : ICancelable
	{
		private Action onSuccess;
		private Action<string> onError;
		public ItemShort folder { get; private set; }

		public ConnectBoxFolderRequest(amazon.lib.Box.ItemShort folder, Action onSuccess, Action<string> onError)
		{
			this.folder = folder;
			this.onSuccess = onSuccess;
			this.onError = onError;
		}
		#region ICancelable implementation
		public void Call()
		{
			global::BoxHelper.RequestAddShortcut(folder.id, folder.name, HandleRequestDone);
		}
		public void Cancel()
		{
			onSuccess = null;
			onError = null;
		}
		#endregion
		private void HandleRequestDone(ResultInfo resultInfo)
		{
			if (resultInfo.IsOk)
			{
				onSuccess?.Invoke();
				return;
			}

			// onError is null either after Cancel or when no error callback was given.
			if (onError == null)
			{
				LSingleton<MessagesQueue>.Instance.AddBoxFolderConnectErrorMessage(folder.name, resultInfo);
				return;
			}

			string message = string.Format(UserText.FailedToConnectBoxFolderFormat, folder.name, resultInfo.UserInfo);
			onError.Invoke(message);
		}
	}
}
