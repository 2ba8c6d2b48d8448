/*
 * Plays one of two serialized clips, or any given clip, through the AudioSource on the same
 * GameObject. It looks the AudioSource up on every access, so each member quietly does nothing
 * when none is attached.
 */
using UnityEngine;

public class AudioPlayer : MonoBehaviour
{
    [SerializeField]
    private AudioClip audioTakeScreenshot;
    [SerializeField]
    private AudioClip audioNewMessage;


    /// <summary>
    /// Proxy for the AudioSource clip. It reads null when there is no source, and the setter skips
    /// the write when there is no source or the clip is unchanged.
    /// </summary>
    public AudioClip Clip {
        get {
            if (GetComponent<AudioSource> () != null) {
                return GetComponent<AudioSource>().clip;
            }
            else {
                return null;
            }
        }
        set {
            if (GetComponent<AudioSource> () == null || GetComponent<AudioSource>().clip == value)
                return;

            GetComponent<AudioSource>().clip = value;
        }
    }

    /// <summary>
    /// Plays only when both the clip and the AudioSource exist. Otherwise it logs a warning and
    /// leaves the current clip as it was.
    /// </summary>
    public void Play(AudioClip clip)
    {
        if(clip != null && GetComponent<AudioSource>() != null)
        {
            Clip = clip;
            GetComponent<AudioSource>().Play();
        }
        else
            Debug.LogWarning("something is wrong with the sound or player");
    }

    public void Stop()
    {
        if (GetComponent<AudioSource> () == null) {
            return;
        }

        GetComponent<AudioSource>().Stop();
        // Clearing the clip after stopping makes the Clip getter read null until the next Play.
        GetComponent<AudioSource>().clip = null;
    }

    public void Pause()
    {
        if (GetComponent<AudioSource> () == null) {
            return;
        }

        GetComponent<AudioSource>().Pause();
    }

    public void PlayScreenShot()
    {
        this.Play(audioTakeScreenshot);
    }

    public void PlayNewMessage()
    {
        this.Play(audioNewMessage);
    }
}
