// The viewer's video and voice, through the codec stand-in over FFmpeg, on the started viewer ("Viewer"
// collection):
//  1. a camera track exported as a video (VideoTrackExporter, its path from the video save dialog, the track's voice
//     beside the frames): FFmpeg's probe reads it back at the dialog's quality with a frame for each step of the track
//     (nothing in the viewer hands the dialog's path to the exporter: the track screen's export button is disabled);
//  2. a track's voice recorded (OGGMaker, handed the microphone's samples as TrackingPresenter hands them) and decoded
//     for playback (TrackingPresenter.ConnectSound): the clip has the samples recorded;
//  3. a cancelled video save dialog writes nothing;
//  4. a track's voice opened from the project (TrackingModel.SetFramesAsync, as the video screen opens it) over a
//     longer file of its name in the cache is the voice saved.
//  5. a video export stopped (VideoTrackExporter.StopExport) while its track exports ends once, idle.
extern alias viewer;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using V = viewer::aux;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class TrackMediaTests : IDisposable
    {
        const string SaveFolder = "PCNATIVEDIALOGS_SAVE_FOLDER";
        readonly StartedViewer viewer;
        readonly string folder = Path.Combine(Path.GetTempPath(), "track_" + Guid.NewGuid().ToString("N"));
        readonly viewer::settings.ApplicationOptions settings = V.Singleton<viewer::SettingsService>.Instance.CurrentSettings;
        readonly viewer::settings.ApplicationOptionsBase.VideoResolutionEnum quality;

        public TrackMediaTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            quality = settings.VideoResolution;
            Directory.CreateDirectory(folder);
            // the scene's event system and iGUI root, whose input a native dialog blocks while it is open
            if (iGUI.iGUIRoot.instance == null)
                new GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>().guiSkin = ScriptableObject.CreateInstance<GUISkin>();
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SaveFolder, null);
            settings.VideoResolution = quality;
            Directory.Delete(folder, true);
        }

        /// <summary>A camera track recorded at the times given (TrackingModel.AddFrame, the camera's pose at each).</summary>
        static viewer::TrackingModelImplementation Track(params double[] times)
        {
            var model = new viewer::TrackingModelImplementation();
            foreach (var t in times)
                model.AddFrame(t);
            return model;
        }

        /// <summary>The track's voice recorded as TrackingPresenter records it (OnRecord names the sound file after the
        /// track; each full microphone clip, then the part of the last one filled, as 16-bit samples): a tone of half the
        /// full scale; how many samples.</summary>
        static int Record(viewer::TrackingModelImplementation model, params int[] clips)
        {
            model.SoundFileName = model.Name;
            var maker = new viewer::OGGMaker();
            Assert.True(maker.InitAudio(model.SoundFilePath));
            var samples = new short[16000];
            int n = 0;
            foreach (var position in clips)
            {
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (short)(0.5f * Mathf.Sin((n + i) * 0.05f) * 32767f);
                Assert.True(maker.AddAudioFramePC(samples, position));
                n += position;
            }
            maker.CloseAudio();
            return n;
        }

        static (bool, string) SaveVideoDialog(string name)
        {
            (bool, string)? answer = null;
            viewer::NativeDialogs.ShowSaveVideoDialog((ok, path) => answer = (ok, path), name, "MP4 video|*.mp4", "mp4");
            Assert.NotNull(answer);
            Assert.False(viewer::NativeDialogs.IsNativeDialogVisible);
            return answer.Value;
        }

        static string Probe(string file, string stream, string entries)
        {
            var psi = new ProcessStartInfo("ffprobe", $"-v error -count_frames -select_streams {stream} -show_entries stream={entries} -of csv=p=0 \"{file}\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void A_camera_track_exported_as_a_video_has_the_dialogs_quality_a_frame_each_step_and_its_voice()
        {
            using var model = Track(0, 0.1, 0.21); // at 1/25 s a frame: 0, 0.04, ... 0.20
            Record(model, 3200);
            settings.VideoResolution = viewer::settings.ApplicationOptionsBase.VideoResolutionEnum.P360; // the quality the dialog proposes
            Environment.SetEnvironmentVariable(SaveFolder, folder);
            var (ok, path) = SaveVideoDialog(model.Name);
            Assert.True(ok);
            Assert.Equal(Path.Combine(folder, model.Name + ".mp4"), path);

            var exporter = V.Singleton<viewer::VideoTrackExporter>.Instance;
            (bool, int, int)? end = null;
            Action<bool, int, int> ended = (failed, exported, errors) => end = (failed, exported, errors);
            exporter.OnEndExportMovie += ended;
            try
            {
                exporter.AddMovie2Export(path, model);
                for (int i = 0; i < 300 && end == null; i++)
                    viewer.Frames(1);
            }
            finally { exporter.OnEndExportMovie -= ended; }

            Assert.Equal((false, 1, 0), end);
            Assert.Equal("640,360,6", Probe(path, "v:0", "width,height,nb_read_frames"));
            Assert.Equal("16000,0.200000", Probe(path, "a:0", "sample_rate,duration"));
        }

        [Fact]
        public void A_video_export_stopped_while_its_track_exports_ends_once()
        {
            using var model = Track(0, 1);
            Record(model, 3200);
            var exporter = V.Singleton<viewer::VideoTrackExporter>.Instance;
            var ends = 0;
            Action<bool, int, int> ended = (failed, exported, errors) => ends++;
            exporter.OnEndExportMovie += ended;
            try
            {
                exporter.AddMovie2Export(Path.Combine(folder, "stopped.mp4"), model);
                for (int i = 0; i < 300 && exporter.state != viewer::VideoTrackExporter.State.Exporting; i++)
                    viewer.Frames(1);
                exporter.StopExport(); // the user's cancel amid the track
                viewer.Frames(30);
            }
            finally { exporter.OnEndExportMovie -= ended; }

            Assert.Equal(1, ends);
            Assert.Equal(viewer::VideoTrackExporter.State.IDLE, exporter.state);
        }

        [Fact]
        public void A_voice_recorded_for_a_track_plays_back_with_the_samples_recorded()
        {
            using var model = Track(0, 1);
            int recorded = Record(model, 16000, 16000, 5000); // two full microphone clips, the last cut short
            var presenter = V.Singleton<viewer::TrackingPresenter>.Instance;
            presenter.Model = model;

            presenter.ConnectSound();

            var clip = presenter.GetComponent<AudioSource>().clip;
            Assert.NotNull(clip);
            Assert.Equal((recorded, 1, 16000), (clip.samples, clip.channels, clip.frequency));
            var played = new float[1600];
            clip.GetData(played, 0);
            Assert.InRange(played.Max(), 0.45f, 0.55f); // the tone as loud as recorded
        }

        [Fact]
        public void A_tracks_voice_opened_over_a_longer_file_of_its_name_is_the_voice_saved()
        {
            using var prj = ViewerProject.Write();
            var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
            try
            {
                Assert.True(res.IsOk, res.ToString());
                // a track with its voice saved to the project as TrackingPresenter saves it (its frames, a preview, the voice)
                using var model = Track(0, 1);
                Record(model, 16000, 5000);
                var sound = File.ReadAllBytes(model.SoundFilePath);
                var preview = new MemoryStream();
                new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[4 * 4 * 3], 4, 4, StbImageWriteSharp.ColorComponents.RedGreenBlue, preview, 90);
                var project = viewer::LoadedProject.Instance;
                Assert.True(project.Prj4_AddTrack(model.Name, new MemoryStream(System.Text.Encoding.Default.GetBytes(model.GetFramesAsJSON(model.SoundFilePath))), preview, new MemoryStream(sound)));
                // an earlier, longer take of its name left in the cache
                File.WriteAllBytes(model.SoundFilePath, sound.Concat(sound).ToArray());

                // opened as the video screen opens it
                using var opened = new viewer::TrackingModelImplementation();
                var done = false;
                opened.SetFramesAsync(Assert.Single(project.GetTracks(), t => t.path.Last() == model.Name), () => done = true);
                for (int i = 0; i < 300 && !done; i++)
                    viewer.Frames(1);

                Assert.True(opened.isLoaded);
                Assert.Equal(model.SoundFilePath, opened.SoundFilePath);
                Assert.Equal(sound, File.ReadAllBytes(opened.SoundFilePath));
            }
            finally { ViewerProject.CloseFully(viewer); }
        }

        [Fact]
        public void A_cancelled_video_save_dialog_writes_nothing_and_keeps_the_quality()
        {
            Environment.SetEnvironmentVariable(SaveFolder, null); // the user closes the dialog

            var (ok, path) = SaveVideoDialog("Cancelled");

            Assert.False(ok);
            Assert.Equal(string.Empty, path);
            Assert.Equal(quality, settings.VideoResolution);
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
