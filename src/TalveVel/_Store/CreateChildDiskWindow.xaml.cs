/*
 * Proposes and checks the file name for a child disk of parentDisk. On load it picks the first
 * free name and selects it for editing. OK rejects the name if it is empty or contains characters
 * that Windows file names cannot use, appends the parent's extension, and closes the dialog with
 * DialogResult true.
 */
using System.Linq;
using System.Windows;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// CreateChildDiskWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class CreateChildDiskWindow : Window
	{
		public string diskFileName;
		public Disk parentDisk;
		public Store store;

		public CreateChildDiskWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				//알맞은 이름 찾기
				for (int i = 1; ; i++)
				{
					// For a parent "base.vhd" this tries "base-C", then "base-C2", then "base-C3",
					// and so on. It stops at the first name that no File-type disk in the store
					// uses as its stem, compared case-sensitively.
					string num = "-C" + (i == 1 ? "" : i.ToString());
					diskFileName = System.IO.Path.GetFileNameWithoutExtension(parentDisk.filePath) + num;

					if (store?.disks?.Find(j => j.type == Disk.Type.File && System.IO.Path.GetFileNameWithoutExtension(j.filePath ?? "").Equals(diskFileName)) == null) break;
				}
			}
			catch { diskFileName = null; }

			diskFileNameTextBox.Text = diskFileName;
			diskFileNameTextBox.SelectAll();
			diskFileNameTextBox.Focus();
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			diskFileName = diskFileNameTextBox.Text.Trim();

			if (diskFileName.Length == 0) return;

			//파일 이름으로 사용할 수 없는 기호 검출
			if (diskFileName.Any(i => i == '<' || i == '>' || i == ':' || i == '"' || i == '/' || i == '\\' || i == '|' || i == '?' || i == '*'))
			{
				wMessageBox.show(this, "파일 이름으로 사용할 수 없는 기호가 포함되어 있습니다.", "파일 이름 확인", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			//뒤에 확장자 붙여주기
			diskFileName += System.IO.Path.GetExtension(parentDisk.filePath);

			DialogResult = true;
		}
	}
}
