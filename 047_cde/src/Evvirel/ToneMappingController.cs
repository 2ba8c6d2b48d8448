/*
 * Switches a given effect behaviour on or off from a combined condition made of the tone-mapping
 * setting and the negation of the temporary-disable flag. Init builds that condition only on its
 * first call.
 */
using System;
using aux;
using UnityEngine;
using ralveto.Utility;

namespace Evvirel
{
	public class ToneMappingController : MonoBehaviour
	{
		[NonSerialized]
		private MonoBehaviour effect;

		private AllTrueProps toneMappingEnabledProps;

		public void Init(MonoBehaviour effect)
		{
			this.effect = effect;
			// A repeat Init still replaces the effect, but it keeps the existing condition and
			// logs an error.
			if (toneMappingEnabledProps == null)
			{
				toneMappingEnabledProps = new AllTrueProps(new IGetEventedProperty<bool>[]
				{
					SettingsServiceBase.Instance.CurrentSettings.IsToneMappingActivated,
					new PropertyNot(RuntimePropertiesShared.Instance.ToneMappingTemporarilyDisabled)
				});
				TypeHelperShared.SetHandlerAndCall<bool>(toneMappingEnabledProps, Refresh);
				return;
			}

			Debug.LogError("ToneMappingController - Repeat Init");
		}

		private void Refresh(bool value)
		{
			// Skips the update when no effect has been set.
			if (effect != null && effect.transform != null)
				effect.enabled = value;
		}
	}
}
