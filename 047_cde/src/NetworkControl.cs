using amazon.lib;
using UnityEngine;
using FTS;

// main wrapper around the network client, drives it from the Unity frame loop
public sealed class NetworkControl : MonoBehaviour {

	// the scene's instance (044's callers name it here, 047's through Singleton<NetworkControl>)
	public static NetworkControl Instance => aux.Singleton<NetworkControl>.Instance;

	// Network client instance
	public NetworkClient Client {
		// Yields null when the shared instance is missing or not a NetworkClient, so callers use
		// ?.
		get { return amazon.lib.Notifier.NetworkBaseClient.Instance as NetworkClient; }
	}

	public void Start() {
	}

	// Update is called once per frame
	public void Update() {
		vim.WorkersQueue.update();
		Client?.Update();
	}
	public void LateUpdate() {
		Client?.LateUpdate();
	}
	public void OnAppQuit() {
		Client?.OnApplicationQuit();
	}

	void OnApplicationPause(bool _paused) {
		// Runs only on resume (paused is false) and only in iPhone player builds.
		if (_paused==false && Application.platform==RuntimePlatform.IPhonePlayer) {
			Ipad2WindowsLink.TryStartServer();
		}
	}

}
