/*
 * Wraps native encoder functions from the codec library that write video frames, with an optional
 * sound file, to the given output path. Init passes both paths as ANSI strings, opens the encoder
 * and allocates one unmanaged frame buffer of width*height*3 bytes. AddFrame copies each frame
 * into that buffer and encodes it. CloseAvi closes the output, frees the buffer and deletes the
 * sound file. The isCreated flag gates these calls, so AddFrame and CloseAvi do nothing before a
 * successful Init.
 */
using System.IO;
using UnityEngine;
using System.Runtime.InteropServices;
using System;

public class AVIMaker
{
    int aviWidth = 640;
    int aviHeight = 400;
    int bit_rate = 2048000;
    bool isCreated = false;
    IntPtr in_buffer = IntPtr.Zero;


    string inputFile;
    string soundFile;

    public AVIMaker(int w, int h, int BitRate, string WEBMpath,string SoundFile) {

        aviWidth = w;
        aviHeight = h;

        bit_rate = BitRate;
        inputFile = WEBMpath;
        soundFile = SoundFile;
    }

    public bool Init() {
        if (inputFile == null) {            
            return false;
        }

        var inputFileAnsi = Marshal.StringToHGlobalAnsi(inputFile);
        var soundFileAnsi = IntPtr.Zero;
        try {
            // The sound path is passed only when it is non-empty and the file exists; otherwise,
            // or if the check throws, the encoder gets IntPtr.Zero and runs without sound.
            soundFileAnsi = (string.IsNullOrEmpty(soundFile) || !File.Exists(soundFile)) ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(soundFile);
        } catch {
            soundFileAnsi = IntPtr.Zero;
        }

        int result = av_vim_init_encoder(aviWidth, aviHeight, bit_rate, inputFileAnsi, soundFileAnsi);
        // Negative return codes count as failure, and Init then leaves isCreated false.
        if (result < 0) {
            DebugConsole.LogError("Initiation AVI error: {0}", result);
            return false;
        }
        // Three bytes per pixel, so the default 640x400 frame needs 768000 bytes.
        in_buffer = Marshal.AllocHGlobal(aviWidth * aviHeight * 3);
        isCreated = true;
        return true;
    }

    /// <summary>
    /// Each frame must be no longer than the buffer Init allocated. Before Init succeeds this
    /// returns true without encoding, so callers keep going.
    /// </summary>
    public bool AddFrame(byte[] bytes) {
        if (!isCreated) {
            return true;
        }
        Marshal.Copy(bytes, 0, in_buffer, bytes.Length);
        int result = av_vim_encode(in_buffer);
        if (result < 0) {
            Debug.Log(string.Format("Error code = {0}", result.ToString()));

            return false;
        }
        return true;
    }


    public void CloseAvi() {

        if (!isCreated) {
            return;
        }
        Debug.Log("Close AVI");
        Debug.Log("Sound file: " + soundFile);

        av_vim_close_file();
        Marshal.FreeHGlobal(in_buffer);
        isCreated = false;

        // The sound file is deleted once the output is closed, so the sound track is used for one
        // recording only.
        if (File.Exists(soundFile)) {
            File.Delete(soundFile);
        }
    }


    [DllImport("codec", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_init_encoder(int width, int height, int bit_rate, IntPtr filename, IntPtr filenameAudio);

    [DllImport("codec", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_encode(IntPtr in_buffer);


    [DllImport("codec", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern void av_vim_close_file();



}
