using System;
using UnityEngine;

namespace ui7
{
	/// <summary>
	/// The class serves ANY graphic or logically error displaying.
	/// </summary>
	public class ErrorBehaviour : MonoBehaviour
	{
		[SerializeField] private bool isError;

		public event Action<bool> IsErrorChanged;

		public bool IsError => isError;

		/// <summary>
		/// This method just changes a boolean property but in case the value is changed
		/// a qualified subscriber will be notified.
		/// </summary>
		/// <param name="value">The value for error property of this behaviour.</param>
		public void SetIsError (bool value)
		{
			if(isError == value)
				return;

			UpdateState(value);
		}

		private void UpdateState (bool value)
		{
			isError = value;
			IsErrorChanged?.Invoke(value);
		}

		/// <summary>
		/// Changes made in the inspector always notify, even when the value has not changed.
		/// </summary>
		private void OnValidate ()
		{
			UpdateState(isError);
		}
	}
}
