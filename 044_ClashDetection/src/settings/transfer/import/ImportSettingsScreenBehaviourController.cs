/*
 * Declares only a constant for the import screen's enum and an empty constructor.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using amazon.lib;
using application.logic;
using Localization;
using input2;

namespace settings.transfer.import
{
	public class ImportSettingsScreenBehaviourController
	{
		private const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;

		public ImportSettingsScreenBehaviourController()
		{
		}
	}
}
