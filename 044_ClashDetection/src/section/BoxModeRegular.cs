/*
 * Default section box mode: it shows the regular view and, on Activate, cuts objects with the box,
 * passing the optional min-max or creating a box if nothing cuts yet. It also forwards the close
 * button and the marker control's create request as events, alongside the listeners from
 * BoxModeSimple.
 */
using aux;
using vim;

namespace section
{
	public class BoxModeRegular : BoxModeSimple<ISectionBoxUIRegular>
	{
		private MinMax? minmax;
		public event System.Action OnCreateMarker = () => {};
		public event System.Action OnClose = () => {}; 
		
		public BoxModeRegular(SectionCutContext context, MinMax? minmax = null) : base(context, context.view) 
		{
			this.minmax = minmax;
			view.Show();
		}
		
		public override void Activate() => box.CutObjectsByBoxOrCreateNewIfNoCut(minmax);
		
		protected override void Subscribe()
		{
			base.Subscribe();
			view.close.onClick.AddListener(HandleClose);
			view.addMarker.onCreateMarker += HandleCreateMarker;
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			view.close.onClick.RemoveListener(HandleClose);
			view.addMarker.onCreateMarker -= HandleCreateMarker;
		}

		private void HandleCreateMarker() => OnCreateMarker();
		private void HandleClose() => OnClose();
	}
}
