/*
 * Browses dump files on a remote machine: it lists them, shows the text of a selected .log file,
 * opens one in a browser or deletes several. Requests go out through App.wmscManager keyed by the
 * store's group and this window's socket. Replies come back through setDumpListBox and
 * setDumpTextBox, which update the controls on the UI thread. A content reply is shown only if its
 * file is still the selected one.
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
	public partial class DumpWindow : Window
	{
		public Client client;
		public Server server;
		public wWmscId socketId;
		public Store store;

		public DumpWindow()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The title prefix comes from the client host name, else the server name, else the
			// store name.
			Title = (client?.hostName ?? server?.name ?? store.name) + " " + Title;

			App.wmscManager.sendDumpListRequest(store.groupId, socketId);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Store.Live.get(store._id).removeWindow(string.Format("DumpWindow_{0}", socketId));
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
					{
						e.Handled = true;
						Close();
					}
					break;

				case Key.F5:
					{
						// F5 reruns the selection handler, which clears the text and asks again
						// for the selected file's content.
						dumpListBox_SelectionChanged(null, null);
					}
					break;
			}
		}

		private void dumpListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			dumpTextBox.Text = "";

			var logFileInfo = dumpListBox.SelectedItem as LogFileInfo;
			if (logFileInfo?.fileName == null)
				return;

			// Only names ending in .log, in any letter case, are fetched as text, and other dumps
			// leave the box empty.
			if (!logFileInfo.fileName.ToLowerInvariant().EndsWith(".log"))
				return;

			App.wmscManager.sendDumpContentRequest(store.groupId, socketId, logFileInfo.fileName);
		}

		private void dumpListBoxContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			var contextMenu = sender as ContextMenu;

			var n = 0;

			var contextMenuDownload = contextMenu.Items[n++] as MenuItem;
			var contextMenuDelete = contextMenu.Items[n++] as MenuItem;

			var logFileInfos = new List<LogFileInfo>();
			foreach (LogFileInfo logFileInfo in dumpListBox.SelectedItems)
			{
				logFileInfos.Add(logFileInfo);
			}

			// Download needs exactly one selected file, while delete accepts one or more.
			contextMenuDownload.IsEnabled = logFileInfos.Count == 1;
			contextMenuDelete.IsEnabled = logFileInfos.Count > 0;
		}

		private void dumpListBoxContextMenuDownload_Click(object sender, RoutedEventArgs e)
		{
			var logFileInfos = new List<LogFileInfo>();
			foreach (LogFileInfo logFileInfo in dumpListBox.SelectedItems)
			{
				logFileInfos.Add(logFileInfo);
			}

			if (logFileInfos.Count != 1)
				return;

			try
			{
				// Opens the dump URL on the server's HTTP port through the shell, and disposes the
				// returned Process handle at once; any exception is swallowed so the click just
				// does nothing.
				using (System.Diagnostics.Process.Start(string.Format("http://{0}:{1}/Dump/{2}", server.openedIpEndPoint.Address, PacketCommon.portNumberForServerHttp, logFileInfos[0].fileName))) { }
			}
			catch { }
		}

		private void dumpListBoxContextMenuDelete_Click(object sender, RoutedEventArgs e)
		{
			var logFileInfos = new List<LogFileInfo>();
			foreach (LogFileInfo logFileInfo in dumpListBox.SelectedItems)
			{
				logFileInfos.Add(logFileInfo);
			}

			if (logFileInfos.Count == 0)
				return;

			if (norveRio.wMessageBox.show(this, "선택된 덤프들을 삭제하시겠습니까?", "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;

			App.wmscManager.sendDumpDeleteRequest(store.groupId, socketId, logFileInfos.Select(i => i.fileName).ToArray());

			// Clearing ItemsSource empties the list until the new list request is answered by
			// setDumpListBox.
			dumpListBox.ItemsSource = null;
			App.wmscManager.sendDumpListRequest(store.groupId, socketId);

			dumpTextBox.Text = "";
		}

		public void setDumpListBox(List<LogFileInfo> logFileInfos)
		{
			// Sorting uses LogFileInfo's default comparison and runs on the caller's thread before
			// the list is handed to the UI.
			logFileInfos.Sort();

			Dispatcher.BeginInvoke(new Action(() =>
			{
				dumpListBox.ItemsSource = logFileInfos;
			}));
		}

		public void setDumpTextBox(string logFileName, string content)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// Drops late replies: if a.log was requested and then b.log selected, content
				// arriving for a.log is ignored.
				if ((dumpListBox.SelectedItem as LogFileInfo)?.fileName != logFileName)
					return;

				dumpTextBox.Text = content;
				// Caret and scroll go to the end, so the newest lines of the log are visible.
				dumpTextBox.CaretIndex = content.Length;
				dumpTextBox.Focus();
				dumpTextBox.ScrollToEnd();
			}));
		}
	}
}
