using System.Windows;

namespace DrabeVex
{
	/// <summary>
	/// Interaction logic for TranspWindow.xaml
	/// </summary>
	public partial class TranspWindow : Window
	{
		/// <summary>
		/// Holds only an empty grid and has no logic beyond loading it.
		/// </summary>
		public TranspWindow()
		{
			InitializeComponent();
		}
	}
}
