/*
 * Decides at startup whether to run a SublimePortalPlugin and sets up its cameras. The plugin is
 * active when the license file exists or the "-sublime" argument is given. Fulmax mode applies
 * only for the file without the argument, and it picks SharedDX11 output, back faces and a tilt
 * axis read from the file. The spawned plugin follows the main camera. A coroutine waits for its
 * cameras, adds ObjectsRenderer, masks out excluded layers and applies the visibility distance,
 * which the settings event reapplies later.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using aux;
using settings;
using UnityEngine;

public class SublimeViewerBridge : MonoBehaviour
{
	private EventedProperty<bool> _isActive = new EventedProperty<bool>();
	[SerializeField] private bool forceSoluisInEditor;
	[SerializeField] private bool forceFulmaxInEditor;
	private const string fulmaxFileLocation = @"c:\FULmax\Fulmax.lic";
	/// <summary>
	/// The static accessors read through the singleton instance, so they need one in the scene.
	/// </summary>
	public static IGetEventedProperty<bool> IsActiveProp => Singleton<SublimeViewerBridge>.Instance._isActive;
	public static bool IsActive => IsActiveProp.Value;
	public bool IsFullMax { get; private set; }
	private ApplicationOptions camSettings => Singleton<SettingsService>.Instance.CurrentSettings;
	[SerializeField] private SublimePortalPlugin sumblimePrefab;
	private SublimePortalPlugin sublime;

	private List<Camera> cameras = new List<Camera>();
	private void Awake ()
	{
		_isActive.Value = false;
		var fulmaxMode = false;
		var fileExists = File.Exists(fulmaxFileLocation);
		var commandLineMode = TypeHelper.HasCommandLineArg("-sublime");
		// File only gives active fulmax, argument only gives active non-fulmax, both give active
		// non-fulmax, and neither gives inactive.
		_isActive.Value = fileExists || commandLineMode;
		fulmaxMode = fileExists && !commandLineMode;
		if (_isActive.Value)
		{
			Debug.Log($"Sublime is active. Mode: {commandLineMode} + {fileExists}");
		}

		if (_isActive.Value)
		{
			// The zero value of the output type stays unless fulmax mode picks SharedDX11.
			SublimePortalPlugin.EOutputType mode = 0;
			FollowObjectTransformLegacy.RotationVector rotationAxis = FollowObjectTransformLegacy.RotationVector.YZ;
			bool renderBackFace = false;
			if (fulmaxMode)
			{
				mode = SublimePortalPlugin.EOutputType.SharedDX11;
				renderBackFace = true;
				IsFullMax = true;
				if ( File.Exists(fulmaxFileLocation) )
				{
					var text = File.ReadAllText(fulmaxFileLocation);
					// This is a plain substring test on the whole file, and any other content
					// keeps the YZ axis.
					if ( text.Contains("settings_evvirel_camera_tilt|true") )
					{ 
						Debug.Log("fulmax settings_evvirel_camera_tilt = true");
						rotationAxis = FollowObjectTransformLegacy.RotationVector.XYZ;
					}
					else
					{
						Debug.Log("fulmax settings_evvirel_camera_tilt = false");
					}
				}
			}

			var mainCamera = UnityHelpersShared.CameraTransform;
			if (mainCamera != null)
			{
				// These are set on the prefab before Instantiate so the clone carries them.
				sumblimePrefab.OutputType = mode;
				sumblimePrefab.OutputSize = SublimePortalPlugin.EOutputSize._3072;
				sumblimePrefab.RenderBackFace = renderBackFace;
				sublime = Instantiate(sumblimePrefab);

				//Follow sublime camera unity position
				var follow = sublime.gameObject.AddComponent<FollowObjectTransformLegacy>();
				follow.objectTransform = mainCamera;
				follow.followPosition = true;
				follow.followScale = false;
				follow.followRotation = true;
				follow.rotationVector = rotationAxis;
				// The coroutine starts only when a main camera exists; otherwise cameras stays
				// empty and the distance handler changes nothing.
				StartCoroutine(DetectSublimeCameras());
			}

			// The argument is ignored, and the handler reads the current distance from the
			// settings.
			camSettings.VisibilityDistanceChanged += (float d) =>
			                                         {
				                                         HandleVisibilityDistChanged();
			                                         };
		}
	}

	private IEnumerator DetectSublimeCameras()
	{
		var isWaiting = true;
		while (isWaiting)
		{
			// Yielding first means cameras are looked for from the next frame on, with a check
			// each frame until at least one exists.
			yield return null;
			cameras = sublime.GetComponentsInChildren<Camera>(true).ToList();
			isWaiting = !cameras.Any();
		}

		for (int i = 0; i < cameras.Count; i++)
		{
			var cam = cameras[i];
			cam.gameObject.AddComponent<ObjectsRenderer>();
			// This clears every bit of caveCamerasExcludes from the mask and keeps the other
			// layers.
			cam.cullingMask &= ~AdvancedCameraHelper.caveCamerasExcludes;
		}
		HandleVisibilityDistChanged();
	}

	private void HandleVisibilityDistChanged()
	{
		for (int i = 0; i < cameras.Count; i++)
		{
			cameras[i].farClipPlane = camSettings.VisibilityDistance;
		}
	}
}
