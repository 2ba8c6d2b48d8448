/*
 * Implements a state pattern for the tracking recorder: each State subclass handles the Record,
 * Pause, Rewind, Stop and Play events for one mode. A handled event calls the matching hook on the
 * TrackingFSM it receives, then switches that machine to the next state taken from its getters.
 * Events a state does not override fall through to the base class, which throws TrackingFSMError.
 * Hooks run before SetState, so inside a hook the machine still reports the old state.
 */
using System;

public abstract class State {
    public abstract string StateName ();

    //virtual methods available on all states
    public virtual void Record(TrackingFSM name) { throw new TrackingFSMError ("Record", name.GetCurrentState ()); }
    public virtual void Pause(TrackingFSM name) { throw new TrackingFSMError ("Pause", name.GetCurrentState ()); }
    public virtual void Rewind(TrackingFSM name, float rewindTo) { throw new TrackingFSMError ("Rewind", name.GetCurrentState ()); }
    public virtual void Stop(TrackingFSM name) { throw new TrackingFSMError ("Stop", name.GetCurrentState ()); }
    public virtual void Play(TrackingFSM name) { throw new TrackingFSMError ("Play", name.GetCurrentState ()); }

}

public class Stopped : State
{
    public override string StateName()
    {
        return "Stopped";
    }

    public override void Record(TrackingFSM name)
    {
        name.OnRecord();
        //make sure to check what the next state should be and set it.
        name.SetState(name.GetItsRecordingState());
    }

    public override void Play(TrackingFSM name)
    {
        name.OnPlay();
        name.SetState(name.GetItsPlayingState());
    }

    /// <summary>
    /// Rewinding and stopping while stopped run their hooks but leave the machine in Stopped.
    /// </summary>
    public override void Rewind(TrackingFSM name, float rewindTo)
    {
        name.OnRewind(rewindTo);
    }

    public override void Stop(TrackingFSM name)
    {
        name.OnStop();
    }
}

public class Paused : State
{
    public override string StateName()
    {
        return "Paused";
    }

    public override void Stop(TrackingFSM name)
    {
        name.OnStop();
        name.SetState(name.GetItsStoppedState());
    }

    public override void Play(TrackingFSM name)
    {
        name.OnPlay();
        name.SetState(name.GetItsPlayingState());
    }

    public override void Rewind(TrackingFSM name, float rewindTo)
    {
        name.OnRewind(rewindTo);
    }
}

public class Playing : State
{
    public override string StateName()
    {
        return "Playing";
    }

    public override void Rewind(TrackingFSM name, float rewindTo)
    {
        this.Pause(name);//-> follow diagram, on rewind, first pause then rewind then resume as needed.
        // Pause has already switched the machine to Paused, so the rewind hook runs there and the
        // machine stays Paused; resuming needs a separate Play.
        name.OnRewind(rewindTo);
    }

    public override void Pause(TrackingFSM name)
    {
        name.OnPause();
        name.SetState(name.GetItsPausedState());
    }

    public override void Stop(TrackingFSM name)
    {
        name.OnStop();
        name.SetState(name.GetItsStoppedState());
    }
}

public class Recording : State
{
    public override string StateName()
    {
        return "Recording";
    }

    public override void Stop(TrackingFSM name)
    {
        // Recording-specific cleanup runs before the general stop hook.
        name.OnLeavingRecord();
        name.OnStop();
        name.SetState(name.GetItsStoppedState());
    }

    public override void Record(TrackingFSM name)
    {
        // A second Record turns recording off by taking the same path as Stop.
        Stop(name);
    }

}

public class TrackingFSMError : ApplicationException
{
    private static string message = "Undefined transition from state: {0} with event: {1}.";

    /// <summary>
    /// Example: Pause while Stopped produces "Undefined transition from state: Stopped with event:
    /// Pause."
    /// </summary>
    public TrackingFSMError(string theEvent, State state) : base(string.Format(message, state.StateName(), theEvent)) { }
}
