/*
 * Tracks progress as a fraction clamped to 0..1 with a message, an operation counter and a cancel
 * flag whose event fires on the first request only. ProgressAsync hands updates to a callback
 * directly or through vim.MainThreadActions. ProgressAsyncChildSet maps its own 0..1 range onto a
 * slice of a parent and turns the parent's cancellation into its own. ProgressAsyncCancelListener
 * keeps only that cancel link and the setOperation forwarding.
 */
using amazon.lib;
using System;

namespace ralveto
{	public class ProgressAsync : ProgressAsyncBase
	{	
		override protected void doUpdate(){
			if(this.update == null) return;
			// Recorded before dispatch so inc measures its threshold from the last value handed
			// out; a queued main-thread call reads the object's state when it runs.
			value_reported = value;
			if(isMainThreadUpdate){
				vim.MainThreadActions.Add(() => this.update(this));
			}else{
				// Only this direct path catches callback exceptions; queued calls are not wrapped
				// here.
				try{
					this.update(this);
				}catch (Exception exp){
					Log.Write("{0}", exp.ToString());
				}
			}
		}

		public ProgressAsync(System.Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate){}
	}

	public class ProgressAsyncChildSet : ProgressAsync
	{	private ProgressAsyncInterface parent;
		private float start;
		private float scale;
		private void CancelListener(){
			CancelRequest();
		}
		/// <summary>
		/// Example: start 0.2 and end 0.6 give scale 0.4, so a child value of 0.5 sets the parent
		/// to 0.4. The old parent's listener is removed first so a reparented child stops reacting
		/// to it; null detaches.
		/// </summary>
		public void SetParent(ProgressAsyncInterface parent, float start = 0, float end = 1)
		{	this.start = start;
			this.scale = end - start;
			if(this.parent != null)
				this.parent.RemCancelRequestListener(this.CancelListener);
			this.parent = parent;
			if(parent != null)
				parent.AddCancelRequestListener(this.CancelListener);
		}
		/// <summary>
		/// Uses base.value after clamping, so out-of-range input maps to the slice's ends.
		/// </summary>
		override public void set(float value) { base.set(value); if(parent != null) parent.set(start + base.value * scale); }
		override public void inc(float inc_value) { base.inc(inc_value); if(parent != null) parent.set(start + base.value * scale); }
		override public void setOperation(int operation, long complete, long total) { base.setOperation(operation, complete, total); if(parent != null) parent.setOperation(operation, complete, total); }

		public ProgressAsyncChildSet(System.Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) {}
	};

	public class ProgressAsyncCancelListener : ProgressAsyncChildSet
	{	override public void set(float value) {}
		override public void inc(float inc_value) {}

		public ProgressAsyncCancelListener(System.Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) {}
	}

	public class ProgressAsyncBase : ProgressAsyncInterface
	{
		/// <summary>
		/// Minimum change, 0.01 by default, that inc needs before it calls doUpdate; set updates on
		/// every call.
		/// </summary>
		protected float threshold = 1f/100;

		public float Threshold {
			get {
				return threshold;
			}
			set {
				threshold = value;
			}
		}

		protected float value;
		protected float value_reported;
		protected string message;
		
		protected bool cancelRequest;
		protected bool isMainThreadUpdate;

		protected int operation;
		protected long complete;
		protected long total;
		public int GetOperation(out long complete, out long total) { complete = this.complete; total = this.total; return this.operation; }
	
		public System.Action<ProgressAsyncInterface> update;

		public float Get() { return value; }
		public float Get(out string message) { message = this.message; return value; }
		public event System.Action OnCancelRequest;
		public void AddCancelRequestListener(System.Action listener){ OnCancelRequest += listener; }
		public void RemCancelRequestListener(System.Action listener){ OnCancelRequest -= listener; }

		/// <summary>
		/// Only the first call sets the flag and raises the event; later calls do nothing.
		/// </summary>
		public void CancelRequest() { if(!cancelRequest){ cancelRequest = true; if(OnCancelRequest != null) OnCancelRequest(); } }

		public void forceUpdate(){ doUpdate(); }

		public bool IsMainThreadUpdate() { return isMainThreadUpdate; }
		
		protected float clamp(float v) { return Math.Max(0, Math.Min(v, 1)); }
		
		private volatile bool taskEnded = false;
		public bool TaskEnded {
			get {
				return taskEnded;
			}
			set {
				taskEnded = value;
			}
		}

		public ProgressAsyncBase(System.Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) { this.update = update; this.isMainThreadUpdate = isMainThreadUpdate; }

		public virtual void setOperation(int operation, long complete, long total) { this.operation = operation; this.complete = complete; this.total = total; }
		public void set(float value, string message) { this.message = message; set(value); }
		public virtual void set(float value) {
			this.value = clamp(value);
			doUpdate();
		}
		
		public void inc(float inc_value, string message){ this.message = message; inc(inc_value); }
		/// <summary>
		/// Example with threshold 0.01 and 0.30 last reported: reaching 0.305 is not reported,
		/// 0.315 is.
		/// </summary>
		public virtual void inc(float inc_value) {
			value = clamp(value + inc_value);
			if(Math.Abs(value_reported - value) > threshold)
				doUpdate();
		}
		public bool isCancelRequest() { return cancelRequest; }
		virtual protected void doUpdate(){}
	}
}
