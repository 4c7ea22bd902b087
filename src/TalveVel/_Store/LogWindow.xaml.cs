/*
 * Shows a server's log files: the list, the content of the selected file, and deletion of the
 * selected files. Each action sends a request through App.wmscManager with the store's groupId and
 * the server's socketId. Replies come back through setLogListBox and setLogTextBox, which hand the
 * change to the UI thread with Dispatcher.BeginInvoke. On close the window removes its
 * "LogWindow_{socketId}" key from the store's live state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using norveRio;
using ObvaZa;

namespace TalveVel._Store
{
	/// <summary>
	/// The log files of a server: the list, the content of the chosen one, and delete.
	/// </summary>
	public partial class LogWindow : Window
	{
		public Server server;
		public wWmscId socketId;
		public Store store;

		public LogWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// With no server the store's name is used, so store must be set before the window
			// loads.
			Title = (server?.name ?? store.name) + " " + Title;

			App.wmscManager.sendLogListRequest(store.groupId, socketId);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Store.Live.get(store._id).removeWindow(string.Format("LogWindow_{0}", socketId));
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
					e.Handled = true;
					Close();
					break;

				case Key.F5:
					// F5 asks again for the content of the selected file, reusing the selection
					// handler with null arguments.
					logListBox_SelectionChanged(null, null);
					break;
			}
		}

		private List<LogFileInfo> getSelectedLogFileInfos() => logListBox.SelectedItems.Cast<LogFileInfo>().ToList();

		private void logListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Cleared before the request, so the old file's text is not shown while the new
			// content is pending.
			logTextBox.Text = "";

			var logFileInfo = logListBox.SelectedItem as LogFileInfo;
			if (logFileInfo?.fileName == null)
				return;

			App.wmscManager.sendLogContentRequest(store.groupId, socketId, logFileInfo.fileName);
		}

		private void logListBoxContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			((sender as ContextMenu).Items[0] as MenuItem).IsEnabled = logListBox.SelectedItems.Count > 0;
		}

		private void logListBoxContextMenuDelete_Click(object sender, RoutedEventArgs e)
		{
			var logFileInfos = getSelectedLogFileInfos();
			if (logFileInfos.Count == 0)
				return;

			if (wMessageBox.show(this, "선택된 로그들을 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;

			App.wmscManager.sendLogDeleteRequest(store.groupId, socketId, logFileInfos.Select(i => i.fileName).ToArray());

			// Clearing the source empties the list and its selection until the new list comes
			// back.
			logListBox.ItemsSource = null;
			App.wmscManager.sendLogListRequest(store.groupId, socketId);

			logTextBox.Text = "";
		}

		public void setLogListBox(List<LogFileInfo> logFileInfos)
		{
			// Sorted in place on the caller's thread, by LogFileInfo's own ordering, before the
			// list is handed to the UI thread.
			logFileInfos.Sort();

			Dispatcher.BeginInvoke(new Action(() =>
			{
				logListBox.ItemsSource = logFileInfos;
			}));
		}

		public void setLogTextBox(string logFileName, string content)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// Content for a file that is no longer selected is dropped.
				if ((logListBox.SelectedItem as LogFileInfo)?.fileName != logFileName)
					return;

				logTextBox.Text = content;
				// Caret and scroll go to the end of the content.
				logTextBox.CaretIndex = content.Length;
				logTextBox.ScrollToEnd();
			}));
		}
	}
}
