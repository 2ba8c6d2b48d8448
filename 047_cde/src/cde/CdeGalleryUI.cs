/*
 * Shows or hides the gallery canvas and hands each mode object its matching view to activate.
 * Start builds an input queue with the home-folder view registered before the main-gallery view.
 * Input reaching this component is forwarded through that queue to both views, and the component
 * counts as an active consumer only while the canvas is enabled.
 */
using cde.homefolder;
using cde.maingallery;
using input2;
using UnityEngine;

namespace cde
{
	public class CdeGalleryUI : MonoBehaviour, IToggleConsumer, ICdeGalleryUI
	{
		public bool Visible
		{
			get => canvas.enabled;
			set => canvas.enabled = value;
		}

		[SerializeField]
		private Canvas canvas;

		[SerializeField]
		private HomeFolderModeView homeFolderModeView;

		[SerializeField]
		private MainGalleryModeView mainGalleryModeView;

		private input2.tools.ConsumersQueueAll queue;

		private void Start()
		{
			InitHotkeys();
		}


		public void ShowMode(cde.homefolder.HomeFolderMode homeFolderMode)
		{
			homeFolderMode.Activate(homeFolderModeView);
		}

		public void ShowMode(cde.maingallery.MainGalleryMode mainGalleryMode)
		{
			mainGalleryMode.Activate(mainGalleryModeView);
		}

		bool IToggleConsumer.IsActive => Visible;

		private void InitHotkeys()
		{
			queue = new input2.tools.ConsumersQueueAll("CDE Gallery UI", true);

			queue.Register(homeFolderModeView);
			queue.Register(mainGalleryModeView);
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			// Input that arrives before Start has built the queue is dropped by the
			// null-conditional call.
			queue?.Consume(inputData);
		}

		void IConsumer.Fill(Input2Log log)
		{
			queue.Fill(log);
		}
	}
}
