/*
 * Plays a VideoClip through a VideoPlayer into a RenderTexture shown by a RawImage. Play creates
 * the texture on first use from that clip's size and can size the RawImage to the clip. It then
 * prepares the player and restarts playback. Dispose stops the player and releases the texture, so
 * the next Play creates a new one. Player errors are logged, and loop-point events are re-raised
 * as OnLoopPointReached.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using UnityEngine.Video;
using aux;

public class VideoPlayerComponent : MonoBehaviour
{

    [SerializeField] RawImage screen;
    [SerializeField] VideoPlayer player;
    [SerializeField] bool allowResize = true;

    RectTransform _screenRT;

    VideoClip clip;
    RenderTexture texture;

    RectTransform screenRT
    {
        get
        {
            if (_screenRT == null)
            {
                // The cast result is cached after the first access.
                _screenRT = screen.transform as RectTransform;
            }

            return _screenRT;
        }
    }

    public double Time
    {
        get { return player.time; }
    }

    public event Action OnLoopPointReached;

    void Awake()
    {
        player.errorReceived += Player_errorReceived;
        player.loopPointReached += x => OnLoopPointReached?.Invoke();
    }

    public void Play(VideoClip clip, bool isLooping = true)
    {
        this.clip = clip;

        // A null clip empties and stops the player. The texture and the RawImage size stay as they
        // were.
        if (clip == null)
        {
            player.clip = null;
            player.Stop();
            return;
        }

        TryToInitTexture();
        ResizeRawImage();

        player.clip = clip;
        player.isLooping = isLooping;

        player.Prepare();

        if (player.isPlaying) player.Stop();
        player.Play();
    }

    public void SetRotation(float angle)
    {
        screen.transform.rotation = Quaternion.Euler(0, 0, angle);
    }

    public void Stop()
    {
        player.Stop();
    }

    public void Dispose()
    {
        player.Stop();
        ClearTexture();
    }

    void TryToInitTexture()
    {
        // Created only while no texture exists, so later clips render into a texture sized from
        // the first clip until Dispose clears it.
        if (texture == null)
        {
            texture = TextureHelper.GetRenderTexture("Video player", true,
                (int) clip.width, (int) clip.height);

            player.targetTexture = texture;
            screen.texture = texture;
        }
    }

    void ClearTexture()
    {
        if (texture != null)
        {
            TextureHelper.ReleaseRenderTexture(texture);
            texture = null;
        }
    }

    void ResizeRawImage()
    {
        // Sets the RawImage to the clip's pixel size, for example 1920 by 1080.
        if (clip != null && allowResize)
        {
            screenRT.sizeDelta = new Vector2(clip.width, clip.height);
        }
    }

    void Player_errorReceived(VideoPlayer source, string message)
    {
        Debug.LogError("Video player recieved error. " + message);
    }
}
