using System.Windows;

namespace PririRex.Windows
{
	/// <summary>
	/// Interaction logic for UpdateInfoWindow.xaml
	/// </summary>
	public partial class UpdateInfoWindow : Window
	{
		public UpdateInfoWindow()
		{
			// Loads the layout from UpdateInfoWindow.xaml; without it the window shows nothing.
			InitializeComponent();
		}
	}
}
