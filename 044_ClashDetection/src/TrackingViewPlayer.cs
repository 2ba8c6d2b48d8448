/*
 * Contract for a playback view: it raises close, play, stop and pause events and a rewind with a
 * float. It holds visibility, a play state and the playback and remaining times. Play can be set
 * through the property or through SetPlay, and OnPlayFinished is called on the view.
 */
using System.Collections.Generic; // List
using System;
using UnityEngine;
using static ralveto.Project;

/*=========================== ViewPlayer INTERFACE  ===========================*/
public interface TrackingViewPlayer {

    event Action OnClose;
    event Action OnPlay;
    event Action OnStop;
    event Action OnPause;
    event Action<float> OnRewind;
    bool Visible { get; set; }
    bool Play { get; set; }

    void OnPlayFinished();
    void SetPlay(bool value);

    double PlaybackTime { get; set; }
    double RemainTime { get; set; }
}
/*=========================== END  ===========================*/
