/*
 * Shrinks the results area while a settings panel is open. Each frame it compares the
 * test-settings and view-settings visibility with cached values. On any change it sets the right
 * offset to -257 if either panel shows, or to 0 if neither does. Init caches both states and
 * forces the first refresh; it has to run before Update reads viewSettings.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel 
{
	public class ContentLayout : MonoBehaviour
	{
		[SerializeField] private RectTransform resultsContent;
		[SerializeField] private ClashTestSettingsPanel clashTestSettings;

		private RuntimeClashViewSettingsController viewSettings;
		/// <summary>
		/// Forces one Refresh on the next Update.
		/// </summary>
		private bool isDirty;
		private const int panelWidth = 257;

		private bool cachedTestSettingsVisibility;
		private bool cachedViewSettingsVisibility;

		public void Init(RuntimeClashViewSettingsController viewSettings)
		{
			this.viewSettings = viewSettings;
			cachedViewSettingsVisibility = viewSettings.IsVisbile();
			cachedTestSettingsVisibility = clashTestSettings.Visible;
			isDirty = true;
        }

        private void Update()
		{
			if (cachedTestSettingsVisibility != clashTestSettings.Visible)
			{
				cachedTestSettingsVisibility = clashTestSettings.Visible;
				isDirty = true;
            }

            if (cachedViewSettingsVisibility != viewSettings.IsVisbile())
            {
                cachedViewSettingsVisibility = viewSettings.IsVisbile();
                isDirty = true;
            }

            if (isDirty)
			{
				isDirty = false;
				Refresh();
			}
		}

		private void Refresh()
		{
			var isAnythingVisible = cachedTestSettingsVisibility || cachedViewSettingsVisibility;
			resultsContent.offsetMax = new Vector2((isAnythingVisible ? -panelWidth : 0), resultsContent.offsetMax.y);
        }
	}
}
