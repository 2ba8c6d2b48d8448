/*
 * Shows the recorder window when the app switches to the track-recorder screen and hides it on
 * other screens. Message and modal boxes leave it as it is, and a recorder that was never created
 * is not created just to be hidden.
 */
using aux;
using UnityEngine;
using ui.screens.gallery.mvc;
using application.logic;

public class TrackingViewRecorderScreenLogic
{
	public TrackingViewRecorderScreenLogic()
	{
		Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
	}

	protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
			return;

		bool isVisible = (to == ScreensEnum.TRACK_RECORDER_SCREEN);

		if (Singleton<TrackingViewRecorderImpl2>.IsInstantiated() || isVisible)
			Singleton<TrackingViewRecorderImpl2>.Instance.Visible = isVisible;
	}
}
