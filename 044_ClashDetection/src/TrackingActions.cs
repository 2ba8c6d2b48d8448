/// <summary>
/// Base with empty virtual hooks for play, stop, pause, rewind, record and leaving record.
/// </summary>
public abstract class TrackingActions {

	public virtual void OnPlay(){ }
	public virtual void OnStop(){ }
	public virtual void OnPause(){ }
	public virtual void OnRewind(float rewindTo){ }
	public virtual void OnRecord(){}
	public virtual void OnLeavingRecord(){}

}
