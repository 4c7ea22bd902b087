using System.Windows;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// Chooses the kind of disk to add: a logical drive or a VHD file.
	/// </summary>
	public partial class DiskAddWindow : Window
	{
		public Disk.Type diskType;

		public DiskAddWindow()
		{
			InitializeComponent();
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			diskType = fileRadioButton.IsChecked == true ? Disk.Type.File : Disk.Type.Logical;
			DialogResult = true;
		}
	}
}
