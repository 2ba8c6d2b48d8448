/*
 * A playback state machine that holds a Stopped, a Paused, a Playing and a Recording state. Each
 * command (Play, Pause, Stop, Rewind, Record) is handed to the current State together with the
 * machine. The state can then switch the machine through SetState and report through the On*
 * overrides, which forward to the presenter.
 */
using UnityEngine;

public class TrackingFSM : TrackingActions {

	State itsState;
	Stopped itsStoppedState;
	Paused itsPausedState;
	Playing itsPlayingState;
    Recording itsRecordingState;

	TrackingPresenter presenter;
	static string itsVersion =  "0.1"; 

	public TrackingFSM(TrackingPresenter presenter){
		
		itsStoppedState = new Stopped ();
		itsPausedState = new Paused();
		itsPlayingState = new Playing ();
        itsRecordingState = new Recording();
		
		// A new machine starts in Stopped. The four state objects are created once and reused by
		// reference.
		itsState = itsStoppedState; 

		this.presenter = presenter;
	}

	
	public string GetVersion(){
		return itsVersion;
	}

	public string GetCurrentStateName(){
		return itsState.StateName();
	}


	public State GetCurrentState(){
		return itsState;
	}

	public State GetItsStoppedState(){
		return itsStoppedState;
	}

	public State GetItsPausedState(){
		return itsPausedState;
	}

	public State GetItsPlayingState(){
		return itsPlayingState;
	}

    public State GetItsRecordingState()
    {
        return itsRecordingState;
    }

    /// <summary>
    /// Accepts any State without checks, so the caller decides which transitions are allowed.
    /// </summary>
    public void SetState (State value)
	{
		itsState = value;
	}

    public void Record()
    {
        itsState.Record(this);

    }

    public void Pause(){
		itsState.Pause (this);

	}

	public void Rewind(float rewindTo){
		itsState.Rewind (this, rewindTo);
	}

	public void Stop(){
		itsState.Stop (this);

	}

	public void Play(){
		itsState.Play (this);

	}

	public override void OnPlay(){
		presenter.OnPlay ();

	}

	public override void OnStop(){
		presenter.OnStop ();
	}

	public override void OnPause(){
		presenter.OnPause ();
	}

	public override void OnRewind(float rewindTo){
		presenter.OnRewind (rewindTo);
	}

    public override void OnRecord()
    {
        presenter.OnRecord();
    }

    public override void OnLeavingRecord()
    {
        presenter.OnLeavingRecord();
    }


}
