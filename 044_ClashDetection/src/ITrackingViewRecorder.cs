/*
 * Contract for a recorder view: it raises close, record and stop events, exposes visibility and a
 * record time as a double, and redraws through RefreshUI.
 */
using System;

/*=========================== ViewRecorder INTERFACE  ===========================*/
public interface ITrackingViewRecorder {

    event Action OnClose;
    event Action OnRecord;
    event Action OnStop;
    bool Visible { get; set; }
    double RecordTime { get; set; }

    void RefreshUI();

    /*=========================== END  ===========================*/
}
