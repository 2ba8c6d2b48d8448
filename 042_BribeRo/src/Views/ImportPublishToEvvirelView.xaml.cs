using System.Windows.Controls;

namespace BribeRo.Views
{
	/// <summary>
	/// Interaction logic for ImportPublishToEvvirelView.xaml
	/// </summary>
	public partial class ImportPublishToEvvirelView : UserControl
	{
		/// <summary>
		/// The markup holds only an empty Grid, so this shows nothing.
		/// </summary>
		public ImportPublishToEvvirelView()
		{
			InitializeComponent();
		}
	}
}
