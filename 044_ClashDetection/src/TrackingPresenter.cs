/*
 * Records and replays camera tracks, with optional microphone sound. Play, pause, stop, rewind and
 * record requests from a connected player or recorder go to a TrackingFSM built around this
 * presenter. The public On* methods swap the work delegate that LateUpdate runs each frame between
 * waiting, recording and playing. Recording adds a model frame every framerate seconds and sends
 * microphone audio to an OGG encoder. Playback looks up frames by elapsed real time and moves the
 * camera and the player's timers. When recording ends, a coroutine writes the frames as JSON, plus
 * the preview and sound, into the loaded project.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;
using vim;
using ralveto;
using static ralveto.Project;
using Color = UnityEngine.Color;
/// <summary>
/// Sound playback, the microphone clip and audio decoding all use the AudioSource this attribute
/// puts on the same object.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class TrackingPresenter : MonoBehaviour
{
	public class DisplaySetting
	{
		public int Height { get; set; }

		public int Width { get; set; }

		public float Aspect { get; set; }
	}

	private string selectedDevice
	{
		get
		{
			return Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
		}
	}

	/// <summary>
	/// True only when sound is switched on in settings and a device name is set; it gates
	/// microphone capture and the final audio flush.
	/// </summary>
	public bool soundEnabled
	{
		get
		{
			if (Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable)
			{
				return !string.IsNullOrEmpty(selectedDevice);
			}
			return false;
		}
	}
	public Texture2D defaultPreviewTexture;

	/// <summary>
	/// Holds the default preview encoded as JPEG; Start creates it and OnDestroy disposes it.
	/// </summary>
	private MemoryStream defaultPreviewTextureStream;

	private TrackingFSM trackingFSM;

	private TrackingViewPlayer player;

	private ITrackingViewRecorder recorder;

	private OGGMaker oggMaker;

	/// <summary>
	/// Created on first use with clip samples × channels entries and then reused, so they assume
	/// the microphone clip keeps the same length and channel count.
	/// </summary>
	private float[] samples;

	private short[] samplesShort;

	/// <summary>
	/// Elapsed recording time at which the next frame is due; it advances by one framerate step per
	/// recorded frame.
	/// </summary>
	private double nextTimer;

	/// <summary>
	/// Real time that counts as track time zero; OnPlay moves it back when resuming so that elapsed
	/// time matches the current frame.
	/// </summary>
	private float start_DateTime;

	private int playingFrameNumber;

	private Action _work;

	private TrackingModel _model;

	private bool _isSaving = false;

	/// <summary>
	/// Seconds between recorded frames; 0.04 gives 25 frames per second.
	/// </summary>
	public double framerate = 0.04;

	private Action work
	{
		get
		{
			return _work;
		}
		set
		{
			if (_work != value)
			{
				_work = value;
			}
		}
	}

	public TrackingModel Model
	{
		get
		{
			return _model;
		}
		// The old model is disposed only when a different instance (or null) replaces it, so
		// assigning the same model again keeps it alive.
		set
		{
			if (!ReferenceEquals(_model, value))
			{
				_model?.Dispose();
				_model = value;
			}
		}
	}

	private void InitPresenter(TrackingModel model)
	{
		Model = model;
		work = WaitingTask;
		trackingFSM = new TrackingFSM(this);
	}

	/// <summary>
	/// Starts with an empty model so Model is not null before the first recording or connection.
	/// </summary>
	private void Awake()
	{
		InitPresenter(new EmptyTrackingModelImplementation());
	}

	private void Start()
	{
		bool flag = false;
		// With no texture set in the inspector, a temporary 1×1 texture is made, encoded, and
		// destroyed right away; only its JPEG bytes are kept.
		if (defaultPreviewTexture == null)
		{
			defaultPreviewTexture = TextureHelper.CreateEmpty("TrackingPresenter defaultPreviewTexture", 1, 1, TextureFormat.ARGB32, false, linear: false);
			defaultPreviewTexture.SetPixel(0, 0, new Color(134f, 134f, 134f));
			defaultPreviewTexture.Apply();
			flag = true;
		}
		byte[] buffer = defaultPreviewTexture.EncodeToJPG();
		defaultPreviewTextureStream = new MemoryStream(buffer);
		if (flag)
		{
			TextureHelper.DestroyTexture(defaultPreviewTexture);
		}
	}

	private void OnDestroy()
	{
		trackingFSM = null;
		work = null;
		Model = null;
		defaultPreviewTextureStream?.Dispose();
	}

	/// <summary>
	/// A player and a recorder are never connected together: connecting a player first drops any
	/// recorder. Player events are routed into the FSM, and then the model's sound is loaded into
	/// the AudioSource. A null player only disconnects the recorder.
	/// </summary>
	public void ConnectPlayer(TrackingViewPlayer player)
	{
		if (recorder != null)
		{
			DisconnectRecorder();
		}
		if (!(player == null))
		{
			DisconnectPlayer();
			this.player = player;
			this.player.OnPause += Pause;
			this.player.OnPlay += Play;
			this.player.OnStop += Stop;
			this.player.OnRewind += Rewind;
			this.player.OnClose += Close;
			Debug.Log((object)"____________ ConnectPlayer");
			ConnectSound();
		}
	}

	/// <summary>
	/// Every failure path (missing file, failed decode, exception) leaves the clip null, which is
	/// what OnPlay and OnRewind check before touching audio.
	/// </summary>
	public void ConnectSound()
	{
		if (Model == null)
		{
			return;
		}
		AudioSource component = GetComponent<AudioSource>();
		try
		{
			if (!string.IsNullOrEmpty(Model.SoundFilePath) && File.Exists(Model.SoundFilePath))
			{
				if (oggMaker == null)
				{
					oggMaker = new OGGMaker();
				}
				if (!oggMaker.DecodeAudio(Model.SoundFilePath, component))
				{
					component.clip = null;
				}
				component.Stop();
			}
			else
			{
				if (!string.IsNullOrEmpty(Model.SoundFilePath))
				{
					Debug.LogErrorFormat("Audio file does not exists: {0}. I won't even try to decode it.", Model.SoundFilePath);
				}
				component.clip = null;
			}
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			component.clip = null;
		}
	}

	/// <summary>
	/// The FSM is stopped even if no player is connected.
	/// </summary>
	public void DisconnectPlayer()
	{
		trackingFSM.Stop();
		if (player != null)
		{
			player.OnPause -= Pause;
			player.OnPlay -= Play;
			player.OnStop -= Stop;
			player.OnRewind -= Rewind;
			player.OnClose -= Close;
			player = null;
			oggMaker?.StopAudioPlay();
			Debug.Log((object)"____________ DisconnectPlayer");
		}
	}

	public void ConnectRecorder(ITrackingViewRecorder recorder)
	{
		if (recorder != null)
		{
			if (player != null)
			{
				DisconnectPlayer();
			}
			this.recorder = recorder;
			this.recorder.OnRecord += Record;
			this.recorder.OnStop += Stop;
			this.recorder.OnClose += Close;
			Debug.Log((object)"____________ ConnectRecorder");
		}
	}

	public void DisconnectRecorder()
	{
		trackingFSM.Stop();
		if (recorder != null)
		{
			recorder.OnRecord -= Record;
			recorder.OnStop -= Stop;
			recorder.OnClose -= Close;
			recorder = null;
			Debug.Log((object)"____________ DisconnectRecorder");
		}
	}

	public void SetDisplaySetting(DisplaySetting setting)
	{
	}

	/// <summary>
	/// Stop is skipped if the FSM is already in the "Stopped" state. The playback position and task
	/// are reset in any case.
	/// </summary>
	private void Close()
	{
		if (trackingFSM.GetCurrentState().StateName() != "Stopped")
		{
			Stop();
		}
		playingFrameNumber = 0;
		work = WaitingTask;
		TurnOffSound();
	}

	private void TurnOffSound()
	{
		AudioSource component = GetComponent<AudioSource>();
		if (component != null)
		{
			if (component.isPlaying)
			{
				component.Stop();
			}
			component.time = 0f;
		}
	}

	private void LateUpdate()
	{
		work?.Invoke();
	}

	public void Pause()
	{
		trackingFSM.Pause();
	}

	public void Play()
	{
		trackingFSM.Play();
	}

	public void Stop()
	{
		trackingFSM.Stop();
	}

	public void Rewind(float time)
	{
		trackingFSM.Rewind(time);
	}

	public void Record()
	{
		trackingFSM.Record();
	}

	public void OnPause()
	{
		if ((UnityEngine.Object)GetComponent<AudioSource>() != (UnityEngine.Object)null && GetComponent<AudioSource>().isPlaying)
		{
			GetComponent<AudioSource>().Pause();
		}
		work = WaitingTask;
	}

	public void OnPlay()
	{
		if ((UnityEngine.Object)GetComponent<AudioSource>() != (UnityEngine.Object)null && (UnityEngine.Object)GetComponent<AudioSource>().clip != (UnityEngine.Object)null)
		{
			GetComponent<AudioSource>().Play();
		}
		// When resuming, the start time is moved back by the frame's timer. For example, with
		// realtime at 100 s and a frame at 2.5 s, start becomes 97.5, so playback continues at 2.5
		// s.
		if (playingFrameNumber == 0)
		{
			start_DateTime = Time.realtimeSinceStartup;
		}
		else
		{
			start_DateTime = Time.realtimeSinceStartup - (float)Model.GetFrame(playingFrameNumber).timer;
		}
		work = PlayingTask;
	}

	public void OnStop()
	{
		playingFrameNumber = 0;
		nextTimer = 0.0;
		work = WaitingTask;
		TurnOffSound();
	}

	/// <summary>
	/// Does nothing unless the current frame exists and the target time is not negative. It then
	/// snaps the camera, audio position and timers to the frame at rewindTo, and clears the
	/// player's Play flag.
	/// </summary>
	public void OnRewind(float rewindTo)
	{
		if (Model?.GetFrame(playingFrameNumber) != null && !(rewindTo < 0f))
		{
			int frameNumber = Model.GetFrameNumber(rewindTo);
			Frame frame = Model.GetFrame(frameNumber);
			if (frame != null)
			{
				if (frame.FOV > 0f && UnityHelpersShared.Camera3d != null)
				{
					UnityHelpersShared.Camera3d.fieldOfView = frame.FOV;
				}
				SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);
				if ((UnityEngine.Object)GetComponent<AudioSource>() != (UnityEngine.Object)null && (UnityEngine.Object)GetComponent<AudioSource>().clip != (UnityEngine.Object)null)
				{
					GetComponent<AudioSource>().time = rewindTo;
				}
				UpdateTime(rewindTo);
				playingFrameNumber = frameNumber;
				player.Play = false;
			}
		}
	}

	/// <summary>
	/// Replacing Model disposes the previous one. The sound file is named after the model. The
	/// microphone records into a non-looping one-second clip at 16000 Hz. If the encoder cannot
	/// start, the sound name is cleared so no audio is linked to the track.
	/// </summary>
	public void OnRecord()
	{
		Model = new TrackingModelImplementation();
		if (soundEnabled)
		{
			if (oggMaker == null)
			{
				oggMaker = new OGGMaker();
			}
			Model.SoundFileName = Model.Name;
			if (oggMaker.InitAudio(Model.SoundFilePath))
			{
				GetComponent<AudioSource>().clip = Microphone.Start(selectedDevice, loop: false, 1, 16000);
			}
			else
			{
				Model.SoundFileName = string.Empty;
				GetComponent<AudioSource>().clip = null;
			}
		}
		nextTimer = 0.0;
		work = RecordingTask;
		start_DateTime = Time.realtimeSinceStartup;
	}

	/// <summary>
	/// The audio must be flushed and the encoder closed before the save coroutine reads the sound
	/// file from disk.
	/// </summary>
	public void OnLeavingRecord()
	{
		EndWriteAudioFrames();
		TurnOffSound();
		StartCoroutine(SaveTrackToProject());
		StatActionType actionType = StatActionType.tool_track_create;
		Dictionary<string, string> param = new Dictionary<string, string>
		{
			{
				"duration",
				Model.Timer.ToString()
			}
		};
		Statistics.AddStat(actionType, param);
	}

	/// <summary>
	/// Any change asks the recorder to refresh, and the recorder then blocks its preview button
	/// while a save is running.
	/// </summary>
	public bool IsSaving
	{
		get
		{
			return _isSaving;
		}
		private set
		{
			if (_isSaving != value)
			{
				_isSaving = value;
				recorder?.RefreshUI();
			}
		}
	}

	/// <summary>
	/// Project and model are read once at the start, so a later Model change does not affect this
	/// save. An empty JSON result ends the save with no track added. The sound file is copied into
	/// memory. The preview wait sits outside the try/catch because C# forbids yield return in a try
	/// block that has a catch. If the preview fails, preview stays null.
	/// </summary>
	private IEnumerator SaveTrackToProject()
	{
		IsSaving = false;
		Project project = LoadedProject.Instance;
		TrackingModel model = Model;
		if (project == null || model == null)
		{
			yield break;
		}
		MemoryStream sound = null;
		MemoryStream preview = null;
		MemoryStream track;
		try
		{
			string path = model.SoundFilePath;
			string framesAsJSON = model.GetFramesAsJSON(path);
			if (string.IsNullOrEmpty(framesAsJSON))
			{
				yield break;
			}
			IsSaving = true;
			track = new MemoryStream(Encoding.Default.GetBytes(framesAsJSON));
			framesAsJSON = null;
			if (File.Exists(path))
			{
				using FileStream fs = File.OpenRead(path);
				sound = new MemoryStream();
				sound.SetLength(fs.Length);
				fs.Read(sound.GetBuffer(), 0, (int)fs.Length);
			}
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
			IsSaving = false;
			yield break;
		}
		yield return StartCoroutine(model.MakePreview(delegate(bool success)
		{
			if (success)
			{
				preview = model.Preview;
			}
		}));
		project.Prj4_AddTrack(model.Name, track, preview, sound);
		yield return new WaitForEndOfFrame();
		IsSaving = false;
	}

	private void WaitingTask()
	{
	}

	/// <summary>
	/// A late frame advances nextTimer by only one step, so later calls catch up. With nextTimer at
	/// 0.04 and elapsed time at 0.10, one frame is recorded and nextTimer becomes 0.08; the next
	/// call at 0.11 records again.
	/// </summary>
	private void RecordingTask()
	{
		float num = Time.realtimeSinceStartup - start_DateTime;
		if (num < nextTimer)
		{
			return;
		}
		nextTimer += framerate;
		WriteAudioFrames();
		Model.AddFrame(num);
		recorder.RecordTime = Model.Timer;
	}

	/// <summary>
	/// Playback ends when the frame index passes FramesCount or no frame is found. Only in the
	/// no-frame case is the camera reset to the frame at time 0 and the player told that playback
	/// finished.
	/// </summary>
	private void PlayingTask()
	{
		if (Model == null)
		{
			return;
		}
		Frame frame = Model.CalculateFrame(Time.realtimeSinceStartup - start_DateTime);
		playingFrameNumber = Model.GetFrameNumber(Time.realtimeSinceStartup - start_DateTime);
		if (playingFrameNumber >= Model.FramesCount || frame == null)
		{
			player.Play = false;
			Stop();
			if (frame == null)
			{
				frame = Model.CalculateFrame(0.0);
				if (frame == null)
				{
					return;
				}
				if (frame.FOV > 0f && UnityHelpersShared.Camera3d != null)
				{
					UnityHelpersShared.Camera3d.fieldOfView = frame.FOV;
				}
				SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);
				UpdateTime(0.0);
				player.OnPlayFinished();
			}
			return;
		}
		if (frame.FOV > 0f && UnityHelpersShared.Camera3d != null)
		{
			UnityHelpersShared.Camera3d.fieldOfView = frame.FOV;
		}
		SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up);
		UpdateTime(Time.realtimeSinceStartup - start_DateTime);
	}

	private void UpdateTime(double timer)
	{
		if (!(player == null) && Model != null)
		{
			player.PlaybackTime = timer;
			player.RemainTime = Model.Timer - timer;
		}
	}

	/// <summary>
	/// Runs on every recorded frame but acts only once the non-looping microphone clip has stopped,
	/// which means the one-second clip is full. It copies the clip, restarts the microphone at
	/// once, and scales each sample by 32767 into 16-bit values for the encoder.
	/// </summary>
	private void WriteAudioFrames()
	{
		if ((oggMaker != null && !oggMaker.b_LoadDllSucsess) || !soundEnabled || Microphone.IsRecording(selectedDevice) || GetComponent<AudioSource>().clip == null)
		{
			return;
		}
		if (oggMaker == null)
		{
			oggMaker = new OGGMaker();
		}
		if (samples == null)
		{
			samples = new float[GetComponent<AudioSource>().clip.samples * GetComponent<AudioSource>().clip.channels];
			samplesShort = new short[GetComponent<AudioSource>().clip.samples * GetComponent<AudioSource>().clip.channels];
		}
		GetComponent<AudioSource>().clip.GetData(samples, 0);
		GetComponent<AudioSource>().clip = Microphone.Start(selectedDevice, loop: false, 1, 16000);
		for (int i = 0; i < samples.Length; i++)
		{
			samplesShort[i] = (short)(samples[i] * 32767f);
		}
		oggMaker.AddAudioFramePC(samplesShort, samplesShort.Length);
	}

	/// <summary>
	/// Converts only the samples up to the microphone's current position, since the last clip is
	/// only partly filled. It then stops the device. The encoder is closed even when sound is
	/// disabled.
	/// </summary>
	private void EndWriteAudioFrames()
	{
		if (soundEnabled)
		{
			AudioClip clip = GetComponent<AudioSource>().clip;
			if (clip == null)
			{
				return;
			}
			if (samples == null)
			{
				samples = new float[clip.samples * clip.channels];
				samplesShort = new short[clip.samples * clip.channels];
			}
			int position = Microphone.GetPosition(selectedDevice);
			clip.GetData(samples, 0);
			for (int i = 0; i < position; i++)
			{
				samplesShort[i] = (short)(samples[i] * 32767f);
			}
			Microphone.End(selectedDevice);
			oggMaker?.AddAudioFramePC(samplesShort, position);
		}
		oggMaker?.CloseAudio();
	}

	public TrackingPresenter()
	{
	}
}
