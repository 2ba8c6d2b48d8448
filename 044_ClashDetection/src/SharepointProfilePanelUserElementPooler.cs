/*
 * Spawns user rows from a prefab under the rows' holder area and recycles them; the caller pairs
 * each Spawn with a Release.
 */
using System;
using UnityEngine;

[Serializable]
public class SharepointProfilePanelUserElementPooler
{
	[SerializeField] SharepointProfilePanelUserElement userInfoPrefab;
	[SerializeField] ui.common.Area userInfosHolder;

	public SharepointProfilePanelUserElement Spawn()
	{
		return userInfoPrefab.gameObject
			.Spawn(userInfosHolder.transform)
			.GetComponent<SharepointProfilePanelUserElement>();
	}

	public void Release(SharepointProfilePanelUserElement element)
	{
		element.gameObject.Recycle(true);
	}
}
