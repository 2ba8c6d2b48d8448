using System.IO;
using System.Collections.Generic; // List
using System.Collections;
using System;
using System.Linq;
using ralveto;
using static ralveto.Project;
using UnityEngine;

/*=========================== TRACKING MODEL INTERFACE  ===========================*/
public interface TrackingModel : IDisposable {

    /// <summary>
    /// Camera path track model; it owns resources and must be disposed.
    /// </summary>
    Track ProjectPresentTrack { get; }
    /// <summary>
    /// Preview image kept both as raw stream data and as a texture.
    /// </summary>
    MemoryStream Preview { get; }
    Texture2D PreviewAsTexture { get; }
    string Name { get; }

    // Sound respective methods

    string SoundFileName { get; set; }
    /// <summary>
    /// Path is read-only; only the sound file name can be set.
    /// </summary>
    string SoundFilePath { get; }

    // Other related methods and info about frames

    int FramesCount { get; }
    /// <summary>
    /// Serializes the frames to JSON together with the sound to play.
    /// </summary>
    string GetFramesAsJSON(string SoundForPlay);

    /**
     * @brief When all data is set it becomes true
     */
    bool isLoaded { get; }

    /**
      * @brief Copies frames from the track to the model
      * @param [in] presentTrack track from project
      */
    void SetFrames(Track presentTrack);

    /**
     * @brief Starts calculation current information from track
     * @param [in] onFinish function what will be called
     *                          after method finished
     */
    void SetFramesAsync(Track presentTrack, Action onFinish);

    /**
     * @brief Get frame based on time using copy from track method
     * @param [in] time for which we need to get frame from track
     * @return Frame for a certain time
     */
    Frame CalculateFrame(double time);

    /**
     * @brief Get frame number for certain time
     * @param [in] time from track shift for which we need to get frame number
     * @return frames number for specific moment in track
     */
    int GetFrameNumber(double time);

    /**
     * @brief Get frame by frame number
     * @param [in] frameNumber
     * @return the frame with the corresponding number
     */
    Frame GetFrame(int frameNumber);

    /**
     * @brief Get frame by time
     * @param [in] time
     * @return the frame for corresponding time
     */
    Frame GetFrame(double time);

    /**
     * @brief Gets all frames
     * @return all frames
     */
    List<Frame> GetFrames();

    /**
     * @brief Adds single frame to the track
     * @param [in] framerate
     */
    void AddFrame(double framerate);

    /**
     * @brief Make preview from current model
     * @param [in] success the function to be called after creation of preview
     * @return Return true if preview was done well, else returns false
     */
    System.Collections.IEnumerator MakePreview(Action<bool> success);

    /**
     * @brief Get overall time of track trhong all frames
     * @return overall time of track
     */
    double Timer { get; }

    /*=========================== END  ===========================*/
}
