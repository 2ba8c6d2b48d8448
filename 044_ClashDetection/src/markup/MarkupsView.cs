/*
 * Logs an error naming its game object whenever this component wakes.
 */
using UnityEngine;

namespace markup
{
	public class MarkupsView : MonoBehaviour
	{
		private void Awake()
		{
			Debug.LogError("remove MarkupsView" + gameObject.name);
		}
	}
}
