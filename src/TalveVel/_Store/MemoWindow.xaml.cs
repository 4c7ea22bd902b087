/*
 * Edits a memo string in a dialog: the caller sets memo, and OK stores the trimmed text back into
 * memo and closes with a true result.
 */
using System.Windows;

namespace TalveVel._Store
{
	public partial class MemoWindow : Window
	{
		public string memo;

		public MemoWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			memoTextBox.Text = memo;
			memoTextBox.SelectAll();
			memoTextBox.Focus();
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			memo = memoTextBox.Text.Trim();
			DialogResult = true;
		}
	}
}
