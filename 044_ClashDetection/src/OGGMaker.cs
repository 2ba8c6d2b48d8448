/*
 * Connects Unity audio with native functions from the codec library. For recording, InitAudio
 * opens an audio output, AddAudioFramePC pushes blocks of 16-bit samples through a reusable
 * unmanaged buffer, and CloseAudio ends the output. For playback, DecodeAudio has the library
 * decode a sound file into a temp file, keeps that file open, and wraps it in a streaming
 * AudioClip whose read and position callbacks pull samples starting at nAudioPosition. After
 * InitAudio throws, b_LoadDllSucsess makes AddAudioFramePC, StopAudioPlay, DecodeAudio and
 * CloseAudio do nothing until InitAudio is called again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using UnityEngine;

public class OGGMaker {
    IntPtr samples_buf = IntPtr.Zero;
    int samples_buf_size;

    public bool b_LoadDllSucsess = true; 
    string decodedAudioPath = string.Empty;
    string _soundClipPath;

    FileStream audioStream;
    long nAudioPosition = 0;

    [DllImport("codec", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_encodeA(IntPtr samples_buf, int lenght);

    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_initA(IntPtr filenameA);

    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    private static extern void av_vim_closeA();

    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_AudioDecodeFileToFile(IntPtr inFilename, IntPtr outFilename);


    /// <summary>
    /// Any exception, such as the library failing to load, clears the load flag. A negative return
    /// code only logs and returns false.
    /// </summary>
    public bool InitAudio(string tempPath) {

        try {
            b_LoadDllSucsess = true;
            int result = av_vim_initA(Marshal.StringToHGlobalAnsi(tempPath));
            if (result < 0) {
                DebugConsole.LogError("Init audio failed return code: {0}, filenameA: {1}, ", result, tempPath);
                return false;
            }

        } catch (Exception e) {
            b_LoadDllSucsess = false;
            DebugConsole.LogError("Exception while InitAudio: {0}", e);
            return false;
        }
        return true;
    }
    public bool AddAudioFrameOSX(float[] shortSamples, int position) {/*do nothing*/ return false; }

    /// <summary>
    /// position is the number of samples taken from shortSamples and passed as the length, so it
    /// must not exceed the array length. The buffer is allocated on first use and reallocated only
    /// when a larger array arrives; 1024 samples need 2048 bytes.
    /// </summary>
    public bool AddAudioFramePC(short[] shortSamples, int position) {
        if (!b_LoadDllSucsess) return false;
        try {
            if (samples_buf == IntPtr.Zero) {
                samples_buf_size = shortSamples.Length * 2;
                samples_buf = Marshal.AllocHGlobal(samples_buf_size);
            }

            if (samples_buf_size < shortSamples.Length * 2) {
                Marshal.FreeHGlobal(samples_buf);
                samples_buf_size = shortSamples.Length * 2;
                samples_buf = Marshal.AllocHGlobal(samples_buf_size);
            }

            Marshal.Copy(shortSamples, 0, samples_buf, position);
            int result = av_vim_encodeA(samples_buf, position);
            // Here zero also counts as failure, whereas the other native calls treat only negative
            // codes that way.
            if (result <= 0) {
                UnityEngine.Debug.LogErrorFormat("error was occurred in av_vim_encodeA\nresult code: {0}", result);
                return false;
            }
        } catch (Exception ex) {
            UnityEngine.Debug.LogException(ex);
            return false;
        }
        return true;
    }

    public void StopAudioPlay() {
        if (!b_LoadDllSucsess) return;
        try {
            if (audioStream != null) {
                audioStream.Dispose();
                audioStream = null;
            }
            CloseAudio();
        } catch (Exception ex) {
            DebugConsole.LogError("Exception while StopAudioPlay: {0}", ex);
        }
    }

    /// <summary>
    /// Playback restarts from sample 0 on every call. Decoding runs only for a new path or when no
    /// stream is open, so repeat calls on the same file reuse the decoded data.
    /// </summary>
    public bool DecodeAudio(string soundClipPath, AudioSource audioSource) {
        if (!b_LoadDllSucsess) return false;
        if (audioSource == null) return false;
        try {
            if (string.IsNullOrEmpty(soundClipPath) || !File.Exists(soundClipPath)) {
                return false;
            }

            nAudioPosition = 0;
            if (_soundClipPath != soundClipPath || audioStream == null) {
                _soundClipPath = soundClipPath;
                audioSource.Stop();
                audioSource.clip = null;

                if (audioStream != null) {
                    audioStream.Dispose();
                    audioStream = null;
                }

                // Every decode writes to the same temp file, so only one decoded sound is
                // available at a time.
                decodedAudioPath = Path.Combine(Path.GetTempPath(), "samples.bin");

                IntPtr p_soundClipPath = Marshal.StringToHGlobalAnsi(soundClipPath);
                IntPtr p_decodedAudioPath = Marshal.StringToHGlobalAnsi(decodedAudioPath);
                int result = av_vim_AudioDecodeFileToFile(p_soundClipPath, p_decodedAudioPath);
                if (result < 0) {
                    Debug.LogErrorFormat("audio decode was failed (return code: {0})\n'{1}' => '{2}'", result, soundClipPath, decodedAudioPath);
                    return false;
                }
                Debug.LogFormat("audio was decoded:\n'{0}' => '{1}'", soundClipPath, decodedAudioPath);
                // The stream stays open after this method returns, because OnAudioRead reads from
                // it while the clip plays; StopAudioPlay or a new decode disposes it.
                audioStream = File.OpenRead(decodedAudioPath);
                audioSource.clip = CreateClip(decodedAudioPath, audioStream);
            }

            // Clips are named after the decoded path, so if the source holds a clip with another
            // name, it is replaced with one on the current stream.
            if (audioSource.clip != null && audioSource.clip.name != decodedAudioPath) {
                audioSource.clip = CreateClip(decodedAudioPath, audioStream);
            }

            return true;
        } catch (Exception ex) {
            audioSource.Stop();
            audioSource.clip = null;
            Debug.LogException(ex);
            return false;
        }
    }

    public void CloseAudio() {
        if (!b_LoadDllSucsess) return;
        try {
            av_vim_closeA();
            if (samples_buf != IntPtr.Zero) {
                Marshal.FreeHGlobal(samples_buf);
            }
            samples_buf = IntPtr.Zero;
        } catch (Exception ex) {
            DebugConsole.LogError("Exception while CloseAudio: {0}", ex);
        }
    }

    /// <summary>
    /// For example, 64000 bytes give 16000 samples, which is one second of sound. If creation
    /// fails, the error is logged and null is returned.
    /// </summary>
    private AudioClip CreateClip(string name, Stream stream) {
        try {
            // The sample count is the stream length at 4 bytes per sample, with 1 channel at
            // 16000 Hz, streamed through the read and position callbacks.
            var audioClip = AudioClip.Create(name,
            (int)stream.Length / 4,
            1,
            16000,
            true,
            OnAudioRead,
            OnAudioSetPosition);
            return audioClip;
        } catch (Exception ex) {
            Debug.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// byte1 is the high byte, so 0x01 and 0x02 give 0x0102, which is 258.
    /// </summary>
    private short ToShort(byte byte1, byte byte2) {
        return (short)((byte1 << 8) | (byte2));
    }

    /// <summary>
    /// Unity asks for data.Length samples, and each sample takes 4 bytes from the file, so 4096
    /// samples read 16384 bytes starting at nAudioPosition.
    /// </summary>
    void OnAudioRead(float[] data) {
        if (!b_LoadDllSucsess) return;
        if (audioStream == null) return;

        var positionInBytes = nAudioPosition;

        byte[] bytearr = new byte[data.Length * 4];
        long curBytesPos = 0;

        long lengthRemain = (audioStream.Length - positionInBytes) > bytearr.Length
                            ? bytearr.Length
                            : audioStream.Length - positionInBytes;
        // The position is not advanced here, so later reads also return silence until the position
        // is set again.
        if ((positionInBytes + data.Length * 4) > audioStream.Length) {
            //here we will fill with zero, to play sound till the end of the file
            for (int i = 0; i < data.Length; i++) {
                data[i] = 0;
            }
            return;
        }

        audioStream.Seek(positionInBytes, SeekOrigin.Begin);
        // Read can return fewer bytes than requested, so the loop continues until the whole block
        // is filled.
        while (curBytesPos < lengthRemain) {
            var bytesRemain1 = lengthRemain - curBytesPos;
            curBytesPos += audioStream.Read(bytearr, (int)curBytesPos, (int)(bytesRemain1));
        }

        nAudioPosition += curBytesPos;
        for (int i = 0; i < data.Length; i++) {
            // Each group of 4 bytes is read as a float in the machine's byte order and then scaled
            // by 256.
            data[i] = 256.0f * BitConverter.ToSingle(bytearr, i * 4);
        }
    }

    /// <summary>
    /// Converts a sample index to a byte offset at 4 bytes per sample, so sample 16000 maps to byte
    /// 64000.
    /// </summary>
    void OnAudioSetPosition(int newPosition) {
        nAudioPosition = newPosition * 4;
    }
}
