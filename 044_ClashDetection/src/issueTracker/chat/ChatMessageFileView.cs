/*
 * Shows a file attachment in chat. The icon is tinted by file extension, and the name is shown
 * split into base and extension. One Refresh overload shows a size label and hides the cdeIcon;
 * the other does the reverse. The name view is resized in Update whenever it reports itself dirty.
 */
using Mobile.issueTracker.chat;
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker.chat
{
	public class ChatMessageFileView : ChatMessageBaseView
	{
		[SerializeField]
		private Image fileIcon;
		
		[SerializeField]
		private AttachmentFileNameView fileName;
		
		[SerializeField]
		private Text fileSize;
		
		[SerializeField]
		private Image cdeIcon;

		[SerializeField]
		private Color defaultFileColor;

		protected override void Update()
		{
			base.Update();
			// Resizing is deferred to Update and done only when the name view flags a size change.
			if (fileName.IsSizeDirty)
				fileName.Resize();
		}
		
		/// <summary>
		/// The size variant shows the size text and hides the cdeIcon.
		/// </summary>
		public void Refresh(string fileName, string size)
		{
			var (nameWithoutExt, extension) = HelperV5.SeparateFileNameAndExt(fileName);
			fileIcon.color = GetFileColor(extension, defaultFileColor);
			this.fileName.Refresh(nameWithoutExt, extension);
			fileSize.text = size;
			fileSize.gameObject.SetActive(true);
			cdeIcon.gameObject.SetActive(false);
		}
		
		/// <summary>
		/// The icon variant hides the size text and shows the given sprite.
		/// </summary>
		public void Refresh(string fileName, Sprite cdeIcon)
		{
			var (nameWithoutExt, extension) = HelperV5.SeparateFileNameAndExt(fileName);
			fileIcon.color = GetFileColor(extension, defaultFileColor);
			this.fileName.Refresh(nameWithoutExt, extension);
			fileSize.gameObject.SetActive(false);
			this.cdeIcon.gameObject.SetActive(true);
			this.cdeIcon.sprite = cdeIcon;
		}

		/// <summary>
		/// Blank or whitespace extensions get the default colour. Otherwise the extension, with its
		/// dot, is lowercased and matched exactly, so ".PDF" is looked up as ".pdf".
		/// </summary>
		public static Color GetFileColor(string extensionWithDot, Color defaultColor)
		{
			if (MarkersHelperShared.IsNullOrWhiteSpace(extensionWithDot))
				return defaultColor;

			extensionWithDot = extensionWithDot.ToLower();

			// If no supported-file entry matches, Find yields null and the default colour is
			// returned.
			return SerializedDataHolder.SupportedFiles
				.Find(f => f.ext == extensionWithDot)?.mobileColor ?? defaultColor;
		}
	}
}
